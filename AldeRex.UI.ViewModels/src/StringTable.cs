/*
 * Serves a fixed set of UTF-8 strings packed into one shared byte array, decoding each on first
 * request and keeping the result. Each numbered getter carries its own slot number, starting byte
 * offset and byte length. It returns the cached string when its slot is non-null, and otherwise
 * calls Decode, which turns that byte span into a string and writes it into the slot. The two
 * static arrays are the only shared state, so both must be assigned before any getter runs.
 * Entries sit back to back: an entry's offset is the previous offset plus the previous length.
 */
using System.Runtime.InteropServices;
using System.Text;

#nullable disable
namespace AldeRex.UI.ViewModels;

[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
internal partial class StringTable
{
  /// <summary>
  /// Holds the bytes for the entries, read as UTF-8. Nothing here checks it, so it must be assigned
  /// before the first decode. A null array makes GetString throw ArgumentNullException, and a span
  /// running past its end throws ArgumentOutOfRangeException. The last getter reads 16 bytes from
  /// offset 6482, ending at byte 6498, so the array needs at least 6498 bytes for that getter to
  /// succeed.
  /// </summary>
  internal static byte[] data;
  /// <summary>
  /// Holds one memo slot per entry number; a null slot means the entry has not been decoded yet.
  /// Getters index it directly, so it must be non-null and have at least 376 elements for Get375.
  /// Otherwise the lookup throws NullReferenceException or IndexOutOfRangeException before any
  /// decoding happens.
  /// </summary>
  internal static string[] cache;

  /// <summary>
  /// Decodes one entry and records it. index selects the cache slot, while offset and length select
  /// the bytes. The caller must pass its own slot number as index. With a mismatch, the text would
  /// land in another getter's slot and the caller's slot would stay null, so the caller would
  /// decode again on every call.
  /// </summary>
  private static string Decode(int index, int offset, int length)
  {
    // Encoding.UTF8 substitutes U+FFFD for malformed byte sequences instead of throwing, so bad
    // bytes still produce a string. length counts bytes, not characters, so a multi-byte character
    // makes the resulting string shorter than length.
    string s = Encoding.UTF8.GetString(StringTable.data, offset, length);
    // Storing before returning is what lets later calls take the ?? fast path. The store is a
    // single reference write with no lock. Two threads racing on an empty slot can both decode;
    // each stores an equal string and either one may remain.
    StringTable.cache[index] = s;
    // Returns the same instance just cached, so the first caller and later callers share one
    // string object unless a concurrent first call replaced it.
    return s;
  }

  /// <summary>
  /// Entry 0 opens the packed layout at byte 0 and covers bytes 0 through 11. On the first call
  /// cache[0] is null, so Decode runs. After that, ?? returns the stored string without reading
  /// data again.
  /// </summary>
  public static string Get0() => StringTable.cache[0] ?? StringTable.Decode(0, 0, 12);

  /// <summary>
  /// A zero length decodes no bytes and yields an empty string. That string is non-null, so it is
  /// cached like any other entry and later calls skip Decode. Offset 12 is where entry 0 ended (0 +
  /// 12).
  /// </summary>
  public static string Get1() => StringTable.cache[1] ?? StringTable.Decode(1, 12, 0);

  /// <summary>
  /// Shares offset 12 with Get1 because the preceding entry has zero length. It reads bytes 12
  /// through 15, and the next entry starts at 16.
  /// </summary>
  public static string Get2() => StringTable.cache[2] ?? StringTable.Decode(2, 12, 4);

  /// <summary>
  /// This one-byte entry sits at 16 = 12 + 4. A lone byte at or above 0x80 is not valid UTF-8 and
  /// would come back as a replacement character.
  /// </summary>
  public static string Get3() => StringTable.cache[3] ?? StringTable.Decode(3, 16, 1);

  /// <summary>
  /// Offset 17 = 16 + 1 from Get3; this entry reads bytes 17 and 18.
  /// </summary>
  public static string Get4() => StringTable.cache[4] ?? StringTable.Decode(4, 17, 2);

  public static string Get5() => StringTable.cache[5] ?? StringTable.Decode(5, 19, 5);

  /// <summary>
  /// Offset 24 = 19 + 5 from Get5. The 18-byte span ends at 42, which is exactly where Get7 begins.
  /// </summary>
  public static string Get6() => StringTable.cache[6] ?? StringTable.Decode(6, 24, 18);

  public static string Get7() => StringTable.cache[7] ?? StringTable.Decode(7, 42, 8);

  public static string Get8() => StringTable.cache[8] ?? StringTable.Decode(8, 50, 3);

  public static string Get9() => StringTable.cache[9] ?? StringTable.Decode(9, 53, 7);

  public static string Get10() => StringTable.cache[10] ?? StringTable.Decode(10, 60, 7);

  /// <summary>
  /// The 21 bytes from 67 end at 88, the offset Get12 uses. Changing a length here without moving
  /// the later offsets would make neighbouring entries overlap or leave gaps.
  /// </summary>
  public static string Get11() => StringTable.cache[11] ?? StringTable.Decode(11, 67, 21);

  public static string Get12() => StringTable.cache[12] ?? StringTable.Decode(12, 88, 17);

  public static string Get13() => StringTable.cache[13] ?? StringTable.Decode(13, 105, 9);

  public static string Get14() => StringTable.cache[14] ?? StringTable.Decode(14, 114, 6);

  public static string Get15() => StringTable.cache[15] ?? StringTable.Decode(15, 120, 8);

  public static string Get16() => StringTable.cache[16] ?? StringTable.Decode(16, 128, 4);

  /// <summary>
  /// Reads 10 bytes from 132, so the next entry starts at 142.
  /// </summary>
  public static string Get17() => StringTable.cache[17] ?? StringTable.Decode(17, 132, 10);

  public static string Get18() => StringTable.cache[18] ?? StringTable.Decode(18, 142, 8);

  public static string Get19() => StringTable.cache[19] ?? StringTable.Decode(19, 150, 4);

  public static string Get20() => StringTable.cache[20] ?? StringTable.Decode(20, 154, 4);

  public static string Get21() => StringTable.cache[21] ?? StringTable.Decode(21, 158, 12);

  public static string Get22() => StringTable.cache[22] ?? StringTable.Decode(22, 170, 9);

  public static string Get23() => StringTable.cache[23] ?? StringTable.Decode(23, 179, 10);

  public static string Get24() => StringTable.cache[24] ?? StringTable.Decode(24, 189, 8);

  public static string Get25() => StringTable.cache[25] ?? StringTable.Decode(25, 197, 10);

  public static string Get26() => StringTable.cache[26] ?? StringTable.Decode(26, 207, 11);

  public static string Get27() => StringTable.cache[27] ?? StringTable.Decode(27, 218, 9);

  public static string Get28() => StringTable.cache[28] ?? StringTable.Decode(28, 227, 4);

  public static string Get29() => StringTable.cache[29] ?? StringTable.Decode(29, 231, 8);

  public static string Get30() => StringTable.cache[30] ?? StringTable.Decode(30, 239, 10);

  public static string Get31() => StringTable.cache[31] ?? StringTable.Decode(31, 249, 7);

  /// <summary>
  /// Offset 256 = 249 + 7. Offsets are int, so the layout simply continues past 255 with no
  /// wraparound.
  /// </summary>
  public static string Get32() => StringTable.cache[32] ?? StringTable.Decode(32, 256, 8);

  /// <summary>
  /// A single byte at 264, with Get34 following at 265.
  /// </summary>
  public static string Get33() => StringTable.cache[33] ?? StringTable.Decode(33, 264, 1);

  public static string Get34() => StringTable.cache[34] ?? StringTable.Decode(34, 265, 3);

  public static string Get35() => StringTable.cache[35] ?? StringTable.Decode(35, 268, 7);

  public static string Get36() => StringTable.cache[36] ?? StringTable.Decode(36, 275, 2);

  public static string Get37() => StringTable.cache[37] ?? StringTable.Decode(37, 277, 12);

  public static string Get38() => StringTable.cache[38] ?? StringTable.Decode(38, 289, 10);

  public static string Get39() => StringTable.cache[39] ?? StringTable.Decode(39, 299, 16);

  public static string Get40() => StringTable.cache[40] ?? StringTable.Decode(40, 315, 7);

  public static string Get41() => StringTable.cache[41] ?? StringTable.Decode(41, 322, 6);

  public static string Get42() => StringTable.cache[42] ?? StringTable.Decode(42, 328, 10);

  public static string Get43() => StringTable.cache[43] ?? StringTable.Decode(43, 338, 10);

  public static string Get44() => StringTable.cache[44] ?? StringTable.Decode(44, 348, 8);

  public static string Get45() => StringTable.cache[45] ?? StringTable.Decode(45, 356, 8);

  public static string Get46() => StringTable.cache[46] ?? StringTable.Decode(46, 364, 11);

  public static string Get47() => StringTable.cache[47] ?? StringTable.Decode(47, 375, 9);

  public static string Get48() => StringTable.cache[48] ?? StringTable.Decode(48, 384, 16);

  public static string Get49() => StringTable.cache[49] ?? StringTable.Decode(49, 400, 3);

  public static string Get50() => StringTable.cache[50] ?? StringTable.Decode(50, 403, 5);

  public static string Get51() => StringTable.cache[51] ?? StringTable.Decode(51, 408, 8);

  public static string Get52() => StringTable.cache[52] ?? StringTable.Decode(52, 416, 10);

  public static string Get53() => StringTable.cache[53] ?? StringTable.Decode(53, 426, 6);

  /// <summary>
  /// The 93-byte span 432..524 is one of the larger entries. The next entry begins at 525 = 432 +
  /// 93, so resizing this one would shift the offsets of the entries after it.
  /// </summary>
  public static string Get54() => StringTable.cache[54] ?? StringTable.Decode(54, 432, 93);

  public static string Get55() => StringTable.cache[55] ?? StringTable.Decode(55, 525, 8);

  public static string Get56() => StringTable.cache[56] ?? StringTable.Decode(56, 533, 6);

  public static string Get57() => StringTable.cache[57] ?? StringTable.Decode(57, 539, 4);

  public static string Get58() => StringTable.cache[58] ?? StringTable.Decode(58, 543, 8);

  public static string Get59() => StringTable.cache[59] ?? StringTable.Decode(59, 551, 12);

  /// <summary>
  /// Offset 563 = 551 + 12 from Get59. This entry reads 14 bytes, so Get61 starts at 577.
  /// </summary>
  public static string Get60() => StringTable.cache[60] ?? StringTable.Decode(60, 563, 14);

  public static string Get61() => StringTable.cache[61] ?? StringTable.Decode(61, 577, 9);

  public static string Get62() => StringTable.cache[62] ?? StringTable.Decode(62, 586, 7);

  public static string Get63() => StringTable.cache[63] ?? StringTable.Decode(63, 593, 10);

  public static string Get64() => StringTable.cache[64] ?? StringTable.Decode(64, 603, 10);

  public static string Get65() => StringTable.cache[65] ?? StringTable.Decode(65, 613, 5);

  public static string Get66() => StringTable.cache[66] ?? StringTable.Decode(66, 618, 8);

  public static string Get67() => StringTable.cache[67] ?? StringTable.Decode(67, 626, 3);

  public static string Get68() => StringTable.cache[68] ?? StringTable.Decode(68, 629, 11);

  public static string Get69() => StringTable.cache[69] ?? StringTable.Decode(69, 640, 8);

  public static string Get70() => StringTable.cache[70] ?? StringTable.Decode(70, 648, 7);

  public static string Get71() => StringTable.cache[71] ?? StringTable.Decode(71, 655, 11);

  public static string Get72() => StringTable.cache[72] ?? StringTable.Decode(72, 666, 10);

  /// <summary>
  /// A one-byte entry at 676, immediately followed by the 66-byte Get74 at 677.
  /// </summary>
  public static string Get73() => StringTable.cache[73] ?? StringTable.Decode(73, 676, 1);

  /// <summary>
  /// Reads 66 bytes from 677 through 742. The sum 677 + 66 = 743 gives Get75's offset.
  /// </summary>
  public static string Get74() => StringTable.cache[74] ?? StringTable.Decode(74, 677, 66);

  public static string Get75() => StringTable.cache[75] ?? StringTable.Decode(75, 743, 30);

  public static string Get76() => StringTable.cache[76] ?? StringTable.Decode(76, 773, 23);

  /// <summary>
  /// 796 + 43 = 839, the offset where Get78 starts.
  /// </summary>
  public static string Get77() => StringTable.cache[77] ?? StringTable.Decode(77, 796, 43);

  public static string Get78() => StringTable.cache[78] ?? StringTable.Decode(78, 839, 22);

  public static string Get79() => StringTable.cache[79] ?? StringTable.Decode(79, 861, 8);

  public static string Get80() => StringTable.cache[80] ?? StringTable.Decode(80, 869, 4);

  public static string Get81() => StringTable.cache[81] ?? StringTable.Decode(81, 873, 4);

  public static string Get82() => StringTable.cache[82] ?? StringTable.Decode(82, 877, 26);

  /// <summary>
  /// Covers 55 bytes, 903 through 957. Like every entry, its cost is paid once, on the first call.
  /// </summary>
  public static string Get83() => StringTable.cache[83] ?? StringTable.Decode(83, 903, 55);

  public static string Get84() => StringTable.cache[84] ?? StringTable.Decode(84, 958, 30);

  /// <summary>
  /// Two bytes at 988 and 989, so Get86 starts at 990.
  /// </summary>
  public static string Get85() => StringTable.cache[85] ?? StringTable.Decode(85, 988, 2);

  /// <summary>
  /// Reads 52 bytes from 990. 990 + 52 = 1042, matching Get87.
  /// </summary>
  public static string Get86() => StringTable.cache[86] ?? StringTable.Decode(86, 990, 52);

  public static string Get87() => StringTable.cache[87] ?? StringTable.Decode(87, 1042, 39);

  public static string Get88() => StringTable.cache[88] ?? StringTable.Decode(88, 1081, 5);

  public static string Get89() => StringTable.cache[89] ?? StringTable.Decode(89, 1086, 27);

  public static string Get90() => StringTable.cache[90] ?? StringTable.Decode(90, 1113, 10);

  public static string Get91() => StringTable.cache[91] ?? StringTable.Decode(91, 1123, 10);

  public static string Get92() => StringTable.cache[92] ?? StringTable.Decode(92, 1133, 17);

  public static string Get93() => StringTable.cache[93] ?? StringTable.Decode(93, 1150, 8);

  public static string Get94() => StringTable.cache[94] ?? StringTable.Decode(94, 1158, 6);

  public static string Get95() => StringTable.cache[95] ?? StringTable.Decode(95, 1164, 15);

  public static string Get96() => StringTable.cache[96] ?? StringTable.Decode(96, 1179, 11);

  public static string Get97() => StringTable.cache[97] ?? StringTable.Decode(97, 1190, 7);

  public static string Get98() => StringTable.cache[98] ?? StringTable.Decode(98, 1197, 16);

  /// <summary>
  /// Offset 1213 with 4 bytes reaches 1217, where the single-byte Get100 sits.
  /// </summary>
  public static string Get99() => StringTable.cache[99] ?? StringTable.Decode(99, 1213, 4);

  /// <summary>
  /// One byte at 1217, leaving Get101 to start at 1218.
  /// </summary>
  public static string Get100() => StringTable.cache[100] ?? StringTable.Decode(100, 1217, 1);

  public static string Get101() => StringTable.cache[101] ?? StringTable.Decode(101, 1218, 13);

  public static string Get102() => StringTable.cache[102] ?? StringTable.Decode(102, 1231, 12);

  public static string Get103() => StringTable.cache[103] ?? StringTable.Decode(103, 1243, 12);

  public static string Get104() => StringTable.cache[104] ?? StringTable.Decode(104, 1255, 10);

  public static string Get105() => StringTable.cache[105] ?? StringTable.Decode(105, 1265, 10);

  public static string Get106() => StringTable.cache[106] ?? StringTable.Decode(106, 1275, 7);

  public static string Get107() => StringTable.cache[107] ?? StringTable.Decode(107, 1282, 6);

  public static string Get108() => StringTable.cache[108] ?? StringTable.Decode(108, 1288, 13);

  public static string Get109() => StringTable.cache[109] ?? StringTable.Decode(109, 1301, 7);

  public static string Get110() => StringTable.cache[110] ?? StringTable.Decode(110, 1308, 4);

  public static string Get111() => StringTable.cache[111] ?? StringTable.Decode(111, 1312, 4);

  /// <summary>
  /// 1316 + 23 = 1339, the start of Get113.
  /// </summary>
  public static string Get112() => StringTable.cache[112] ?? StringTable.Decode(112, 1316, 23);

  public static string Get113() => StringTable.cache[113] ?? StringTable.Decode(113, 1339, 29);

  public static string Get114() => StringTable.cache[114] ?? StringTable.Decode(114, 1368, 28);

  /// <summary>
  /// A 54-byte span from 1396. The next offset, 1450, is 1396 + 54.
  /// </summary>
  public static string Get115() => StringTable.cache[115] ?? StringTable.Decode(115, 1396, 54);

  /// <summary>
  /// Reads 59 bytes, 1450 through 1508, so Get117 begins at 1509.
  /// </summary>
  public static string Get116() => StringTable.cache[116] ?? StringTable.Decode(116, 1450, 59);

  /// <summary>
  /// 1509 + 37 = 1546, Get118's offset.
  /// </summary>
  public static string Get117() => StringTable.cache[117] ?? StringTable.Decode(117, 1509, 37);

  public static string Get118() => StringTable.cache[118] ?? StringTable.Decode(118, 1546, 32);

  public static string Get119() => StringTable.cache[119] ?? StringTable.Decode(119, 1578, 19);

  public static string Get120() => StringTable.cache[120] ?? StringTable.Decode(120, 1597, 8);

  public static string Get121() => StringTable.cache[121] ?? StringTable.Decode(121, 1605, 9);

  public static string Get122() => StringTable.cache[122] ?? StringTable.Decode(122, 1614, 5);

  public static string Get123() => StringTable.cache[123] ?? StringTable.Decode(123, 1619, 10);

  public static string Get124() => StringTable.cache[124] ?? StringTable.Decode(124, 1629, 10);

  public static string Get125() => StringTable.cache[125] ?? StringTable.Decode(125, 1639, 10);

  public static string Get126() => StringTable.cache[126] ?? StringTable.Decode(126, 1649, 4);

  public static string Get127() => StringTable.cache[127] ?? StringTable.Decode(127, 1653, 2);

  public static string Get128() => StringTable.cache[128] ?? StringTable.Decode(128, 1655, 3);

  public static string Get129() => StringTable.cache[129] ?? StringTable.Decode(129, 1658, 5);

  public static string Get130() => StringTable.cache[130] ?? StringTable.Decode(130, 1663, 10);

  public static string Get131() => StringTable.cache[131] ?? StringTable.Decode(131, 1673, 10);

  public static string Get132() => StringTable.cache[132] ?? StringTable.Decode(132, 1683, 5);

  public static string Get133() => StringTable.cache[133] ?? StringTable.Decode(133, 1688, 18);

  public static string Get134() => StringTable.cache[134] ?? StringTable.Decode(134, 1706, 17);

  public static string Get135() => StringTable.cache[135] ?? StringTable.Decode(135, 1723, 5);

  public static string Get136() => StringTable.cache[136] ?? StringTable.Decode(136, 1728, 10);

  public static string Get137() => StringTable.cache[137] ?? StringTable.Decode(137, 1738, 12);

  public static string Get138() => StringTable.cache[138] ?? StringTable.Decode(138, 1750, 13);

  public static string Get139() => StringTable.cache[139] ?? StringTable.Decode(139, 1763, 19);

  /// <summary>
  /// Get140 through Get143 each read 13 bytes, at 1782, 1795, 1808 and 1821. Equal lengths only
  /// mean equal byte counts; each getter still decodes its own span.
  /// </summary>
  public static string Get140() => StringTable.cache[140] ?? StringTable.Decode(140, 1782, 13);

  public static string Get141() => StringTable.cache[141] ?? StringTable.Decode(141, 1795, 13);

  public static string Get142() => StringTable.cache[142] ?? StringTable.Decode(142, 1808, 13);

  public static string Get143() => StringTable.cache[143] ?? StringTable.Decode(143, 1821, 13);

  /// <summary>
  /// Two bytes at 1834, right after the last 13-byte entry ended (1821 + 13).
  /// </summary>
  public static string Get144() => StringTable.cache[144] ?? StringTable.Decode(144, 1834, 2);

  public static string Get145() => StringTable.cache[145] ?? StringTable.Decode(145, 1836, 8);

  public static string Get146() => StringTable.cache[146] ?? StringTable.Decode(146, 1844, 27);

  public static string Get147() => StringTable.cache[147] ?? StringTable.Decode(147, 1871, 13);

  public static string Get148() => StringTable.cache[148] ?? StringTable.Decode(148, 1884, 26);

  public static string Get149() => StringTable.cache[149] ?? StringTable.Decode(149, 1910, 8);

  /// <summary>
  /// Reads 31 bytes from 1918, and 1918 + 31 = 1949 for Get151.
  /// </summary>
  public static string Get150() => StringTable.cache[150] ?? StringTable.Decode(150, 1918, 31);

  public static string Get151() => StringTable.cache[151] ?? StringTable.Decode(151, 1949, 13);

  public static string Get152() => StringTable.cache[152] ?? StringTable.Decode(152, 1962, 6);

  public static string Get153() => StringTable.cache[153] ?? StringTable.Decode(153, 1968, 13);

  public static string Get154() => StringTable.cache[154] ?? StringTable.Decode(154, 1981, 34);

  public static string Get155() => StringTable.cache[155] ?? StringTable.Decode(155, 2015, 13);

  public static string Get156() => StringTable.cache[156] ?? StringTable.Decode(156, 2028, 13);

  public static string Get157() => StringTable.cache[157] ?? StringTable.Decode(157, 2041, 7);

  /// <summary>
  /// Offset 2048 = 2041 + 7 from Get157. The 23-byte span then ends at 2071.
  /// </summary>
  public static string Get158() => StringTable.cache[158] ?? StringTable.Decode(158, 2048, 23);

  public static string Get159() => StringTable.cache[159] ?? StringTable.Decode(159, 2071, 11);

  public static string Get160() => StringTable.cache[160] ?? StringTable.Decode(160, 2082, 16);

  public static string Get161() => StringTable.cache[161] ?? StringTable.Decode(161, 2098, 11);

  public static string Get162() => StringTable.cache[162] ?? StringTable.Decode(162, 2109, 13);

  public static string Get163() => StringTable.cache[163] ?? StringTable.Decode(163, 2122, 13);

  /// <summary>
  /// 2135 + 39 = 2174, where the two-byte Get165 starts.
  /// </summary>
  public static string Get164() => StringTable.cache[164] ?? StringTable.Decode(164, 2135, 39);

  /// <summary>
  /// Two bytes at 2174 and 2175; Get166 follows at 2176.
  /// </summary>
  public static string Get165() => StringTable.cache[165] ?? StringTable.Decode(165, 2174, 2);

  public static string Get166() => StringTable.cache[166] ?? StringTable.Decode(166, 2176, 10);

  public static string Get167() => StringTable.cache[167] ?? StringTable.Decode(167, 2186, 6);

  public static string Get168() => StringTable.cache[168] ?? StringTable.Decode(168, 2192, 5);

  public static string Get169() => StringTable.cache[169] ?? StringTable.Decode(169, 2197, 4);

  public static string Get170() => StringTable.cache[170] ?? StringTable.Decode(170, 2201, 7);

  public static string Get171() => StringTable.cache[171] ?? StringTable.Decode(171, 2208, 12);

  public static string Get172() => StringTable.cache[172] ?? StringTable.Decode(172, 2220, 15);

  public static string Get173() => StringTable.cache[173] ?? StringTable.Decode(173, 2235, 4);

  public static string Get174() => StringTable.cache[174] ?? StringTable.Decode(174, 2239, 32);

  /// <summary>
  /// A 63-byte span from 2271; 2271 + 63 = 2334 for Get176.
  /// </summary>
  public static string Get175() => StringTable.cache[175] ?? StringTable.Decode(175, 2271, 63);

  public static string Get176() => StringTable.cache[176] ?? StringTable.Decode(176, 2334, 11);

  /// <summary>
  /// Reads 136 bytes, 2345 through 2480. A long entry like this allocates its string once and then
  /// is served from cache.
  /// </summary>
  public static string Get177() => StringTable.cache[177] ?? StringTable.Decode(177, 2345, 136);

  /// <summary>
  /// One of the longest spans, 238 bytes from 2481 through 2718. Since length is in bytes, the
  /// decoded string can be shorter if it holds multi-byte characters. Get179 starts at 2719.
  /// </summary>
  public static string Get178() => StringTable.cache[178] ?? StringTable.Decode(178, 2481, 238);

  public static string Get179() => StringTable.cache[179] ?? StringTable.Decode(179, 2719, 6);

  public static string Get180() => StringTable.cache[180] ?? StringTable.Decode(180, 2725, 16);

  /// <summary>
  /// 2741 + 62 = 2803, the offset of Get182.
  /// </summary>
  public static string Get181() => StringTable.cache[181] ?? StringTable.Decode(181, 2741, 62);

  public static string Get182() => StringTable.cache[182] ?? StringTable.Decode(182, 2803, 6);

  public static string Get183() => StringTable.cache[183] ?? StringTable.Decode(183, 2809, 11);

  public static string Get184() => StringTable.cache[184] ?? StringTable.Decode(184, 2820, 54);

  public static string Get185() => StringTable.cache[185] ?? StringTable.Decode(185, 2874, 6);

  /// <summary>
  /// Reads 63 bytes from 2880, so the next entry sits at 2943.
  /// </summary>
  public static string Get186() => StringTable.cache[186] ?? StringTable.Decode(186, 2880, 63);

  public static string Get187() => StringTable.cache[187] ?? StringTable.Decode(187, 2943, 6);

  public static string Get188() => StringTable.cache[188] ?? StringTable.Decode(188, 2949, 7);

  public static string Get189() => StringTable.cache[189] ?? StringTable.Decode(189, 2956, 38);

  public static string Get190() => StringTable.cache[190] ?? StringTable.Decode(190, 2994, 16);

  public static string Get191() => StringTable.cache[191] ?? StringTable.Decode(191, 3010, 8);

  public static string Get192() => StringTable.cache[192] ?? StringTable.Decode(192, 3018, 3);

  public static string Get193() => StringTable.cache[193] ?? StringTable.Decode(193, 3021, 20);

  public static string Get194() => StringTable.cache[194] ?? StringTable.Decode(194, 3041, 16);

  public static string Get195() => StringTable.cache[195] ?? StringTable.Decode(195, 3057, 10);

  public static string Get196() => StringTable.cache[196] ?? StringTable.Decode(196, 3067, 24);

  public static string Get197() => StringTable.cache[197] ?? StringTable.Decode(197, 3091, 16);

  public static string Get198() => StringTable.cache[198] ?? StringTable.Decode(198, 3107, 42);

  public static string Get199() => StringTable.cache[199] ?? StringTable.Decode(199, 3149, 8);

  /// <summary>
  /// Offset 3157 with 13 bytes ends at 3170, Get201's start.
  /// </summary>
  public static string Get200() => StringTable.cache[200] ?? StringTable.Decode(200, 3157, 13);

  public static string Get201() => StringTable.cache[201] ?? StringTable.Decode(201, 3170, 12);

  /// <summary>
  /// A 169-byte span from 3182 through 3350; 3182 + 169 = 3351 for Get203.
  /// </summary>
  public static string Get202() => StringTable.cache[202] ?? StringTable.Decode(202, 3182, 169);

  public static string Get203() => StringTable.cache[203] ?? StringTable.Decode(203, 3351, 26);

  public static string Get204() => StringTable.cache[204] ?? StringTable.Decode(204, 3377, 4);

  public static string Get205() => StringTable.cache[205] ?? StringTable.Decode(205, 3381, 10);

  public static string Get206() => StringTable.cache[206] ?? StringTable.Decode(206, 3391, 42);

  public static string Get207() => StringTable.cache[207] ?? StringTable.Decode(207, 3433, 43);

  public static string Get208() => StringTable.cache[208] ?? StringTable.Decode(208, 3476, 21);

  /// <summary>
  /// Reads 70 bytes from 3497, reaching 3567, where a one-byte entry follows.
  /// </summary>
  public static string Get209() => StringTable.cache[209] ?? StringTable.Decode(209, 3497, 70);

  /// <summary>
  /// One byte at 3567, so Get211 starts at 3568.
  /// </summary>
  public static string Get210() => StringTable.cache[210] ?? StringTable.Decode(210, 3567, 1);

  public static string Get211() => StringTable.cache[211] ?? StringTable.Decode(211, 3568, 8);

  public static string Get212() => StringTable.cache[212] ?? StringTable.Decode(212, 3576, 3);

  public static string Get213() => StringTable.cache[213] ?? StringTable.Decode(213, 3579, 6);

  public static string Get214() => StringTable.cache[214] ?? StringTable.Decode(214, 3585, 6);

  public static string Get215() => StringTable.cache[215] ?? StringTable.Decode(215, 3591, 21);

  public static string Get216() => StringTable.cache[216] ?? StringTable.Decode(216, 3612, 10);

  public static string Get217() => StringTable.cache[217] ?? StringTable.Decode(217, 3622, 8);

  public static string Get218() => StringTable.cache[218] ?? StringTable.Decode(218, 3630, 11);

  public static string Get219() => StringTable.cache[219] ?? StringTable.Decode(219, 3641, 18);

  public static string Get220() => StringTable.cache[220] ?? StringTable.Decode(220, 3659, 17);

  public static string Get221() => StringTable.cache[221] ?? StringTable.Decode(221, 3676, 2);

  public static string Get222() => StringTable.cache[222] ?? StringTable.Decode(222, 3678, 4);

  /// <summary>
  /// 3682 + 70 = 3752, the offset of Get224.
  /// </summary>
  public static string Get223() => StringTable.cache[223] ?? StringTable.Decode(223, 3682, 70);

  public static string Get224() => StringTable.cache[224] ?? StringTable.Decode(224, 3752, 13);

  public static string Get225() => StringTable.cache[225] ?? StringTable.Decode(225, 3765, 49);

  public static string Get226() => StringTable.cache[226] ?? StringTable.Decode(226, 3814, 11);

  /// <summary>
  /// A single byte at 3825; Get228 then begins at 3826.
  /// </summary>
  public static string Get227() => StringTable.cache[227] ?? StringTable.Decode(227, 3825, 1);

  /// <summary>
  /// Reads 68 bytes, 3826 through 3893, and 3894 is Get229's offset.
  /// </summary>
  public static string Get228() => StringTable.cache[228] ?? StringTable.Decode(228, 3826, 68);

  public static string Get229() => StringTable.cache[229] ?? StringTable.Decode(229, 3894, 15);

  public static string Get230() => StringTable.cache[230] ?? StringTable.Decode(230, 3909, 12);

  public static string Get231() => StringTable.cache[231] ?? StringTable.Decode(231, 3921, 11);

  public static string Get232() => StringTable.cache[232] ?? StringTable.Decode(232, 3932, 10);

  public static string Get233() => StringTable.cache[233] ?? StringTable.Decode(233, 3942, 5);

  public static string Get234() => StringTable.cache[234] ?? StringTable.Decode(234, 3947, 8);

  public static string Get235() => StringTable.cache[235] ?? StringTable.Decode(235, 3955, 6);

  public static string Get236() => StringTable.cache[236] ?? StringTable.Decode(236, 3961, 23);

  public static string Get237() => StringTable.cache[237] ?? StringTable.Decode(237, 3984, 16);

  public static string Get238() => StringTable.cache[238] ?? StringTable.Decode(238, 4000, 5);

  public static string Get239() => StringTable.cache[239] ?? StringTable.Decode(239, 4005, 16);

  public static string Get240() => StringTable.cache[240] ?? StringTable.Decode(240, 4021, 7);

  /// <summary>
  /// The longest span here, 239 bytes from 4028 through 4266. 4028 + 239 = 4267 gives Get242's
  /// offset.
  /// </summary>
  public static string Get241() => StringTable.cache[241] ?? StringTable.Decode(241, 4028, 239);

  public static string Get242() => StringTable.cache[242] ?? StringTable.Decode(242, 4267, 36);

  public static string Get243() => StringTable.cache[243] ?? StringTable.Decode(243, 4303, 21);

  public static string Get244() => StringTable.cache[244] ?? StringTable.Decode(244, 4324, 7);

  /// <summary>
  /// 4331 + 60 = 4391, where Get246 starts.
  /// </summary>
  public static string Get245() => StringTable.cache[245] ?? StringTable.Decode(245, 4331, 60);

  public static string Get246() => StringTable.cache[246] ?? StringTable.Decode(246, 4391, 9);

  public static string Get247() => StringTable.cache[247] ?? StringTable.Decode(247, 4400, 21);

  public static string Get248() => StringTable.cache[248] ?? StringTable.Decode(248, 4421, 9);

  /// <summary>
  /// One byte at 4430, with Get250 at 4431.
  /// </summary>
  public static string Get249() => StringTable.cache[249] ?? StringTable.Decode(249, 4430, 1);

  /// <summary>
  /// Reads five bytes from 4431, ending at 4436 for Get251.
  /// </summary>
  public static string Get250() => StringTable.cache[250] ?? StringTable.Decode(250, 4431, 5);

  public static string Get251() => StringTable.cache[251] ?? StringTable.Decode(251, 4436, 7);

  /// <summary>
  /// Get252 through Get255 each take six bytes, at 4443, 4449, 4455 and 4461, so Get256 starts at
  /// 4467 = 4461 + 6.
  /// </summary>
  public static string Get252() => StringTable.cache[252] ?? StringTable.Decode(252, 4443, 6);

  public static string Get253() => StringTable.cache[253] ?? StringTable.Decode(253, 4449, 6);

  public static string Get254() => StringTable.cache[254] ?? StringTable.Decode(254, 4455, 6);

  public static string Get255() => StringTable.cache[255] ?? StringTable.Decode(255, 4461, 6);

  public static string Get256() => StringTable.cache[256] ?? StringTable.Decode(256, 4467, 7);

  public static string Get257() => StringTable.cache[257] ?? StringTable.Decode(257, 4474, 4);

  /// <summary>
  /// A 76-byte span from 4478; 4478 + 76 = 4554.
  /// </summary>
  public static string Get258() => StringTable.cache[258] ?? StringTable.Decode(258, 4478, 76);

  public static string Get259() => StringTable.cache[259] ?? StringTable.Decode(259, 4554, 14);

  public static string Get260() => StringTable.cache[260] ?? StringTable.Decode(260, 4568, 7);

  public static string Get261() => StringTable.cache[261] ?? StringTable.Decode(261, 4575, 17);

  public static string Get262() => StringTable.cache[262] ?? StringTable.Decode(262, 4592, 5);

  public static string Get263() => StringTable.cache[263] ?? StringTable.Decode(263, 4597, 12);

  public static string Get264() => StringTable.cache[264] ?? StringTable.Decode(264, 4609, 6);

  public static string Get265() => StringTable.cache[265] ?? StringTable.Decode(265, 4615, 9);

  public static string Get266() => StringTable.cache[266] ?? StringTable.Decode(266, 4624, 12);

  public static string Get267() => StringTable.cache[267] ?? StringTable.Decode(267, 4636, 23);

  public static string Get268() => StringTable.cache[268] ?? StringTable.Decode(268, 4659, 11);

  public static string Get269() => StringTable.cache[269] ?? StringTable.Decode(269, 4670, 8);

  /// <summary>
  /// Reads 33 bytes from 4678, giving 4711 for Get271.
  /// </summary>
  public static string Get270() => StringTable.cache[270] ?? StringTable.Decode(270, 4678, 33);

  public static string Get271() => StringTable.cache[271] ?? StringTable.Decode(271, 4711, 9);

  /// <summary>
  /// Get272, Get273 and Get274 read one byte each at 4720, 4721 and 4722. Each still gets its own
  /// slot and is decoded and cached separately.
  /// </summary>
  public static string Get272() => StringTable.cache[272] ?? StringTable.Decode(272, 4720, 1);

  public static string Get273() => StringTable.cache[273] ?? StringTable.Decode(273, 4721, 1);

  public static string Get274() => StringTable.cache[274] ?? StringTable.Decode(274, 4722, 1);

  /// <summary>
  /// Starts at 4723, one past the third single-byte entry.
  /// </summary>
  public static string Get275() => StringTable.cache[275] ?? StringTable.Decode(275, 4723, 6);

  public static string Get276() => StringTable.cache[276] ?? StringTable.Decode(276, 4729, 13);

  public static string Get277() => StringTable.cache[277] ?? StringTable.Decode(277, 4742, 27);

  public static string Get278() => StringTable.cache[278] ?? StringTable.Decode(278, 4769, 27);

  public static string Get279() => StringTable.cache[279] ?? StringTable.Decode(279, 4796, 16);

  public static string Get280() => StringTable.cache[280] ?? StringTable.Decode(280, 4812, 11);

  /// <summary>
  /// 4823 + 46 = 4869, the offset of Get282.
  /// </summary>
  public static string Get281() => StringTable.cache[281] ?? StringTable.Decode(281, 4823, 46);

  public static string Get282() => StringTable.cache[282] ?? StringTable.Decode(282, 4869, 18);

  public static string Get283() => StringTable.cache[283] ?? StringTable.Decode(283, 4887, 10);

  public static string Get284() => StringTable.cache[284] ?? StringTable.Decode(284, 4897, 17);

  /// <summary>
  /// Reads 58 bytes, 4914 through 4971, so Get286 starts at 4972.
  /// </summary>
  public static string Get285() => StringTable.cache[285] ?? StringTable.Decode(285, 4914, 58);

  public static string Get286() => StringTable.cache[286] ?? StringTable.Decode(286, 4972, 33);

  public static string Get287() => StringTable.cache[287] ?? StringTable.Decode(287, 5005, 15);

  public static string Get288() => StringTable.cache[288] ?? StringTable.Decode(288, 5020, 4);

  public static string Get289() => StringTable.cache[289] ?? StringTable.Decode(289, 5024, 22);

  public static string Get290() => StringTable.cache[290] ?? StringTable.Decode(290, 5046, 8);

  public static string Get291() => StringTable.cache[291] ?? StringTable.Decode(291, 5054, 21);

  public static string Get292() => StringTable.cache[292] ?? StringTable.Decode(292, 5075, 4);

  public static string Get293() => StringTable.cache[293] ?? StringTable.Decode(293, 5079, 7);

  public static string Get294() => StringTable.cache[294] ?? StringTable.Decode(294, 5086, 9);

  public static string Get295() => StringTable.cache[295] ?? StringTable.Decode(295, 5095, 3);

  public static string Get296() => StringTable.cache[296] ?? StringTable.Decode(296, 5098, 12);

  public static string Get297() => StringTable.cache[297] ?? StringTable.Decode(297, 5110, 6);

  public static string Get298() => StringTable.cache[298] ?? StringTable.Decode(298, 5116, 9);

  public static string Get299() => StringTable.cache[299] ?? StringTable.Decode(299, 5125, 16);

  /// <summary>
  /// Offset 5141 with 21 bytes ends at 5162 for Get301.
  /// </summary>
  public static string Get300() => StringTable.cache[300] ?? StringTable.Decode(300, 5141, 21);

  public static string Get301() => StringTable.cache[301] ?? StringTable.Decode(301, 5162, 27);

  public static string Get302() => StringTable.cache[302] ?? StringTable.Decode(302, 5189, 17);

  /// <summary>
  /// Get303 and Get304 take three bytes each, at 5206 and 5209, leaving Get305 at 5212.
  /// </summary>
  public static string Get303() => StringTable.cache[303] ?? StringTable.Decode(303, 5206, 3);

  public static string Get304() => StringTable.cache[304] ?? StringTable.Decode(304, 5209, 3);

  public static string Get305() => StringTable.cache[305] ?? StringTable.Decode(305, 5212, 4);

  public static string Get306() => StringTable.cache[306] ?? StringTable.Decode(306, 5216, 3);

  public static string Get307() => StringTable.cache[307] ?? StringTable.Decode(307, 5219, 29);

  public static string Get308() => StringTable.cache[308] ?? StringTable.Decode(308, 5248, 12);

  public static string Get309() => StringTable.cache[309] ?? StringTable.Decode(309, 5260, 15);

  public static string Get310() => StringTable.cache[310] ?? StringTable.Decode(310, 5275, 6);

  /// <summary>
  /// 5281 + 41 = 5322, where the 53-byte Get312 starts.
  /// </summary>
  public static string Get311() => StringTable.cache[311] ?? StringTable.Decode(311, 5281, 41);

  /// <summary>
  /// Reads 53 bytes from 5322 through 5374; 5375 is Get313's offset.
  /// </summary>
  public static string Get312() => StringTable.cache[312] ?? StringTable.Decode(312, 5322, 53);

  public static string Get313() => StringTable.cache[313] ?? StringTable.Decode(313, 5375, 11);

  public static string Get314() => StringTable.cache[314] ?? StringTable.Decode(314, 5386, 7);

  public static string Get315() => StringTable.cache[315] ?? StringTable.Decode(315, 5393, 3);

  public static string Get316() => StringTable.cache[316] ?? StringTable.Decode(316, 5396, 8);

  public static string Get317() => StringTable.cache[317] ?? StringTable.Decode(317, 5404, 13);

  public static string Get318() => StringTable.cache[318] ?? StringTable.Decode(318, 5417, 10);

  public static string Get319() => StringTable.cache[319] ?? StringTable.Decode(319, 5427, 15);

  public static string Get320() => StringTable.cache[320] ?? StringTable.Decode(320, 5442, 16);

  public static string Get321() => StringTable.cache[321] ?? StringTable.Decode(321, 5458, 12);

  public static string Get322() => StringTable.cache[322] ?? StringTable.Decode(322, 5470, 7);

  public static string Get323() => StringTable.cache[323] ?? StringTable.Decode(323, 5477, 14);

  public static string Get324() => StringTable.cache[324] ?? StringTable.Decode(324, 5491, 15);

  public static string Get325() => StringTable.cache[325] ?? StringTable.Decode(325, 5506, 12);

  public static string Get326() => StringTable.cache[326] ?? StringTable.Decode(326, 5518, 19);

  public static string Get327() => StringTable.cache[327] ?? StringTable.Decode(327, 5537, 2);

  public static string Get328() => StringTable.cache[328] ?? StringTable.Decode(328, 5539, 18);

  public static string Get329() => StringTable.cache[329] ?? StringTable.Decode(329, 5557, 10);

  public static string Get330() => StringTable.cache[330] ?? StringTable.Decode(330, 5567, 28);

  public static string Get331() => StringTable.cache[331] ?? StringTable.Decode(331, 5595, 18);

  /// <summary>
  /// Get332 and Get333 are six bytes each, at 5613 and 5619, so Get334 starts at 5625.
  /// </summary>
  public static string Get332() => StringTable.cache[332] ?? StringTable.Decode(332, 5613, 6);

  public static string Get333() => StringTable.cache[333] ?? StringTable.Decode(333, 5619, 6);

  public static string Get334() => StringTable.cache[334] ?? StringTable.Decode(334, 5625, 4);

  public static string Get335() => StringTable.cache[335] ?? StringTable.Decode(335, 5629, 6);

  public static string Get336() => StringTable.cache[336] ?? StringTable.Decode(336, 5635, 4);

  /// <summary>
  /// 5639 + 42 = 5681, the offset of Get338.
  /// </summary>
  public static string Get337() => StringTable.cache[337] ?? StringTable.Decode(337, 5639, 42);

  public static string Get338() => StringTable.cache[338] ?? StringTable.Decode(338, 5681, 12);

  public static string Get339() => StringTable.cache[339] ?? StringTable.Decode(339, 5693, 16);

  public static string Get340() => StringTable.cache[340] ?? StringTable.Decode(340, 5709, 5);

  /// <summary>
  /// A 101-byte span from 5714 through 5814; 5714 + 101 = 5815.
  /// </summary>
  public static string Get341() => StringTable.cache[341] ?? StringTable.Decode(341, 5714, 101);

  public static string Get342() => StringTable.cache[342] ?? StringTable.Decode(342, 5815, 11);

  public static string Get343() => StringTable.cache[343] ?? StringTable.Decode(343, 5826, 12);

  /// <summary>
  /// Reads 104 bytes, 5838 through 5941, so Get345 begins at 5942.
  /// </summary>
  public static string Get344() => StringTable.cache[344] ?? StringTable.Decode(344, 5838, 104);

  public static string Get345() => StringTable.cache[345] ?? StringTable.Decode(345, 5942, 36);

  public static string Get346() => StringTable.cache[346] ?? StringTable.Decode(346, 5978, 7);

  public static string Get347() => StringTable.cache[347] ?? StringTable.Decode(347, 5985, 23);

  /// <summary>
  /// 6008 + 93 = 6101, where Get349 starts.
  /// </summary>
  public static string Get348() => StringTable.cache[348] ?? StringTable.Decode(348, 6008, 93);

  public static string Get349() => StringTable.cache[349] ?? StringTable.Decode(349, 6101, 13);

  /// <summary>
  /// A 62-byte span from 6114; 6114 + 62 = 6176 for Get351.
  /// </summary>
  public static string Get350() => StringTable.cache[350] ?? StringTable.Decode(350, 6114, 62);

  public static string Get351() => StringTable.cache[351] ?? StringTable.Decode(351, 6176, 12);

  public static string Get352() => StringTable.cache[352] ?? StringTable.Decode(352, 6188, 3);

  public static string Get353() => StringTable.cache[353] ?? StringTable.Decode(353, 6191, 7);

  public static string Get354() => StringTable.cache[354] ?? StringTable.Decode(354, 6198, 4);

  /// <summary>
  /// One byte at 6202, with Get356 following at 6203.
  /// </summary>
  public static string Get355() => StringTable.cache[355] ?? StringTable.Decode(355, 6202, 1);

  public static string Get356() => StringTable.cache[356] ?? StringTable.Decode(356, 6203, 5);

  public static string Get357() => StringTable.cache[357] ?? StringTable.Decode(357, 6208, 7);

  public static string Get358() => StringTable.cache[358] ?? StringTable.Decode(358, 6215, 4);

  public static string Get359() => StringTable.cache[359] ?? StringTable.Decode(359, 6219, 7);

  public static string Get360() => StringTable.cache[360] ?? StringTable.Decode(360, 6226, 23);

  public static string Get361() => StringTable.cache[361] ?? StringTable.Decode(361, 6249, 5);

  public static string Get362() => StringTable.cache[362] ?? StringTable.Decode(362, 6254, 3);

  public static string Get363() => StringTable.cache[363] ?? StringTable.Decode(363, 6257, 18);

  public static string Get364() => StringTable.cache[364] ?? StringTable.Decode(364, 6275, 19);

  public static string Get365() => StringTable.cache[365] ?? StringTable.Decode(365, 6294, 17);

  public static string Get366() => StringTable.cache[366] ?? StringTable.Decode(366, 6311, 15);

  /// <summary>
  /// Reads 35 bytes from 6326, reaching 6361 for Get368.
  /// </summary>
  public static string Get367() => StringTable.cache[367] ?? StringTable.Decode(367, 6326, 35);

  public static string Get368() => StringTable.cache[368] ?? StringTable.Decode(368, 6361, 6);

  public static string Get369() => StringTable.cache[369] ?? StringTable.Decode(369, 6367, 12);

  public static string Get370() => StringTable.cache[370] ?? StringTable.Decode(370, 6379, 20);

  public static string Get371() => StringTable.cache[371] ?? StringTable.Decode(371, 6399, 5);

  /// <summary>
  /// 6404 + 47 = 6451, the offset of Get373.
  /// </summary>
  public static string Get372() => StringTable.cache[372] ?? StringTable.Decode(372, 6404, 47);

  public static string Get373() => StringTable.cache[373] ?? StringTable.Decode(373, 6451, 16);

  public static string Get374() => StringTable.cache[374] ?? StringTable.Decode(374, 6467, 15);

  /// <summary>
  /// The last entry reads bytes 6482 through 6497. For it to work, data must hold at least 6498
  /// bytes and cache at least 376 slots. Another entry placed after it would begin at 6498 = 6482 +
  /// 16 and need slot 376.
  /// </summary>
  public static string Get375() => StringTable.cache[375] ?? StringTable.Decode(375, 6482, 16);
}
