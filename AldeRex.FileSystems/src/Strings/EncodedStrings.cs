/*
 * Holds a table of 49 UTF-8 strings packed into one static byte array and hands each one out
 * through its own numbered getter. The static constructor allocates the cache and turns the stored
 * bytes into usable UTF-8 by XORing each byte with its own index and 0xAA; every getter relies on
 * that having happened first. Each getter names a fixed slice (offset, count) of the array,
 * decodes it on first use, and stores the result in the cache slot matching its number so later
 * calls skip decoding. The slices are contiguous and in getter order, starting at 0 and ending
 * exactly at the array's end.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AldeRex.FileSystems.Strings;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal class EncodedStrings
{
	/// <summary>
	/// Holds the transformed bytes until the static constructor's loop rewrites them in place;
	/// after that it holds the UTF-8 text that all 49 slices read from. Every getter depends on
	/// this in-place rewrite having completed, so the array must not be reassigned or edited
	/// afterwards.
	/// </summary>
	internal static byte[] data;

	/// <summary>
	/// One slot per getter, indexed by the getter's number; a null slot means that string has not
	/// been decoded yet. Its length of 49 must match the number of getters, or the highest getter
	/// indexes past the end.
	/// </summary>
	internal static string[] cache;

	/// <summary>
	/// Decodes one slice of data and caches the string under index before returning it, so the
	/// caller's null-coalescing check finds it on every later call. The index, offset and count
	/// come only from the getters, which keep the slice inside the array.
	/// </summary>
	private static string Decode(int index, int offset, int count)
	{
		// Encoding.UTF8.GetString replaces invalid byte sequences rather than throwing, so a wrong
		// offset or count yields garbled text rather than an exception, as long as the slice stays
		// in bounds.
		string text = Encoding.UTF8.GetString(data, offset, count);
		cache[index] = text;
		return text;
	}

	/// <summary>
	/// Each getter follows the same pattern: the cached value when present, otherwise Decode with
	/// its fixed slice. Get0 covers bytes 0 to 3, and Get1 starts at 4 because its offset is the
	/// previous offset plus the previous count.
	/// </summary>
	public static string Get0()
	{
		return cache[0] ?? Decode(0, 0, 4);
	}

	public static string Get1()
	{
		return cache[1] ?? Decode(1, 4, 5);
	}

	public static string Get2()
	{
		return cache[2] ?? Decode(2, 9, 3);
	}

	/// <summary>
	/// Get3 reads 59 bytes from offset 12, which is 9 plus Get2's count of 3; it ends at byte 70,
	/// and Get4 starts at 71.
	/// </summary>
	public static string Get3()
	{
		return cache[3] ?? Decode(3, 12, 59);
	}

	public static string Get4()
	{
		return cache[4] ?? Decode(4, 71, 6);
	}

	public static string Get5()
	{
		return cache[5] ?? Decode(5, 77, 3);
	}

	public static string Get6()
	{
		return cache[6] ?? Decode(6, 80, 9);
	}

	public static string Get7()
	{
		return cache[7] ?? Decode(7, 89, 11);
	}

	public static string Get8()
	{
		return cache[8] ?? Decode(8, 100, 11);
	}

	public static string Get9()
	{
		return cache[9] ?? Decode(9, 111, 1);
	}

	/// <summary>
	/// Get10 has a count of zero, so Decode returns an empty string. Because an empty string is not
	/// null, the cached value satisfies the check and later calls return it without decoding again.
	/// </summary>
	public static string Get10()
	{
		return cache[10] ?? Decode(10, 112, 0);
	}

	/// <summary>
	/// Get11 starts at 112, the same offset as Get10; this is consistent only because Get10
	/// consumes no bytes.
	/// </summary>
	public static string Get11()
	{
		return cache[11] ?? Decode(11, 112, 36);
	}

	public static string Get12()
	{
		return cache[12] ?? Decode(12, 148, 5);
	}

	public static string Get13()
	{
		return cache[13] ?? Decode(13, 153, 5);
	}

	public static string Get14()
	{
		return cache[14] ?? Decode(14, 158, 5);
	}

	public static string Get15()
	{
		return cache[15] ?? Decode(15, 163, 7);
	}

	public static string Get16()
	{
		return cache[16] ?? Decode(16, 170, 19);
	}

	public static string Get17()
	{
		return cache[17] ?? Decode(17, 189, 20);
	}

	public static string Get18()
	{
		return cache[18] ?? Decode(18, 209, 3);
	}

	public static string Get19()
	{
		return cache[19] ?? Decode(19, 212, 1);
	}

	public static string Get20()
	{
		return cache[20] ?? Decode(20, 213, 34);
	}

	public static string Get21()
	{
		return cache[21] ?? Decode(21, 247, 30);
	}

	public static string Get22()
	{
		return cache[22] ?? Decode(22, 277, 1);
	}

	public static string Get23()
	{
		return cache[23] ?? Decode(23, 278, 41);
	}

	public static string Get24()
	{
		return cache[24] ?? Decode(24, 319, 21);
	}

	public static string Get25()
	{
		return cache[25] ?? Decode(25, 340, 25);
	}

	public static string Get26()
	{
		return cache[26] ?? Decode(26, 365, 42);
	}

	public static string Get27()
	{
		return cache[27] ?? Decode(27, 407, 18);
	}

	public static string Get28()
	{
		return cache[28] ?? Decode(28, 425, 4);
	}

	public static string Get29()
	{
		return cache[29] ?? Decode(29, 429, 4);
	}

	public static string Get30()
	{
		return cache[30] ?? Decode(30, 433, 5);
	}

	public static string Get31()
	{
		return cache[31] ?? Decode(31, 438, 2);
	}

	public static string Get32()
	{
		return cache[32] ?? Decode(32, 440, 19);
	}

	public static string Get33()
	{
		return cache[33] ?? Decode(33, 459, 89);
	}

	public static string Get34()
	{
		return cache[34] ?? Decode(34, 548, 16);
	}

	public static string Get35()
	{
		return cache[35] ?? Decode(35, 564, 9);
	}

	public static string Get36()
	{
		return cache[36] ?? Decode(36, 573, 40);
	}

	public static string Get37()
	{
		return cache[37] ?? Decode(37, 613, 75);
	}

	public static string Get38()
	{
		return cache[38] ?? Decode(38, 688, 70);
	}

	public static string Get39()
	{
		return cache[39] ?? Decode(39, 758, 14);
	}

	public static string Get40()
	{
		return cache[40] ?? Decode(40, 772, 16);
	}

	public static string Get41()
	{
		return cache[41] ?? Decode(41, 788, 6);
	}

	public static string Get42()
	{
		return cache[42] ?? Decode(42, 794, 16);
	}

	public static string Get43()
	{
		// Get43 reads the longest slice in the table, 100 bytes from offset 810 through 909.
		return cache[43] ?? Decode(43, 810, 100);
	}

	public static string Get44()
	{
		return cache[44] ?? Decode(44, 910, 8);
	}

	public static string Get45()
	{
		return cache[45] ?? Decode(45, 918, 10);
	}

	public static string Get46()
	{
		return cache[46] ?? Decode(46, 928, 86);
	}

	public static string Get47()
	{
		return cache[47] ?? Decode(47, 1014, 33);
	}

	public static string Get48()
	{
		// Get48 is the last slice: 55 bytes from offset 1047, ending at byte 1101, the final index
		// of the 1102-byte array.
		return cache[48] ?? Decode(48, 1047, 55);
	}

	/// <summary>
	/// Runs once before the first access to any static member, so the cache exists and data has
	/// been transformed before any getter's first Decode call.
	/// </summary>
	static EncodedStrings()
	{
		// Allocated before data is filled, but nothing reads it until a getter runs, which happens
		// only after this constructor has finished.
		cache = new string[49];
		data = new byte[]
		{
			228, 255, 238, 250, 203, 215, 234, 236, 246, 229,
			225, 245, 232, 200, 132, 214, 207, 203, 200, 214,
			204, 203, 217, 217, 146, 213, 217, 221, 211, 151,
			199, 204, 249, 255, 237, 228, 174, 167, 194, 217,
			196, 208, 172, 161, 227, 255, 194, 196, 206, 183,
			184, 223, 223, 203, 181, 189, 253, 253, 176, 229,
			254, 254, 231, 181, 156, 132, 132, 156, 131, 138,
			194, 168, 154, 151, 133, 143, 146, 199, 159, 197,
			181, 157, 158, 138, 155, 139, 220, 192, 210, 223,
			208, 189, 147, 153, 147, 129, 162, 235, 245, 233,
			226, 239, 159, 189, 163, 177, 179, 164, 230, 250,
			228, 153, 150, 180, 171, 173, 254, 185, 181, 177,
			183, 160, 240, 249, 176, 184, 184, 177, 79, 89,
			8, 71, 65, 15, 64, 66, 76, 68, 69, 83,
			6, 66, 92, 76, 73, 79, 75, 16, 120, 126,
			104, 12, 0, 117, 113, 101, 7, 1, 114, 116,
			94, 56, 58, 71, 65, 47, 66, 76, 79, 70,
			78, 110, 38, 65, 69, 81, 58, 121, 119, 118,
			106, 63, 111, 120, 113, 103, 127, 99, 56, 45,
			52, 103, 15, 10, 12, 0, 0, 8, 76, 11,
			13, 15, 4, 4, 20, 20, 134, 229, 220, 148,
			199, 198, 80, 43, 20, 24, 82, 21, 31, 29,
			18, 18, 6, 82, 57, 107, 36, 32, 61, 59,
			108, 58, 35, 48, 96, 46, 48, 34, 54, 50,
			40, 50, 44, 45, 59, 49, 114, 9, 58, 54,
			112, 55, 63, 59, 49, 114, 217, 139, 219, 221,
			207, 221, 216, 141, 213, 194, 211, 129, 200, 200,
			208, 133, 209, 222, 200, 205, 144, 143, 153, 157,
			221, 213, 144, 216, 194, 196, 148, 198, 250, 234,
			235, 236, 174, 230, 255, 173, 236, 236, 247, 161,
			243, 244, 225, 225, 186, 249, 225, 185, 241, 235,
			244, 248, 224, 179, 244, 240, 226, 246, 186, 219,
			133, 203, 141, 145, 168, 174, 184, 205, 128, 140,
			143, 149, 198, 148, 129, 134, 142, 148, 138, 215,
			155, 135, 186, 188, 166, 201, 208, 131, 147, 150,
			144, 156, 164, 172, 232, 175, 161, 163, 168, 168,
			176, 176, 34, 65, 96, 137, 144, 131, 137, 251,
			186, 182, 177, 171, 252, 174, 183, 176, 164, 190,
			164, 247, 162, 180, 70, 94, 77, 90, 14, 78,
			94, 72, 2, 77, 79, 85, 6, 87, 72, 68,
			79, 72, 81, 91, 82, 90, 18, 115, 102, 117,
			99, 17, 68, 82, 87, 90, 120, 111, 40, 122,
			109, 110, 98, 55, 34, 51, 46, 49, 54, 39,
			107, 99, 58, 59, 95, 91, 50, 63, 82, 45,
			50, 117, 121, 125, 115, 55, 102, 112, 9, 4,
			26, 13, 29, 79, 10, 2, 23, 13, 4, 47,
			9, 71, 7, 16, 8, 9, 29, 23, 10, 95,
			29, 17, 30, 28, 19, 16, 2, 30, 27, 27,
			106, 38, 41, 57, 116, 111, 42, 36, 46, 38,
			51, 97, 32, 40, 49, 43, 62, 123, 58, 32,
			126, 43, 52, 56, 114, 33, 53, 50, 57, 37,
			48, 117, 217, 200, 201, 199, 142, 206, 222, 200,
			130, 205, 207, 213, 134, 192, 214, 196, 222, 222,
			220, 153, 216, 208, 206, 157, 221, 197, 213, 195,
			193, 197, 221, 193, 227, 229, 239, 167, 174, 233,
			229, 225, 231, 240, 160, 231, 233, 242, 234, 225,
			186, 242, 246, 185, 190, 237, 249, 254, 253, 225,
			244, 226, 184, 217, 251, 181, 164, 191, 174, 186,
			206, 141, 131, 130, 150, 195, 147, 132, 133, 147,
			139, 151, 218, 211, 136, 139, 151, 146, 157, 143,
			139, 211, 159, 131, 214, 149, 149, 150, 161, 190,
			184, 224, 224, 129, 152, 139, 145, 249, 224, 181,
			174, 162, 228, 163, 179, 183, 189, 249, 170, 190,
			190, 177, 183, 244, 163, 241, 176, 190, 166, 166,
			94, 11, 90, 76, 77, 64, 94, 73, 2, 74,
			83, 1, 66, 70, 73, 68, 93, 94, 92, 2,
			30, 74, 79, 84, 92, 84, 16, 88, 66, 68,
			20, 86, 101, 123, 113, 41, 103, 97, 44, 41,
			79, 69, 84, 76, 111, 117, 118, 43, 78, 115,
			125, 57, 120, 118, 110, 110, 102, 51, 93, 87,
			66, 55, 102, 112, 9, 4, 26, 13, 78, 71,
			72, 32, 36, 55, 73, 65, 7, 9, 0, 69,
			19, 15, 11, 89, 29, 16, 12, 4, 82, 26,
			30, 81, 82, 58, 50, 33, 7, 34, 58, 59,
			110, 46, 62, 40, 98, 33, 47, 53, 46, 103,
			32, 36, 55, 58, 63, 60, 58, 113, 18, 9,
			20, 0, 106, 113, 36, 50, 53, 49, 195, 197,
			207, 137, 142, 201, 197, 193, 199, 131, 210, 196,
			197, 200, 214, 193, 201, 89, 56, 31, 240, 235,
			250, 238, 136, 147, 144, 195, 211, 212, 219, 199,
			238, 248, 168, 251, 235, 238, 232, 111, 2, 37,
			212, 233, 227, 167, 242, 234, 246, 238, 245, 252,
			190, 254, 240, 241, 253, 240, 241, 229, 255, 248,
			250, 181, 135, 138, 152, 201, 198, 203, 174, 132,
			150, 142, 129, 145, 207, 199, 135, 138, 143, 151,
			156, 217, 144, 144, 136, 221, 144, 150, 208, 131,
			147, 150, 144, 207, 234, 175, 173, 165, 171, 187,
			169, 169, 226, 165, 169, 173, 163, 180, 228, 164,
			168, 190, 248, 183, 177, 171, 252, 186, 160, 178,
			180, 180, 178, 247, 178, 186, 88, 11, 71, 95,
			75, 93, 91, 95, 75, 87, 73, 79, 65, 9,
			4, 67, 83, 87, 93, 74, 30, 23, 28, 89,
			87, 95, 85, 69, 83, 83, 29, 27, 79, 101,
			107, 123, 119, 127, 120, 104, 102, 35, 98, 120,
			38, 80, 109, 107, 126, 116, 111, 106, 62, 55,
			89, 91, 65, 58, 42, 49, 98, 127, 113, 53,
			9, 4, 6, 29, 11, 1, 24, 77, 1, 2,
			14, 15, 9, 19, 68, 7, 31, 91, 10, 28,
			31, 27, 92, 10, 27, 7, 24, 30, 3, 3,
			84, 1, 34, 46, 104, 60, 61, 42, 62, 106,
			49, 99, 35, 36, 52, 51, 45, 35, 51, 56,
			57, 45, 59, 113, 8, 53, 55, 115, 54, 56,
			58, 50, 115, 38, 138, 199, 199, 202, 207, 219,
			197, 194, 204, 131, 215, 192, 213, 135, 202, 202,
			206, 155, 211, 220, 206, 203, 146, 252, 146, 208,
			223, 220, 198, 197, 209, 198, 249, 238, 236, 169,
			236, 227, 227, 238, 233, 163, 227, 238, 243, 235,
			224, 165, 244, 244, 236, 185, 252, 250, 188, 249,
			247, 240, 255, 252, 230, 229, 241, 230, 153, 142,
			140, 201, 198, 139, 141, 128, 131, 132, 133, 133,
			207, 201
		};
		// Rewrites data in place; the loop must cover every byte, since any slice touching an
		// untransformed byte would decode to the wrong text.
		for (int i = 0; i < data.Length; i++)
		{
			// The mask depends on position: the byte at index i is XORed with i and then with
			// 0xAA, so bytes are not interchangeable between positions. The cast back to byte
			// keeps only the low 8 bits of i, so the index's contribution repeats every 256
			// positions. Running the loop a second time would restore the stored bytes, because
			// XOR with the same value undoes itself.
			data[i] = (byte)(data[i] ^ i ^ 0xAA);
		}
	}
}
