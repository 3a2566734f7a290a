#pragma warning disable CS1591
using System.Runtime.InteropServices;

namespace App.Text
{
	/// <summary>
	/// The class has only static members, so this layout and character-set setting applies to no
	/// instance fields and plays no part in how the strings are read.
	/// </summary>
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal class StringTable
	{
		/// <summary>
		/// Holds the masked table written in the static constructor, then plain UTF-8 bytes once
		/// that constructor's loop has run. DecodeString reads slices of it by byte offset and byte
		/// count, so inserting or removing a byte moves every later slice, and each hard-coded
		/// offset past that point would then have to change.
		/// </summary>
		internal static byte[] EncodedBytes;
		/// <summary>
		/// Has one slot per accessor, indexed 0 to 78. A null slot means that string has not been
		/// built yet. A filled slot is returned as is on every later call.
		/// </summary>
		internal static string[] CachedStrings;

		/// <summary>
		/// Turns bytes offset through offset + count - 1 of EncodedBytes into a string, caches it
		/// under index and returns it. Count is in bytes, not characters, so a slice holding
		/// multibyte sequences gives a shorter string: 6 bytes holding three two-byte sequences
		/// give 3 characters. An offset or count outside the array makes GetString throw before
		/// anything is cached.
		/// </summary>
		private static string DecodeString(int index, int offset, int count)
		{
			// Encoding.UTF8 replaces an invalid byte sequence with the replacement character
			// instead of throwing, so a badly placed slice still yields a string.
			string text = System.Text.Encoding.UTF8.GetString(StringTable.EncodedBytes, offset, count);
			// Storing the string before returning it is what lets the ?? test in each accessor
			// skip decoding on later calls. An index of 79 or more throws here, after the bytes
			// have already been decoded.
			StringTable.CachedStrings[index] = text;
			return text;
		}

		/// <summary>
		/// Runs once, before the first use of any static member of the class, so the unmasking loop
		/// below happens exactly once. Running the loop a second time would mask the bytes again,
		/// because XOR with the same value undoes itself.
		/// </summary>
		static StringTable()
		{
			// Allocates 79 slots, one for each accessor from LoadString0 through LoadString78.
			StringTable.CachedStrings = new string[79];
			StringTable.EncodedBytes = new byte[]
			{
				249, 202, 222, 204, 231, 219, 201, 192, 130, 216, 128, 241, 199, 211, 204, 133, 135, 155, 148, 153, 237, 214, 198, 216, 146, 142, 144, 157, 150, 228, 220, 212,
				184, 190, 190, 169, 179, 175, 160, 173, 215, 237, 242, 228, 231, 227, 229, 231, 246, 254, 218, 224, 234, 250, 239, 189, 175, 179, 188, 177, 197, 227, 245, 225,
				159, 152, 200, 212, 206, 154, 130, 131, 131, 142, 133, 133, 181, 134, 146, 140, 148, 156, 216, 191, 145, 138, 146, 153, 210, 145, 137, 209, 149, 152, 154, 129,
				175, 165, 188, 233, 227, 239, 191, 172, 180, 166, 164, 225, 160, 174, 168, 160, 169, 251, 161, 160, 167, 166, 145, 144, 182, 183, 253, 153, 158, 186, 185, 166,
				89, 5, 75, 90, 88, 92, 77, 91, 71, 71, 83, 64, 80, 66, 64, 5, 77, 82, 76, 81, 30, 74, 82, 79, 87, 82, 84, 80, 84, 91, 81, 21,
				122, 106, 122, 125, 125, 47, 36, 119, 103, 113, 111, 44, 96, 110, 104, 105, 127, 127, 49, 127, 127, 118, 112, 120, 118, 85, 121, 125, 115, 59, 71, 124, 16, 14,
				68, 58, 38, 46, 65, 95, 87, 85, 76, 52, 8, 21, 1, 4, 30, 26, 26, 21, 27, 95, 30, 4, 6, 22, 3, 93, 37, 3, 21, 1, 63, 56,
				100, 10, 38, 32, 35, 62, 39, 99, 33, 97, 32, 40, 40, 33, 63, 41, 120, 54, 43, 43, 47, 52, 54, 54, 112, 37, 62, 50, 116, 51, 197, 199, 204, 204, 220, 143, 195, 203,
				130, 215, 200, 196, 134, 206, 201, 196, 221, 222, 152, 219, 219, 214, 210, 218, 146, 193, 213, 210, 217, 193, 209, 199, 239, 239, 166, 179, 174, 230, 255, 173, 237, 237,
				160, 245, 238, 226, 164, 225, 243, 232, 243, 185, 252, 250, 245, 243, 245, 179, 226, 244, 245, 248, 226, 240, 152, 142, 140, 199, 206, 188, 141, 155, 139, 141, 135, 193,
				146, 143, 129, 151, 159, 219, 155, 150, 139, 147, 152, 221, 157, 133, 149, 131, 129, 133, 157, 129, 175, 235, 188, 161, 171, 239, 170, 164, 174, 166, 179, 225, 191, 168,
				177, 229, 187, 169, 189, 249, 172, 186, 191, 178, 164, 182, 162, 184, 184, 176, 244, 55, 170, 191, 8, 74, 70, 64, 67, 94, 71, 3, 65, 79, 73, 83, 76, 64, 72, 27,
				92, 80, 77, 84, 18, 113, 93, 64, 68, 17, 70, 86, 70, 65, 99, 127, 97, 102, 96, 47, 238, 141, 150, 35, 32, 35, 36, 39, 44, 53, 52, 43, 56, 94, 92, 54, 90, 116,
				126, 118, 99, 49, 112, 101, 123, 120, 74, 9, 13, 15, 1, 29, 9, 77, 4, 12, 18, 12, 7, 19, 68, 74, 90, 31, 25, 20, 31, 24, 25, 93, 144, 243, 228, 81, 86, 149, 244, 225,
				106, 107, 106, 105, 102, 16, 8, 123, 45, 55, 40, 36, 52, 24, 34, 44, 54, 62, 7, 26, 63, 45, 42, 56, 54, 21, 57, 61, 51, 26, 49, 49, 195, 202, 136, 148, 142, 131, 140, 227,
				215, 206, 194, 196, 212, 135, 153, 133, 150, 155, 246, 216, 211, 218, 156, 128, 146, 225, 213, 208, 210, 222, 218, 210, 170, 255, 224, 236, 174, 255, 237, 255, 246, 234, 244, 232, 233, 233, 164, 241, 251, 249, 244, 252, 124, 31, 58, 167, 178, 240, 241, 255, 248, 248,
				224, 181, 136, 142, 200, 155, 139, 142, 136, 205, 202, 202, 206, 219, 198, 137, 139, 197, 136, 158, 153, 157, 159, 157, 144, 152, 210, 189, 164, 183, 165, 215, 219, 213, 140, 138, 156, 233, 225, 239, 169, 181, 132, 130, 148, 225, 160, 174, 168, 160, 250, 168, 161, 170, 170, 186, 177, 253, 250, 183, 177, 188, 183, 176, 177, 177, 6, 11, 77, 71, 77, 93, 85, 93, 86, 70, 68, 1, 81, 78, 80, 77, 26, 121, 81, 77,
				114, 80, 95, 86, 87, 65, 28, 17, 89, 69, 20, 84, 100, 100, 124, 97, 107, 125, 44, 121, 123, 115, 101, 40, 40, 61, 36, 63, 58, 111, 112, 124, 62, 121, 117, 113, 119, 51, 99, 104, 101, 99, 113, 120, 74, 2, 27, 73, 10, 14, 1, 12, 5, 6, 4, 65, 78, 78, 74, 69, 46, 19, 29, 89, 26, 26, 25, 13, 82, 0, 19, 16, 24, 87, 23, 20, 36, 107, 59, 61,
				39, 35, 32, 109, 36, 42, 46, 37, 102, 46, 48, 54, 122, 61, 49, 53, 59, 44, 114, 14, 49, 50, 62, 113, 48, 62, 58, 60, 217, 195, 205, 205, 142, 198, 194, 141, 202, 203, 252, 155, 203, 202, 248, 159, 201, 200, 246, 137, 158, 217, 213, 209, 215, 192, 144, 198, 223, 195, 220, 149, 228, 234, 229, 236, 253, 175, 164, 173, 230, 230, 236, 228, 242, 226,
				224, 172, 182, 187, 184, 244, 241, 237, 249, 189, 244, 252, 229, 255, 242, 183, 246, 236, 202, 136, 135, 135, 154, 138, 130, 153, 204, 167, 133, 132, 150, 199, 151, 134, 155, 149, 216, 138, 138, 144, 140, 141, 151, 151, 208, 147, 143, 215, 128, 157, 175, 235, 189, 186, 171, 189, 236, 172, 164, 183, 165, 179, 230, 231, 171, 163, 250, 251, 159, 155,
				228, 255, 186, 180, 190, 182, 163, 241, 180, 178, 173, 186, 68, 79, 8, 93, 70, 78, 88, 13, 82, 76, 73, 79, 82, 7, 83, 64, 72, 94, 24, 87, 81, 75, 28, 78, 87, 82, 66, 82, 94, 82, 80, 27, 68, 95, 78, 90, 107, 119, 74, 76, 86, 69, 65, 85, 66, 98, 97, 117, 58, 104, 123, 120, 112, 37, 60, 45, 60, 35, 32, 49, 81, 85, 52, 61, 58, 90, 65, 69,
				78, 14, 14, 2, 23, 23, 64, 65, 10, 2, 2, 17, 90, 29, 17, 21, 27, 12, 92, 27, 29, 6, 30, 21, 86, 21, 13, 85, 41, 36, 38, 61, 43, 33, 56, 109, 49, 38, 35, 53, 41, 53, 55, 101, 57, 52, 45, 53, 58, 127, 50, 50, 38, 115, 50, 52, 118, 37, 49, 52, 206, 139, 128, 203, 207, 203, 140, 222, 199, 192, 212, 206, 212, 212, 141, 158, 154, 207, 208, 220, 199, 159, 203, 216,
				192, 214, 144, 194, 221, 222, 196, 197, 239, 239, 166, 169, 205, 224, 226, 254, 235, 231, 229, 243, 166, 238, 233, 228, 253, 242, 246, 254, 190, 235, 244, 248, 178, 247, 249, 226, 253, 183, 242, 252, 152, 152, 156, 199, 206, 137, 133, 129, 135, 144, 192, 135, 137, 146, 138, 129, 218, 153, 129, 217, 157, 144, 146, 137, 151, 157, 132, 209, 151, 133, 145, 213,
				171, 167, 186, 172, 175, 171, 181, 237, 174, 170, 179, 181, 163, 163, 228, 178, 179, 175, 176, 249, 170, 183, 185, 180, 160, 243, 190, 176, 187, 178, 167, 251, 102, 68, 91, 93, 14, 95, 77, 95, 86, 74, 84, 72, 73, 73, 4, 68, 78, 27, 24, 116, 124, 111, 93, 79, 70, 90, 68, 88, 89, 89, 20, 84, 126, 43, 40, 68, 76, 47, 36, 127, 103, 97, 117,
				104, 106, 115, 36, 99, 104, 116, 117, 57, 119, 107, 111, 61, 112, 114, 115, 122, 99, 103, 52, 119, 5, 4, 28, 73, 29, 10, 15, 25, 13, 17, 73, 47, 9, 71, 22, 0, 27, 31, 25, 27, 18, 26, 92, 13, 19, 1, 4, 24, 2, 30, 27, 27, 106, 42, 60, 105, 58, 39, 41, 109, 49, 55, 33, 51, 50, 103, 43, 35, 122, 47, 48, 60, 126, 59, 53, 46, 57, 104, 112, 61, 57,
				56, 63, 60, 196, 204, 136, 207, 193, 221, 140, 219, 205, 207, 213, 204, 195, 212, 132, 199, 195, 155, 204, 209, 219, 214, 206, 157, 208, 220, 223, 197, 150, 196, 209, 214, 254, 228, 250, 250, 108, 15, 42, 217, 234, 230, 160, 241, 231, 245, 240, 236, 238, 242, 247, 247, 190, 235, 253, 255, 254, 246, 176, 248, 229, 183, 249, 252, 153, 152, 129, 135, 137,
				207, 131, 159, 194, 135, 129, 140, 135, 128, 129, 129, 193, 219, 216, 143, 145, 147, 137, 144, 151, 219, 131, 216, 214, 128, 145, 135, 175, 235, 174, 166, 187, 161, 168, 237, 164, 177, 175, 172, 230, 179, 172, 160, 179, 169, 248, 187, 177, 176, 168, 253, 161, 182, 179, 165, 185, 165, 167, 251, 10, 121, 93, 71, 14, 91, 68, 72, 2, 71, 69, 68, 86, 7, 87,
				70, 91, 85, 24, 77, 81, 31, 80, 82, 93, 88, 16, 87, 89, 69, 20, 88, 101, 121, 109, 39, 94, 110, 126, 121, 107, 119, 105, 110, 104, 39
			};
			// Unmasks every byte in place. The mask depends only on the position, so each byte is
			// restored without looking at its neighbours.
			for (int i = 0; i < StringTable.EncodedBytes.Length; i++)
			{
				// The int result is cast to byte, so only the low eight bits of i matter and the
				// mask repeats every 256 positions. At i = 0 the mask is 170, at i = 1 it is 171
				// (1 ^ 170), and at i = 256 it is 170 again because the low eight bits of 256 are
				// all zero.
				StringTable.EncodedBytes[i] = (byte)(StringTable.EncodedBytes[i] ^ i ^ 170);
			}
		}

		/// <summary>
		/// Returns the cached first string, or decodes the 8 bytes at offset 0. Every accessor
		/// below follows this pattern with its own index, offset and count, and the next slice
		/// starts where this one ends (0 + 8 = 8).
		/// </summary>
		public static string LoadString0()
		{
			return StringTable.CachedStrings[0] ?? StringTable.DecodeString(0, 0, 8);
		}

		public static string LoadString1()
		{
			return StringTable.CachedStrings[1] ?? StringTable.DecodeString(1, 8, 3);
		}

		public static string LoadString2()
		{
			return StringTable.CachedStrings[2] ?? StringTable.DecodeString(2, 11, 7);
		}

		public static string LoadString3()
		{
			return StringTable.CachedStrings[3] ?? StringTable.DecodeString(3, 18, 9);
		}

		public static string LoadString4()
		{
			return StringTable.CachedStrings[4] ?? StringTable.DecodeString(4, 27, 11);
		}

		public static string LoadString5()
		{
			return StringTable.CachedStrings[5] ?? StringTable.DecodeString(5, 38, 20);
		}

		public static string LoadString6()
		{
			return StringTable.CachedStrings[6] ?? StringTable.DecodeString(6, 58, 11);
		}

		public static string LoadString7()
		{
			return StringTable.CachedStrings[7] ?? StringTable.DecodeString(7, 69, 7);
		}

		public static string LoadString8()
		{
			return StringTable.CachedStrings[8] ?? StringTable.DecodeString(8, 76, 7);
		}

		public static string LoadString9()
		{
			return StringTable.CachedStrings[9] ?? StringTable.DecodeString(9, 83, 16);
		}

		public static string LoadString10()
		{
			return StringTable.CachedStrings[10] ?? StringTable.DecodeString(10, 99, 15);
		}

		public static string LoadString11()
		{
			return StringTable.CachedStrings[11] ?? StringTable.DecodeString(11, 114, 15);
		}

		public static string LoadString12()
		{
			return StringTable.CachedStrings[12] ?? StringTable.DecodeString(12, 129, 4);
		}

		public static string LoadString13()
		{
			return StringTable.CachedStrings[13] ?? StringTable.DecodeString(13, 133, 5);
		}

		public static string LoadString14()
		{
			return StringTable.CachedStrings[14] ?? StringTable.DecodeString(14, 138, 41);
		}

		/// <summary>
		/// Count is 0, so GetString reads no bytes and returns a zero-length string. That string is
		/// non-null, so it is cached like any other. Offset 179 is also where slot 16 starts, since
		/// a zero-length slice takes no room.
		/// </summary>
		public static string LoadString15()
		{
			return StringTable.CachedStrings[15] ?? StringTable.DecodeString(15, 179, 0);
		}

		/// <summary>
		/// Starts at 179 like slot 15. Because slot 15 is empty, these 6 bytes are the first ones
		/// after slot 14's range of 138 to 178.
		/// </summary>
		public static string LoadString16()
		{
			return StringTable.CachedStrings[16] ?? StringTable.DecodeString(16, 179, 6);
		}

		public static string LoadString17()
		{
			return StringTable.CachedStrings[17] ?? StringTable.DecodeString(17, 185, 41);
		}

		/// <summary>
		/// A single-byte slice like this one always decodes to a string of length 1. That one
		/// character is either a one-byte UTF-8 character or the replacement character.
		/// </summary>
		public static string LoadString18()
		{
			return StringTable.CachedStrings[18] ?? StringTable.DecodeString(18, 226, 1);
		}

		public static string LoadString19()
		{
			return StringTable.CachedStrings[19] ?? StringTable.DecodeString(19, 227, 64);
		}

		/// <summary>
		/// This is the longest slice in the table: 116 bytes starting at 291. The next accessor
		/// begins at 291 + 116 = 407.
		/// </summary>
		public static string LoadString20()
		{
			return StringTable.CachedStrings[20] ?? StringTable.DecodeString(20, 291, 116);
		}

		public static string LoadString21()
		{
			return StringTable.CachedStrings[21] ?? StringTable.DecodeString(21, 407, 19);
		}

		public static string LoadString22()
		{
			return StringTable.CachedStrings[22] ?? StringTable.DecodeString(22, 426, 1);
		}

		public static string LoadString23()
		{
			return StringTable.CachedStrings[23] ?? StringTable.DecodeString(23, 427, 1);
		}

		public static string LoadString24()
		{
			return StringTable.CachedStrings[24] ?? StringTable.DecodeString(24, 428, 2);
		}

		public static string LoadString25()
		{
			return StringTable.CachedStrings[25] ?? StringTable.DecodeString(25, 430, 1);
		}

		public static string LoadString26()
		{
			return StringTable.CachedStrings[26] ?? StringTable.DecodeString(26, 431, 3);
		}

		public static string LoadString27()
		{
			return StringTable.CachedStrings[27] ?? StringTable.DecodeString(27, 434, 4);
		}

		public static string LoadString28()
		{
			return StringTable.CachedStrings[28] ?? StringTable.DecodeString(28, 438, 38);
		}

		public static string LoadString29()
		{
			return StringTable.CachedStrings[29] ?? StringTable.DecodeString(29, 476, 5);
		}

		public static string LoadString30()
		{
			return StringTable.CachedStrings[30] ?? StringTable.DecodeString(30, 481, 2);
		}

		public static string LoadString31()
		{
			return StringTable.CachedStrings[31] ?? StringTable.DecodeString(31, 483, 2);
		}

		public static string LoadString32()
		{
			return StringTable.CachedStrings[32] ?? StringTable.DecodeString(32, 485, 1);
		}

		public static string LoadString33()
		{
			return StringTable.CachedStrings[33] ?? StringTable.DecodeString(33, 486, 2);
		}

		public static string LoadString34()
		{
			return StringTable.CachedStrings[34] ?? StringTable.DecodeString(34, 488, 6);
		}

		public static string LoadString35()
		{
			return StringTable.CachedStrings[35] ?? StringTable.DecodeString(35, 494, 5);
		}

		public static string LoadString36()
		{
			return StringTable.CachedStrings[36] ?? StringTable.DecodeString(36, 499, 10);
		}

		public static string LoadString37()
		{
			return StringTable.CachedStrings[37] ?? StringTable.DecodeString(37, 509, 8);
		}

		public static string LoadString38()
		{
			return StringTable.CachedStrings[38] ?? StringTable.DecodeString(38, 517, 11);
		}

		public static string LoadString39()
		{
			return StringTable.CachedStrings[39] ?? StringTable.DecodeString(39, 528, 9);
		}

		public static string LoadString40()
		{
			return StringTable.CachedStrings[40] ?? StringTable.DecodeString(40, 537, 30);
		}

		public static string LoadString41()
		{
			return StringTable.CachedStrings[41] ?? StringTable.DecodeString(41, 567, 18);
		}

		public static string LoadString42()
		{
			return StringTable.CachedStrings[42] ?? StringTable.DecodeString(42, 585, 2);
		}

		/// <summary>
		/// Spans bytes 587 to 684. Accessor 44 starts at 685, so changing this count without
		/// shifting every later offset would make those slices start in the middle of another
		/// string.
		/// </summary>
		public static string LoadString43()
		{
			return StringTable.CachedStrings[43] ?? StringTable.DecodeString(43, 587, 98);
		}

		public static string LoadString44()
		{
			return StringTable.CachedStrings[44] ?? StringTable.DecodeString(44, 685, 2);
		}

		public static string LoadString45()
		{
			return StringTable.CachedStrings[45] ?? StringTable.DecodeString(45, 687, 30);
		}

		public static string LoadString46()
		{
			return StringTable.CachedStrings[46] ?? StringTable.DecodeString(46, 717, 42);
		}

		public static string LoadString47()
		{
			return StringTable.CachedStrings[47] ?? StringTable.DecodeString(47, 759, 17);
		}

		public static string LoadString48()
		{
			return StringTable.CachedStrings[48] ?? StringTable.DecodeString(48, 776, 10);
		}

		public static string LoadString49()
		{
			return StringTable.CachedStrings[49] ?? StringTable.DecodeString(49, 786, 2);
		}

		public static string LoadString50()
		{
			return StringTable.CachedStrings[50] ?? StringTable.DecodeString(50, 788, 19);
		}

		public static string LoadString51()
		{
			return StringTable.CachedStrings[51] ?? StringTable.DecodeString(51, 807, 9);
		}

		public static string LoadString52()
		{
			return StringTable.CachedStrings[52] ?? StringTable.DecodeString(52, 816, 2);
		}

		public static string LoadString53()
		{
			return StringTable.CachedStrings[53] ?? StringTable.DecodeString(53, 818, 22);
		}

		public static string LoadString54()
		{
			return StringTable.CachedStrings[54] ?? StringTable.DecodeString(54, 840, 1);
		}

		public static string LoadString55()
		{
			return StringTable.CachedStrings[55] ?? StringTable.DecodeString(55, 841, 36);
		}

		public static string LoadString56()
		{
			return StringTable.CachedStrings[56] ?? StringTable.DecodeString(56, 877, 4);
		}

		/// <summary>
		/// Every accessor passes literal numbers, so what comes back depends entirely on the offset
		/// and count written here. For example, this one reads 47 bytes from 881, and accessor 58
		/// picks up at 928.
		/// </summary>
		public static string LoadString57()
		{
			return StringTable.CachedStrings[57] ?? StringTable.DecodeString(57, 881, 47);
		}

		public static string LoadString58()
		{
			return StringTable.CachedStrings[58] ?? StringTable.DecodeString(58, 928, 4);
		}

		public static string LoadString59()
		{
			return StringTable.CachedStrings[59] ?? StringTable.DecodeString(59, 932, 5);
		}

		public static string LoadString60()
		{
			return StringTable.CachedStrings[60] ?? StringTable.DecodeString(60, 937, 3);
		}

		public static string LoadString61()
		{
			return StringTable.CachedStrings[61] ?? StringTable.DecodeString(61, 940, 11);
		}

		public static string LoadString62()
		{
			return StringTable.CachedStrings[62] ?? StringTable.DecodeString(62, 951, 4);
		}

		public static string LoadString63()
		{
			return StringTable.CachedStrings[63] ?? StringTable.DecodeString(63, 955, 5);
		}

		public static string LoadString64()
		{
			return StringTable.CachedStrings[64] ?? StringTable.DecodeString(64, 960, 2);
		}

		public static string LoadString65()
		{
			return StringTable.CachedStrings[65] ?? StringTable.DecodeString(65, 962, 1);
		}

		public static string LoadString66()
		{
			return StringTable.CachedStrings[66] ?? StringTable.DecodeString(66, 963, 8);
		}

		public static string LoadString67()
		{
			return StringTable.CachedStrings[67] ?? StringTable.DecodeString(67, 971, 5);
		}

		public static string LoadString68()
		{
			return StringTable.CachedStrings[68] ?? StringTable.DecodeString(68, 976, 23);
		}

		public static string LoadString69()
		{
			return StringTable.CachedStrings[69] ?? StringTable.DecodeString(69, 999, 93);
		}

		public static string LoadString70()
		{
			return StringTable.CachedStrings[70] ?? StringTable.DecodeString(70, 1092, 60);
		}

		public static string LoadString71()
		{
			return StringTable.CachedStrings[71] ?? StringTable.DecodeString(71, 1152, 18);
		}

		public static string LoadString72()
		{
			return StringTable.CachedStrings[72] ?? StringTable.DecodeString(72, 1170, 3);
		}

		public static string LoadString73()
		{
			return StringTable.CachedStrings[73] ?? StringTable.DecodeString(73, 1173, 13);
		}

		public static string LoadString74()
		{
			return StringTable.CachedStrings[74] ?? StringTable.DecodeString(74, 1186, 41);
		}

		/// <summary>
		/// Reads 92 bytes, from 1227 to 1318. Accessor 76 takes over at 1319.
		/// </summary>
		public static string LoadString75()
		{
			return StringTable.CachedStrings[75] ?? StringTable.DecodeString(75, 1227, 92);
		}

		public static string LoadString76()
		{
			return StringTable.CachedStrings[76] ?? StringTable.DecodeString(76, 1319, 43);
		}

		public static string LoadString77()
		{
			return StringTable.CachedStrings[77] ?? StringTable.DecodeString(77, 1362, 82);
		}

		/// <summary>
		/// This is the last slot, index 78, and it covers bytes 1444 to 1453. Its index must stay
		/// below the 79 slots allocated in the static constructor, so adding another accessor means
		/// enlarging that array as well.
		/// </summary>
		public static string LoadString78()
		{
			return StringTable.CachedStrings[78] ?? StringTable.DecodeString(78, 1444, 10);
		}
	}
}
