/*
 * Stores 152 text values in one packed byte array and returns them through numbered accessors.
 * Each accessor decodes its value the first time it is called and keeps it for later calls. The
 * static constructor transforms the whole array in place once, before any member is used, so every
 * later read sees UTF-8 bytes. Each accessor pairs a cache slot with a fixed offset and byte
 * length and calls CacheString only while its slot is null. The ranges run end to end from offset
 * 0 to offset 999 with no gaps or overlaps. The array contents, the slot count and every offset
 * literal therefore have to change together.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace App.Text
{
    /// <summary>
    /// The layout attribute applies to instance fields, and this class declares only static ones,
    /// so it does not affect the data below.
    /// </summary>
    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    internal class StringTable
    {
        /// <summary>
        /// Shared byte store for every value. After the static constructor runs it holds the
        /// transformed bytes that CacheString decodes, and each accessor reads its own slice. The
        /// highest slice, used by GetString151, covers positions 996 to 999, so the array must hold
        /// at least 1000 elements.
        /// </summary>
        internal static byte[] EncodedBytes;
        /// <summary>
        /// Has one slot per accessor, indexed 0 to 151 to match the number in each accessor's name.
        /// A null slot means the value has not been decoded yet. Any non-null entry, including a
        /// zero-length string, is returned as it is.
        /// </summary>
        internal static string[] StringCache;

        /// <summary>
        /// Decodes the bytes from offset up to offset + length - 1 as UTF-8, stores the result in
        /// slot index and returns it. The index must be below 152 and the range must lie inside the
        /// array; otherwise the call throws and nothing is stored.
        /// </summary>
        private static string CacheString(int index, int offset, int length)
        {
            // Length counts bytes, not characters, so a range containing multi-byte UTF-8
            // sequences yields a shorter string. Invalid sequences become the replacement
            // character under Encoding.UTF8's default behavior. A length of 0 yields an empty
            // string.
            string value = Encoding.UTF8.GetString(EncodedBytes, offset, length);
            // Storing the result lets later calls to the same accessor skip decoding. No lock is
            // taken, so two threads that both find the slot null each decode the same bytes, and
            // the last store stays.
            StringCache[index] = value;
            // Returns the fresh string directly, so the first call does not need to read the slot
            // back.
            return value;
        }

        /// <summary>
        /// Runs once, before the first access to any static member. This guarantees the loop has
        /// transformed every byte before any accessor can reach CacheString.
        /// </summary>
        static StringTable()
        {
            // Every slot starts null, so each accessor decodes on its first call. The size 152
            // matches accessors GetString0 through GetString151, and an accessor added beyond
            // these needs a larger array.
            StringCache = new string[152];
            // The literal holds the stored form, which is only meaningful to CacheString after the
            // loop below has run.
            EncodedBytes = new byte[] { 250, 195, 199, 221, 193, 220, 230, 253, 231, 228, 247, 196, 196, 247, 243, 192, 216, 246, 240, 252, 247, 252, 253, 235, 251, 245, 228, 248, 240, 241, 227, 218, 248, 239, 216, 199, 201, 200, 197, 203, 216, 202, 208, 195, 203, 215, 212, 214, 222, 214, 200, 173, 211, 207, 175, 208, 221, 197, 163, 214, 198, 214, 194, 220, 167, 160, 190, 175, 162, 185, 187, 172, 180, 177, 161, 179, 171, 211, 165, 181, 190, 189, 187, 152, 147, 154, 142, 156, 210, 161, 177, 166, 166, 152, 131, 144, 184, 155, 167, 160, 160, 187, 137, 181, 161, 166, 172, 142, 160, 161, 173, 166, 191, 251, 240, 150, 146, 154, 245, 146, 162, 182, 190, 149, 185, 180, 161, 184, 79, 69, 92, 102, 91, 91, 64, 66, 77, 72, 0, 76, 67, 84, 87, 68, 93, 94, 15, 67, 104, 86, 88, 88, 93, 64, 113, 68, 82, 94, 91, 113, 101, 104, 125, 100, 107, 97, 120, 126, 67, 113, 99, 105, 111, 113, 97, 118, 85, 111, 112, 124, 108, 63, 223, 138, 50, 80, 113, 99, 96, 114, 112, 88, 15, 15, 1, 8, 78, 20, 76, 38, 11, 13, 4, 65, 91, 71, 72, 69, 63, 3, 12, 28, 16, 12, 21, 18, 28, 83, 77, 81, 90, 87, 59, 19, 44, 56, 45, 61, 110, 114, 108, 97, 98, 15, 37, 47, 33, 51, 44, 101, 103, 123, 116, 121, 9, 54, 56, 41, 58, 115, 109, 113, 122, 119, 28, 48, 195, 204, 192, 221, 142, 146, 140, 129, 130, 234, 211, 241, 206, 200, 208, 202, 154, 134, 152, 149, 158, 252, 221, 201, 215, 212, 223, 195, 207, 151, 137, 149, 166, 171, 218, 236, 253, 224, 224, 248, 246, 234, 239, 239, 166, 186, 164, 171, 240, 235, 255, 183, 238, 241, 251, 179, 245, 250, 246, 191, 225, 242, 246, 229, 130, 142, 129, 138, 134, 138, 154, 142, 138, 134, 137, 153, 139, 142, 130, 212, 151, 136, 158, 200, 150, 154, 149, 144, 154, 150, 153, 130, 151, 129, 157, 147, 187, 191, 232, 233, 131, 251, 141, 237, 143, 247, 130, 225, 232, 175, 161, 172, 185, 245, 185, 175, 183, 185, 242, 176, 189, 165, 227, 182, 248, 228, 179, 165, 4, 70, 28, 72, 0, 66, 92, 25, 68, 87, 89, 81, 75, 72, 75, 83, 87, 95, 89, 77, 83, 90, 72, 92, 97, 92, 69, 67, 85, 82, 20, 80, 100, 111, 109, 109, 46, 109, 105, 107, 109, 113, 101, 33, 114, 111, 97, 37, 127, 117, 124, 57, 113, 121, 60, 105, 122, 118, 48, 120, 98, 114, 121, 59, 68, 27, 12, 15, 25, 0, 30, 9, 77, 7, 15, 2, 19, 10, 1, 11, 14, 85, 0, 20, 18, 81, 24, 18, 17, 11, 8, 29, 89, 0, 27, 7, 33, 41, 39, 38, 37, 97, 52, 32, 46, 109, 56, 45, 53, 63, 52, 53, 46, 116, 40, 43, 59, 44, 57, 51, 38, 50, 36, 56, 57, 57, 122, 45, 199, 199, 134, 217, 222, 219, 212, 236, 204, 199, 210, 206, 207, 195, 233, 196, 212, 210, 222, 220, 205, 203, 146, 197, 223, 223, 241, 223, 210, 197, 219, 220, 238, 171, 233, 249, 254, 161, 237, 253, 233, 226, 240, 241, 234, 238, 231, 228, 238, 242, 247, 247, 177, 233, 242, 249, 188, 252, 241, 226, 255, 228, 186, 250, 154, 142, 134, 141, 129, 140, 153, 128, 135, 141, 148, 207, 146, 130, 156, 145, 212, 148, 156, 141, 159, 143, 140, 145, 155, 144, 145, 133, 159, 152, 154, 218, 188, 165, 172, 231, 161, 174, 191, 164, 177, 237, 175, 177, 163, 169, 160, 170, 185, 174, 181, 188, 176, 171, 242, 174, 162, 161, 181, 176, 178, 164, 188, 176, 79, 95, 6, 70, 74, 92, 97, 104, 118, 98, 13, 104, 104, 97, 11, 104, 123, 117, 113, 127, 123, 108, 104, 19, 127, 117, 122, 80, 64, 86, 20, 84, 120, 104, 96, 96, 120, 106, 34, 103, 99, 113, 46, 123, 111, 119, 42, 106, 118, 126, 79, 118, 108, 123, 88, 114, 113, 102, 125, 116, 120, 99, 58, 113, 5, 8, 63, 6, 28, 4, 14, 2, 13, 8, 34, 14, 9, 12, 74, 29, 22, 8, 40, 22, 9, 26, 14, 45, 29, 26, 30, 5, 86, 51, 27, 22, 63, 38, 45, 39, 58, 97, 60, 61, 54, 28, 31, 50, 51, 37, 55, 49, 61, 106, 118, 105, 1, 0, 3, 45, 32, 60, 32, 52, 36, 35, 61, 48, 217, 244, 222, 204, 220, 220, 197, 194, 204, 146, 142, 145, 136, 202, 215, 194, 148, 140, 194, 151, 204, 222, 206, 147, 208, 222, 192, 226, 231, 251, 221, 193, 239, 171, 236, 232, 250, 238, 238, 236, 241, 230, 174, 242, 247, 235, 237, 241, 255, 181, 245, 233, 173, 220, 253, 243, 253, 253, 222, 216, 221, 216, 218, 198, 165, 165, 177, 166, 162, 182, 161, 189, 183, 176, 176, 164, 168, 179, 165, 189, 212, 143, 145, 159, 208, 143, 153, 155, 220, 156, 130, 151, 216, 150, 134, 130, 228, 165, 173, 175, 224, 172, 190, 255, 236, 167, 174, 166, 150, 181, 171, 162, 168, 186, 181, 247, 187, 167, 185, 243, 182, 191, 188, 134, 151, 129, 145, 148, 124, 98, 8, 7, 89, 78, 90, 3, 67, 85, 73, 86, 67, 69, 73, 72, 91, 79, 74, 86, 77, 84, 93, 19, 95, 88, 70, 31, 65, 82, 86, 88, 36, 109, 100, 127, 32, 127, 127, 105, 44, 115, 115, 99, 96, 117, 97, 96, 105, 112, 113, 105, 105, 118, 120, 120, 103, 102, 121, 117, 102, 115, 125, 123, 7, 4, 7, 15, 3, 9, 30, 12, 17, 23, 25, 17, 21, 14, 0, 29, 15, 31, 12, 24, 14, 17, 19, 9, 2, 1, 22, 29, 27, 1, 17, 13, 47, 38, 59, 46, 44, 42, 45, 32 };
            // Overwrites each element in place, so once the loop ends EncodedBytes no longer holds
            // the literal values and no copy of them is kept.
            for (int i = 0; i < EncodedBytes.Length; i++)
            {
                // XORs each byte with its position and then with 170. The int result is cast back
                // to byte, so only the low eight bits of i count: position 300 is treated like
                // position 44 (300 - 256). Applying the same two XORs again restores a byte, so
                // running the loop twice would return the array to its literal form; the static
                // constructor's single run is what keeps it correct.
                EncodedBytes[i] = (byte)((EncodedBytes[i] ^ i) ^ 170);
            }
        }

        /// <summary>
        /// Every accessor follows this pattern. Here bytes 0 to 5 (offset 0, length 6) fill slot 0,
        /// and GetString1 starts at 6, which is 0 + 6.
        /// </summary>
        public static string GetString0() {
            // The ?? operator calls CacheString only while slot 0 is null. Once the slot is
            // filled, later calls return the stored string without reading EncodedBytes.
            return StringCache[0] ?? CacheString(0, 0, 6);
        }

        public static string GetString1() {
            return StringCache[1] ?? CacheString(1, 6, 4);
        }

        public static string GetString2() {
            return StringCache[2] ?? CacheString(2, 10, 4);
        }

        public static string GetString3() {
            return StringCache[3] ?? CacheString(3, 14, 4);
        }

        public static string GetString4() {
            return StringCache[4] ?? CacheString(4, 18, 4);
        }

        public static string GetString5() {
            return StringCache[5] ?? CacheString(5, 22, 4);
        }

        public static string GetString6() {
            return StringCache[6] ?? CacheString(6, 26, 4);
        }

        public static string GetString7() {
            return StringCache[7] ?? CacheString(7, 30, 4);
        }

        /// <summary>
        /// From here through GetString23 each range is 3 bytes wide and follows the last: 34, 37,
        /// 40 and so on up to 79. That last range ends at 81, just before GetString24 starts at 82.
        /// </summary>
        public static string GetString8() {
            return StringCache[8] ?? CacheString(8, 34, 3);
        }

        public static string GetString9() {
            return StringCache[9] ?? CacheString(9, 37, 3);
        }

        public static string GetString10() {
            return StringCache[10] ?? CacheString(10, 40, 3);
        }

        public static string GetString11() {
            return StringCache[11] ?? CacheString(11, 43, 3);
        }

        public static string GetString12() {
            return StringCache[12] ?? CacheString(12, 46, 3);
        }

        public static string GetString13() {
            return StringCache[13] ?? CacheString(13, 49, 3);
        }

        public static string GetString14() {
            return StringCache[14] ?? CacheString(14, 52, 3);
        }

        public static string GetString15() {
            return StringCache[15] ?? CacheString(15, 55, 3);
        }

        public static string GetString16() {
            return StringCache[16] ?? CacheString(16, 58, 3);
        }

        public static string GetString17() {
            return StringCache[17] ?? CacheString(17, 61, 3);
        }

        public static string GetString18() {
            return StringCache[18] ?? CacheString(18, 64, 3);
        }

        public static string GetString19() {
            return StringCache[19] ?? CacheString(19, 67, 3);
        }

        public static string GetString20() {
            return StringCache[20] ?? CacheString(20, 70, 3);
        }

        public static string GetString21() {
            return StringCache[21] ?? CacheString(21, 73, 3);
        }

        public static string GetString22() {
            return StringCache[22] ?? CacheString(22, 76, 3);
        }

        public static string GetString23() {
            return StringCache[23] ?? CacheString(23, 79, 3);
        }

        /// <summary>
        /// Ten bytes from offset 82 cover positions 82 to 91. GetString25 resumes at 92, which
        /// keeps the ranges contiguous.
        /// </summary>
        public static string GetString24() {
            return StringCache[24] ?? CacheString(24, 82, 10);
        }

        public static string GetString25() {
            return StringCache[25] ?? CacheString(25, 92, 10);
        }

        public static string GetString26() {
            return StringCache[26] ?? CacheString(26, 102, 5);
        }

        public static string GetString27() {
            return StringCache[27] ?? CacheString(27, 107, 12);
        }

        public static string GetString28() {
            return StringCache[28] ?? CacheString(28, 119, 12);
        }

        public static string GetString29() {
            return StringCache[29] ?? CacheString(29, 131, 15);
        }

        /// <summary>
        /// Reads two bytes, at positions 146 and 147, into slot 30, and GetString31 follows at 148.
        /// This and GetString67 are the only 2-byte ranges.
        /// </summary>
        public static string GetString30() {
            return StringCache[30] ?? CacheString(30, 146, 2);
        }

        public static string GetString31() {
            return StringCache[31] ?? CacheString(31, 148, 6);
        }

        public static string GetString32() {
            return StringCache[32] ?? CacheString(32, 154, 5);
        }

        public static string GetString33() {
            return StringCache[33] ?? CacheString(33, 159, 9);
        }

        public static string GetString34() {
            return StringCache[34] ?? CacheString(34, 168, 8);
        }

        public static string GetString35() {
            return StringCache[35] ?? CacheString(35, 176, 5);
        }

        /// <summary>
        /// Length 0 yields an empty string. That string is non-null, so it is cached after the
        /// first call like any other value.
        /// </summary>
        public static string GetString36() {
            return StringCache[36] ?? CacheString(36, 181, 0);
        }

        /// <summary>
        /// Starts at 181, the same offset as GetString36, because that zero-length range used no
        /// bytes.
        /// </summary>
        public static string GetString37() {
            return StringCache[37] ?? CacheString(37, 181, 4);
        }

        public static string GetString38() {
            return StringCache[38] ?? CacheString(38, 185, 11);
        }

        public static string GetString39() {
            return StringCache[39] ?? CacheString(39, 196, 3);
        }

        public static string GetString40() {
            return StringCache[40] ?? CacheString(40, 199, 7);
        }

        public static string GetString41() {
            return StringCache[41] ?? CacheString(41, 206, 14);
        }

        public static string GetString42() {
            return StringCache[42] ?? CacheString(42, 220, 11);
        }

        public static string GetString43() {
            return StringCache[43] ?? CacheString(43, 231, 11);
        }

        public static string GetString44() {
            return StringCache[44] ?? CacheString(44, 242, 10);
        }

        public static string GetString45() {
            return StringCache[45] ?? CacheString(45, 252, 11);
        }

        public static string GetString46() {
            return StringCache[46] ?? CacheString(46, 263, 12);
        }

        public static string GetString47() {
            return StringCache[47] ?? CacheString(47, 275, 13);
        }

        public static string GetString48() {
            return StringCache[48] ?? CacheString(48, 288, 15);
        }

        public static string GetString49() {
            return StringCache[49] ?? CacheString(49, 303, 4);
        }

        public static string GetString50() {
            return StringCache[50] ?? CacheString(50, 307, 4);
        }

        public static string GetString51() {
            return StringCache[51] ?? CacheString(51, 311, 4);
        }

        public static string GetString52() {
            return StringCache[52] ?? CacheString(52, 315, 5);
        }

        public static string GetString53() {
            return StringCache[53] ?? CacheString(53, 320, 4);
        }

        public static string GetString54() {
            return StringCache[54] ?? CacheString(54, 324, 4);
        }

        public static string GetString55() {
            return StringCache[55] ?? CacheString(55, 328, 4);
        }

        public static string GetString56() {
            return StringCache[56] ?? CacheString(56, 332, 4);
        }

        public static string GetString57() {
            return StringCache[57] ?? CacheString(57, 336, 4);
        }

        public static string GetString58() {
            return StringCache[58] ?? CacheString(58, 340, 4);
        }

        public static string GetString59() {
            return StringCache[59] ?? CacheString(59, 344, 4);
        }

        public static string GetString60() {
            return StringCache[60] ?? CacheString(60, 348, 4);
        }

        public static string GetString61() {
            return StringCache[61] ?? CacheString(61, 352, 4);
        }

        public static string GetString62() {
            return StringCache[62] ?? CacheString(62, 356, 4);
        }

        public static string GetString63() {
            return StringCache[63] ?? CacheString(63, 360, 4);
        }

        public static string GetString64() {
            return StringCache[64] ?? CacheString(64, 364, 5);
        }

        public static string GetString65() {
            return StringCache[65] ?? CacheString(65, 369, 5);
        }

        public static string GetString66() {
            return StringCache[66] ?? CacheString(66, 374, 4);
        }

        /// <summary>
        /// Reads two bytes, at 378 and 379, so GetString68 begins at 380 rather than 382.
        /// </summary>
        public static string GetString67() {
            return StringCache[67] ?? CacheString(67, 378, 2);
        }

        public static string GetString68() {
            return StringCache[68] ?? CacheString(68, 380, 4);
        }

        public static string GetString69() {
            return StringCache[69] ?? CacheString(69, 384, 4);
        }

        public static string GetString70() {
            return StringCache[70] ?? CacheString(70, 388, 4);
        }

        public static string GetString71() {
            return StringCache[71] ?? CacheString(71, 392, 4);
        }

        public static string GetString72() {
            return StringCache[72] ?? CacheString(72, 396, 4);
        }

        public static string GetString73() {
            return StringCache[73] ?? CacheString(73, 400, 4);
        }

        public static string GetString74() {
            return StringCache[74] ?? CacheString(74, 404, 4);
        }

        /// <summary>
        /// Forty bytes from 408 cover positions 408 to 447, and GetString76 resumes at 448. Because
        /// length counts bytes, the returned string has 40 characters only if every byte is a
        /// single-byte UTF-8 code.
        /// </summary>
        public static string GetString75() {
            return StringCache[75] ?? CacheString(75, 408, 40);
        }

        public static string GetString76() {
            return StringCache[76] ?? CacheString(76, 448, 4);
        }

        public static string GetString77() {
            return StringCache[77] ?? CacheString(77, 452, 17);
        }

        public static string GetString78() {
            return StringCache[78] ?? CacheString(78, 469, 5);
        }

        public static string GetString79() {
            return StringCache[79] ?? CacheString(79, 474, 15);
        }

        public static string GetString80() {
            return StringCache[80] ?? CacheString(80, 489, 5);
        }

        public static string GetString81() {
            return StringCache[81] ?? CacheString(81, 494, 20);
        }

        public static string GetString82() {
            return StringCache[82] ?? CacheString(82, 514, 5);
        }

        public static string GetString83() {
            return StringCache[83] ?? CacheString(83, 519, 19);
        }

        public static string GetString84() {
            return StringCache[84] ?? CacheString(84, 538, 11);
        }

        public static string GetString85() {
            return StringCache[85] ?? CacheString(85, 549, 4);
        }

        public static string GetString86() {
            return StringCache[86] ?? CacheString(86, 553, 39);
        }

        public static string GetString87() {
            return StringCache[87] ?? CacheString(87, 592, 4);
        }

        /// <summary>
        /// The longest range, 46 bytes. It ends at 596 + 46 - 1 = 641, and GetString89 begins at
        /// 642.
        /// </summary>
        public static string GetString88() {
            return StringCache[88] ?? CacheString(88, 596, 46);
        }

        public static string GetString89() {
            return StringCache[89] ?? CacheString(89, 642, 4);
        }

        public static string GetString90() {
            return StringCache[90] ?? CacheString(90, 646, 20);
        }

        public static string GetString91() {
            return StringCache[91] ?? CacheString(91, 666, 12);
        }

        public static string GetString92() {
            return StringCache[92] ?? CacheString(92, 678, 4);
        }

        public static string GetString93() {
            return StringCache[93] ?? CacheString(93, 682, 4);
        }

        public static string GetString94() {
            return StringCache[94] ?? CacheString(94, 686, 4);
        }

        public static string GetString95() {
            return StringCache[95] ?? CacheString(95, 690, 12);
        }

        public static string GetString96() {
            return StringCache[96] ?? CacheString(96, 702, 4);
        }

        public static string GetString97() {
            return StringCache[97] ?? CacheString(97, 706, 8);
        }

        public static string GetString98() {
            return StringCache[98] ?? CacheString(98, 714, 4);
        }

        public static string GetString99() {
            return StringCache[99] ?? CacheString(99, 718, 4);
        }

        public static string GetString100() {
            return StringCache[100] ?? CacheString(100, 722, 19);
        }

        public static string GetString101() {
            return StringCache[101] ?? CacheString(101, 741, 4);
        }

        public static string GetString102() {
            return StringCache[102] ?? CacheString(102, 745, 12);
        }

        /// <summary>
        /// Twenty-three bytes from 757 end at 779, and GetString104 starts at 780.
        /// </summary>
        public static string GetString103() {
            return StringCache[103] ?? CacheString(103, 757, 23);
        }

        public static string GetString104() {
            return StringCache[104] ?? CacheString(104, 780, 4);
        }

        /// <summary>
        /// A 3-byte range from 784 to 786 sits between 4-byte ranges, so GetString106 starts at 787
        /// rather than 788.
        /// </summary>
        public static string GetString105() {
            return StringCache[105] ?? CacheString(105, 784, 3);
        }

        public static string GetString106() {
            return StringCache[106] ?? CacheString(106, 787, 4);
        }

        public static string GetString107() {
            return StringCache[107] ?? CacheString(107, 791, 4);
        }

        public static string GetString108() {
            return StringCache[108] ?? CacheString(108, 795, 15);
        }

        public static string GetString109() {
            return StringCache[109] ?? CacheString(109, 810, 7);
        }

        public static string GetString110() {
            return StringCache[110] ?? CacheString(110, 817, 4);
        }

        public static string GetString111() {
            return StringCache[111] ?? CacheString(111, 821, 5);
        }

        public static string GetString112() {
            return StringCache[112] ?? CacheString(112, 826, 5);
        }

        public static string GetString113() {
            return StringCache[113] ?? CacheString(113, 831, 4);
        }

        public static string GetString114() {
            return StringCache[114] ?? CacheString(114, 835, 7);
        }

        public static string GetString115() {
            return StringCache[115] ?? CacheString(115, 842, 6);
        }

        public static string GetString116() {
            return StringCache[116] ?? CacheString(116, 848, 4);
        }

        public static string GetString117() {
            return StringCache[117] ?? CacheString(117, 852, 4);
        }

        public static string GetString118() {
            return StringCache[118] ?? CacheString(118, 856, 4);
        }

        public static string GetString119() {
            return StringCache[119] ?? CacheString(119, 860, 4);
        }

        public static string GetString120() {
            return StringCache[120] ?? CacheString(120, 864, 4);
        }

        public static string GetString121() {
            return StringCache[121] ?? CacheString(121, 868, 4);
        }

        public static string GetString122() {
            return StringCache[122] ?? CacheString(122, 872, 4);
        }

        public static string GetString123() {
            return StringCache[123] ?? CacheString(123, 876, 7);
        }

        public static string GetString124() {
            return StringCache[124] ?? CacheString(124, 883, 4);
        }

        public static string GetString125() {
            return StringCache[125] ?? CacheString(125, 887, 4);
        }

        public static string GetString126() {
            return StringCache[126] ?? CacheString(126, 891, 4);
        }

        public static string GetString127() {
            return StringCache[127] ?? CacheString(127, 895, 4);
        }

        public static string GetString128() {
            return StringCache[128] ?? CacheString(128, 899, 4);
        }

        public static string GetString129() {
            return StringCache[129] ?? CacheString(129, 903, 4);
        }

        public static string GetString130() {
            return StringCache[130] ?? CacheString(130, 907, 4);
        }

        /// <summary>
        /// Eight bytes from 911 to 918. Each later accessor's offset depends on this length, so
        /// changing it means shifting the offsets of GetString132 through GetString151 by the same
        /// amount.
        /// </summary>
        public static string GetString131() {
            return StringCache[131] ?? CacheString(131, 911, 8);
        }

        public static string GetString132() {
            return StringCache[132] ?? CacheString(132, 919, 4);
        }

        public static string GetString133() {
            return StringCache[133] ?? CacheString(133, 923, 5);
        }

        public static string GetString134() {
            return StringCache[134] ?? CacheString(134, 928, 4);
        }

        public static string GetString135() {
            return StringCache[135] ?? CacheString(135, 932, 4);
        }

        public static string GetString136() {
            return StringCache[136] ?? CacheString(136, 936, 4);
        }

        public static string GetString137() {
            return StringCache[137] ?? CacheString(137, 940, 4);
        }

        public static string GetString138() {
            return StringCache[138] ?? CacheString(138, 944, 4);
        }

        public static string GetString139() {
            return StringCache[139] ?? CacheString(139, 948, 4);
        }

        public static string GetString140() {
            return StringCache[140] ?? CacheString(140, 952, 4);
        }

        public static string GetString141() {
            return StringCache[141] ?? CacheString(141, 956, 4);
        }

        public static string GetString142() {
            return StringCache[142] ?? CacheString(142, 960, 4);
        }

        public static string GetString143() {
            return StringCache[143] ?? CacheString(143, 964, 4);
        }

        public static string GetString144() {
            return StringCache[144] ?? CacheString(144, 968, 4);
        }

        public static string GetString145() {
            return StringCache[145] ?? CacheString(145, 972, 4);
        }

        public static string GetString146() {
            return StringCache[146] ?? CacheString(146, 976, 4);
        }

        public static string GetString147() {
            return StringCache[147] ?? CacheString(147, 980, 4);
        }

        public static string GetString148() {
            return StringCache[148] ?? CacheString(148, 984, 4);
        }

        public static string GetString149() {
            return StringCache[149] ?? CacheString(149, 988, 4);
        }

        public static string GetString150() {
            return StringCache[150] ?? CacheString(150, 992, 4);
        }

        /// <summary>
        /// The last range covers 996 to 999. Adding an accessor means growing StringCache past 152.
        /// It also means appending bytes whose stored form, after the static constructor's XOR with
        /// their new positions and with 170, gives the intended UTF-8 bytes.
        /// </summary>
        public static string GetString151() {
            return StringCache[151] ?? CacheString(151, 996, 4);
        }
    }
}
