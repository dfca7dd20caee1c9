/*
 * Keeps a fixed table of text values as one block of UTF-8 bytes and turns each value into a
 * string only when it is first asked for. Each numbered getter reads its own slot in StringCache.
 * On a null slot it calls DecodeAndCache with a literal index, byte offset and byte length;
 * DecodeAndCache decodes that slice of RawBytes, stores the result in the slot and returns it. The
 * slices sit end to end: each getter's offset is the previous getter's offset plus the previous
 * length, running from byte 0 to byte 12882. Both arrays are static and shared by every getter,
 * and both must be assigned before the first getter runs.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Resources
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class LazyStrings
    {
        /// <summary>
        /// Holds the bytes of every value back to back. The getters read bytes 0 through 12882, so
        /// the array needs at least 12883 entries. A getter whose slice runs past the end throws
        /// from the decode call instead of returning text. Nothing in this class assigns the field.
        /// If it is still null when a slot is first missed, Encoding.GetString throws
        /// ArgumentNullException.
        /// </summary>
        internal static byte[] RawBytes;
        /// <summary>
        /// Has one slot per getter, numbered 0 to 435, so it needs at least 436 entries. A null
        /// slot means the value has not been decoded yet, and every getter's ?? depends on that. A
        /// freshly created string[] starts all null, which gives the intended first-call behaviour.
        /// Once a slot is filled, nothing here clears it, so later calls never decode that slice
        /// again.
        /// </summary>
        internal static string[] StringCache;
        /// <summary>
        /// This is the miss path shared by all 436 getters. index chooses the slot to fill, while
        /// offset and length choose the bytes to decode. The three arguments are not checked
        /// against each other, so each caller must pass its own slot number as index. Otherwise the
        /// slot the caller checks next time would stay null, and another getter's slot would
        /// receive the wrong text.
        /// </summary>
        private static string DecodeAndCache(int index, int offset, int length)
        {
            // length counts bytes, not characters. For example, 12 bytes made of two-byte
            // sequences decode to 6 characters. Invalid or incomplete sequences become U+FFFD
            // under Encoding.UTF8's default replacement fallback. If offset plus length exceeds
            // RawBytes.Length, the call throws ArgumentOutOfRangeException before the slot is
            // written, so the slot stays null and the next call tries again.
            string value = Encoding.UTF8.GetString(RawBytes, offset, length);
            // Writing the slot before returning is what lets later calls skip decoding. Two
            // threads that both find the slot null can each decode and each write. Both strings
            // hold the same text, and the slot keeps whichever write lands last, so those first
            // callers may hold different but equal instances.
            StringCache[index] = value;
            // The caller gets the same reference that was just stored. Strings are immutable, so
            // sharing this instance with every later cache hit cannot change the text anyone sees.
            return value;
        }

        /// <summary>
        /// Every getter below has this same two-step shape: return the slot's value if it is
        /// non-null, otherwise decode and store it. The three literals in each call are the whole
        /// mapping from method to text. Getter N must pass N both as the array index and as
        /// DecodeAndCache's index.
        /// </summary>
        public static string GetString0()
        {
            // Offset 0 and length 30 cover bytes 0 to 29. The next getter begins at 30 = 0 + 30,
            // and every later offset is built the same way from the one before it.
            return StringCache[0] ?? DecodeAndCache(0, 0, 30);
        }

        public static string GetString1()
        {
            // Covers bytes 30 to 59. Neighbouring getters with equal lengths only share a byte
            // count: the slices are separate and can hold different text.
            return StringCache[1] ?? DecodeAndCache(1, 30, 30);
        }

        public static string GetString2()
        {
            // Covers bytes 60 to 101. 60 + 42 = 102 is exactly where GetString3 starts, so there
            // is neither a gap nor an overlap between the two.
            return StringCache[2] ?? DecodeAndCache(2, 60, 42);
        }

        public static string GetString3()
        {
            // Covers bytes 102 to 130, 29 in all. The returned string has fewer than 29 characters
            // whenever the slice contains multi-byte UTF-8 sequences.
            return StringCache[3] ?? DecodeAndCache(3, 102, 29);
        }

        public static string GetString4()
        {
            // Covers bytes 131 to 171. Until this getter is first called, slot 4 stays null and
            // none of these bytes are decoded.
            return StringCache[4] ?? DecodeAndCache(4, 131, 41);
        }

        public static string GetString5()
        {
            // Covers 127 bytes, 172 to 298. Once slot 5 is filled, this getter keeps returning the
            // stored string even if RawBytes is later reassigned, because the cache is read before
            // the bytes.
            return StringCache[5] ?? DecodeAndCache(5, 172, 127);
        }

        public static string GetString6()
        {
            // A 224-byte slice, 299 to 522, one of the larger ones in the table. Its decoding cost
            // is paid only by the first call that finds slot 6 null.
            return StringCache[6] ?? DecodeAndCache(6, 299, 224);
        }

        public static string GetString7()
        {
            // Covers bytes 523 to 571. 523 + 49 = 572 gives GetString8's offset.
            return StringCache[7] ?? DecodeAndCache(7, 523, 49);
        }

        public static string GetString8()
        {
            return StringCache[8] ?? DecodeAndCache(8, 572, 32);
        }

        public static string GetString9()
        {
            // Covers bytes 604 to 634. If StringCache has fewer than 10 entries, reading slot 9
            // throws IndexOutOfRangeException before any decoding is tried.
            return StringCache[9] ?? DecodeAndCache(9, 604, 31);
        }

        public static string GetString10()
        {
            // Covers 150 bytes, 635 to 784, so RawBytes must hold at least 785 bytes for this call
            // to decode.
            return StringCache[10] ?? DecodeAndCache(10, 635, 150);
        }

        public static string GetString11()
        {
            return StringCache[11] ?? DecodeAndCache(11, 785, 31);
        }

        public static string GetString12()
        {
            return StringCache[12] ?? DecodeAndCache(12, 816, 45);
        }

        public static string GetString13()
        {
            return StringCache[13] ?? DecodeAndCache(13, 861, 28);
        }

        public static string GetString14()
        {
            // Covers nine bytes, 889 to 897. The result has nine characters when every byte is
            // below 0x80, and fewer when any multi-byte sequence occurs.
            return StringCache[14] ?? DecodeAndCache(14, 889, 9);
        }

        public static string GetString15()
        {
            return StringCache[15] ?? DecodeAndCache(15, 898, 83);
        }

        public static string GetString16()
        {
            // Covers 59 bytes, 981 to 1039. A throw from this call leaves slot 16 null, so a
            // caller that catches the exception and calls again repeats the decode attempt.
            return StringCache[16] ?? DecodeAndCache(16, 981, 59);
        }

        public static string GetString17()
        {
            // Another nine-byte slice, 1040 to 1048. It is separate from GetString14's bytes even
            // though the lengths match.
            return StringCache[17] ?? DecodeAndCache(17, 1040, 9);
        }

        public static string GetString18()
        {
            return StringCache[18] ?? DecodeAndCache(18, 1049, 19);
        }

        public static string GetString19()
        {
            return StringCache[19] ?? DecodeAndCache(19, 1068, 15);
        }

        public static string GetString20()
        {
            return StringCache[20] ?? DecodeAndCache(20, 1083, 18);
        }

        public static string GetString21()
        {
            // Covers 51 bytes, 1101 to 1151. If two slices happen to hold identical bytes, they
            // still decode into separate strings cached in separate slots.
            return StringCache[21] ?? DecodeAndCache(21, 1101, 51);
        }

        public static string GetString22()
        {
            return StringCache[22] ?? DecodeAndCache(22, 1152, 42);
        }

        public static string GetString23()
        {
            return StringCache[23] ?? DecodeAndCache(23, 1194, 38);
        }

        public static string GetString24()
        {
            return StringCache[24] ?? DecodeAndCache(24, 1232, 45);
        }

        public static string GetString25()
        {
            return StringCache[25] ?? DecodeAndCache(25, 1277, 35);
        }

        public static string GetString26()
        {
            return StringCache[26] ?? DecodeAndCache(26, 1312, 14);
        }

        public static string GetString27()
        {
            // A single byte at 1326. A byte below 0x80 gives a one-character string. A lone byte
            // at or above 0x80 is not a complete UTF-8 sequence and decodes to U+FFFD.
            return StringCache[27] ?? DecodeAndCache(27, 1326, 1);
        }

        public static string GetString28()
        {
            // Starts at 1327 = 1326 + 1, right after the one-byte slice, and covers bytes 1327 to
            // 1355.
            return StringCache[28] ?? DecodeAndCache(28, 1327, 29);
        }

        public static string GetString29()
        {
            return StringCache[29] ?? DecodeAndCache(29, 1356, 10);
        }

        public static string GetString30()
        {
            return StringCache[30] ?? DecodeAndCache(30, 1366, 15);
        }

        public static string GetString31()
        {
            return StringCache[31] ?? DecodeAndCache(31, 1381, 26);
        }

        public static string GetString32()
        {
            return StringCache[32] ?? DecodeAndCache(32, 1407, 27);
        }

        public static string GetString33()
        {
            return StringCache[33] ?? DecodeAndCache(33, 1434, 9);
        }

        public static string GetString34()
        {
            return StringCache[34] ?? DecodeAndCache(34, 1443, 12);
        }

        public static string GetString35()
        {
            return StringCache[35] ?? DecodeAndCache(35, 1455, 32);
        }

        public static string GetString36()
        {
            return StringCache[36] ?? DecodeAndCache(36, 1487, 41);
        }

        public static string GetString37()
        {
            return StringCache[37] ?? DecodeAndCache(37, 1528, 12);
        }

        public static string GetString38()
        {
            return StringCache[38] ?? DecodeAndCache(38, 1540, 15);
        }

        public static string GetString39()
        {
            // Covers two bytes, 1555 and 1556. They can decode to two one-byte characters, one
            // two-byte character, or replacement characters if the pair is not valid UTF-8.
            return StringCache[39] ?? DecodeAndCache(39, 1555, 2);
        }

        public static string GetString40()
        {
            return StringCache[40] ?? DecodeAndCache(40, 1557, 24);
        }

        public static string GetString41()
        {
            return StringCache[41] ?? DecodeAndCache(41, 1581, 12);
        }

        public static string GetString42()
        {
            // Length 0 at offset 1593. UTF8.GetString returns an empty string for a zero count,
            // and because that string is non-null it is cached like any other value. The offset is
            // still range-checked, so RawBytes needs at least 1593 bytes even for this empty
            // result.
            return StringCache[42] ?? DecodeAndCache(42, 1593, 0);
        }

        public static string GetString43()
        {
            // Also starts at 1593, because the empty slice before it used no bytes. This one
            // covers 1593 to 1607.
            return StringCache[43] ?? DecodeAndCache(43, 1593, 15);
        }

        public static string GetString44()
        {
            return StringCache[44] ?? DecodeAndCache(44, 1608, 2);
        }

        public static string GetString45()
        {
            return StringCache[45] ?? DecodeAndCache(45, 1610, 4);
        }

        public static string GetString46()
        {
            return StringCache[46] ?? DecodeAndCache(46, 1614, 24);
        }

        public static string GetString47()
        {
            // Covers 50 bytes, 1638 to 1687. 1638 + 50 = 1688 is GetString48's offset.
            return StringCache[47] ?? DecodeAndCache(47, 1638, 50);
        }

        public static string GetString48()
        {
            return StringCache[48] ?? DecodeAndCache(48, 1688, 18);
        }

        public static string GetString49()
        {
            return StringCache[49] ?? DecodeAndCache(49, 1706, 13);
        }

        public static string GetString50()
        {
            return StringCache[50] ?? DecodeAndCache(50, 1719, 39);
        }

        public static string GetString51()
        {
            // Covers 63 bytes, 1758 to 1820. If RawBytes is shorter than 1821 bytes, this call
            // throws and slot 51 stays null.
            return StringCache[51] ?? DecodeAndCache(51, 1758, 63);
        }

        public static string GetString52()
        {
            return StringCache[52] ?? DecodeAndCache(52, 1821, 19);
        }

        public static string GetString53()
        {
            return StringCache[53] ?? DecodeAndCache(53, 1840, 5);
        }

        public static string GetString54()
        {
            return StringCache[54] ?? DecodeAndCache(54, 1845, 22);
        }

        public static string GetString55()
        {
            return StringCache[55] ?? DecodeAndCache(55, 1867, 22);
        }

        public static string GetString56()
        {
            return StringCache[56] ?? DecodeAndCache(56, 1889, 23);
        }

        public static string GetString57()
        {
            return StringCache[57] ?? DecodeAndCache(57, 1912, 32);
        }

        public static string GetString58()
        {
            return StringCache[58] ?? DecodeAndCache(58, 1944, 21);
        }

        public static string GetString59()
        {
            return StringCache[59] ?? DecodeAndCache(59, 1965, 21);
        }

        public static string GetString60()
        {
            return StringCache[60] ?? DecodeAndCache(60, 1986, 9);
        }

        public static string GetString61()
        {
            // A single byte at 1995, followed by GetString62's four bytes at 1996. A one-byte
            // slice moves the next offset forward by exactly one.
            return StringCache[61] ?? DecodeAndCache(61, 1995, 1);
        }

        public static string GetString62()
        {
            return StringCache[62] ?? DecodeAndCache(62, 1996, 4);
        }

        public static string GetString63()
        {
            // Covers 90 bytes, 2000 to 2089. Only slots whose getters have actually been called
            // hold string objects; the rest stay null.
            return StringCache[63] ?? DecodeAndCache(63, 2000, 90);
        }

        public static string GetString64()
        {
            return StringCache[64] ?? DecodeAndCache(64, 2090, 19);
        }

        public static string GetString65()
        {
            // A single byte at 2109. The following 64-byte slice starts at 2110 and runs to 2173.
            return StringCache[65] ?? DecodeAndCache(65, 2109, 1);
        }

        public static string GetString66()
        {
            return StringCache[66] ?? DecodeAndCache(66, 2110, 64);
        }

        public static string GetString67()
        {
            return StringCache[67] ?? DecodeAndCache(67, 2174, 9);
        }

        public static string GetString68()
        {
            return StringCache[68] ?? DecodeAndCache(68, 2183, 24);
        }

        public static string GetString69()
        {
            return StringCache[69] ?? DecodeAndCache(69, 2207, 21);
        }

        public static string GetString70()
        {
            return StringCache[70] ?? DecodeAndCache(70, 2228, 59);
        }

        public static string GetString71()
        {
            return StringCache[71] ?? DecodeAndCache(71, 2287, 71);
        }

        public static string GetString72()
        {
            // Covers three bytes, 2358 to 2360. One three-byte UTF-8 character fills the slice
            // exactly, while three bytes below 0x80 give three characters.
            return StringCache[72] ?? DecodeAndCache(72, 2358, 3);
        }

        public static string GetString73()
        {
            return StringCache[73] ?? DecodeAndCache(73, 2361, 43);
        }

        public static string GetString74()
        {
            return StringCache[74] ?? DecodeAndCache(74, 2404, 24);
        }

        public static string GetString75()
        {
            return StringCache[75] ?? DecodeAndCache(75, 2428, 48);
        }

        public static string GetString76()
        {
            return StringCache[76] ?? DecodeAndCache(76, 2476, 22);
        }

        public static string GetString77()
        {
            // Covers two bytes, 2498 and 2499, then GetString78 takes the single byte at 2500. The
            // offsets advance 2498, 2500, 2501.
            return StringCache[77] ?? DecodeAndCache(77, 2498, 2);
        }

        public static string GetString78()
        {
            return StringCache[78] ?? DecodeAndCache(78, 2500, 1);
        }

        public static string GetString79()
        {
            return StringCache[79] ?? DecodeAndCache(79, 2501, 20);
        }

        public static string GetString80()
        {
            return StringCache[80] ?? DecodeAndCache(80, 2521, 18);
        }

        public static string GetString81()
        {
            // A single byte at 2539. GetString82 resumes at 2540 = 2539 + 1.
            return StringCache[81] ?? DecodeAndCache(81, 2539, 1);
        }

        public static string GetString82()
        {
            return StringCache[82] ?? DecodeAndCache(82, 2540, 18);
        }

        public static string GetString83()
        {
            return StringCache[83] ?? DecodeAndCache(83, 2558, 6);
        }

        public static string GetString84()
        {
            return StringCache[84] ?? DecodeAndCache(84, 2564, 6);
        }

        public static string GetString85()
        {
            return StringCache[85] ?? DecodeAndCache(85, 2570, 17);
        }

        public static string GetString86()
        {
            return StringCache[86] ?? DecodeAndCache(86, 2587, 12);
        }

        public static string GetString87()
        {
            return StringCache[87] ?? DecodeAndCache(87, 2599, 16);
        }

        public static string GetString88()
        {
            // Covers 122 bytes, 2615 to 2736. 2615 + 122 = 2737 is where GetString89 begins.
            return StringCache[88] ?? DecodeAndCache(88, 2615, 122);
        }

        public static string GetString89()
        {
            return StringCache[89] ?? DecodeAndCache(89, 2737, 18);
        }

        public static string GetString90()
        {
            // A single byte at 2755. The same one-character-or-U+FFFD outcome applies as for the
            // other one-byte slices.
            return StringCache[90] ?? DecodeAndCache(90, 2755, 1);
        }

        public static string GetString91()
        {
            return StringCache[91] ?? DecodeAndCache(91, 2756, 15);
        }

        public static string GetString92()
        {
            return StringCache[92] ?? DecodeAndCache(92, 2771, 28);
        }

        public static string GetString93()
        {
            return StringCache[93] ?? DecodeAndCache(93, 2799, 12);
        }

        public static string GetString94()
        {
            return StringCache[94] ?? DecodeAndCache(94, 2811, 18);
        }

        public static string GetString95()
        {
            return StringCache[95] ?? DecodeAndCache(95, 2829, 12);
        }

        public static string GetString96()
        {
            return StringCache[96] ?? DecodeAndCache(96, 2841, 12);
        }

        public static string GetString97()
        {
            return StringCache[97] ?? DecodeAndCache(97, 2853, 12);
        }

        public static string GetString98()
        {
            return StringCache[98] ?? DecodeAndCache(98, 2865, 6);
        }

        public static string GetString99()
        {
            return StringCache[99] ?? DecodeAndCache(99, 2871, 13);
        }

        public static string GetString100()
        {
            return StringCache[100] ?? DecodeAndCache(100, 2884, 13);
        }

        public static string GetString101()
        {
            return StringCache[101] ?? DecodeAndCache(101, 2897, 16);
        }

        public static string GetString102()
        {
            return StringCache[102] ?? DecodeAndCache(102, 2913, 14);
        }

        public static string GetString103()
        {
            return StringCache[103] ?? DecodeAndCache(103, 2927, 15);
        }

        public static string GetString104()
        {
            return StringCache[104] ?? DecodeAndCache(104, 2942, 13);
        }

        public static string GetString105()
        {
            return StringCache[105] ?? DecodeAndCache(105, 2955, 19);
        }

        public static string GetString106()
        {
            return StringCache[106] ?? DecodeAndCache(106, 2974, 18);
        }

        public static string GetString107()
        {
            return StringCache[107] ?? DecodeAndCache(107, 2992, 3);
        }

        public static string GetString108()
        {
            return StringCache[108] ?? DecodeAndCache(108, 2995, 3);
        }

        public static string GetString109()
        {
            return StringCache[109] ?? DecodeAndCache(109, 2998, 24);
        }

        public static string GetString110()
        {
            return StringCache[110] ?? DecodeAndCache(110, 3022, 12);
        }

        public static string GetString111()
        {
            return StringCache[111] ?? DecodeAndCache(111, 3034, 31);
        }

        public static string GetString112()
        {
            return StringCache[112] ?? DecodeAndCache(112, 3065, 63);
        }

        public static string GetString113()
        {
            return StringCache[113] ?? DecodeAndCache(113, 3128, 57);
        }

        public static string GetString114()
        {
            return StringCache[114] ?? DecodeAndCache(114, 3185, 18);
        }

        public static string GetString115()
        {
            return StringCache[115] ?? DecodeAndCache(115, 3203, 24);
        }

        public static string GetString116()
        {
            return StringCache[116] ?? DecodeAndCache(116, 3227, 60);
        }

        public static string GetString117()
        {
            return StringCache[117] ?? DecodeAndCache(117, 3287, 12);
        }

        public static string GetString118()
        {
            return StringCache[118] ?? DecodeAndCache(118, 3299, 39);
        }

        public static string GetString119()
        {
            return StringCache[119] ?? DecodeAndCache(119, 3338, 13);
        }

        public static string GetString120()
        {
            // GetString120 through GetString125 each take 12 bytes, at 3351, 3363, 3375, 3387,
            // 3399 and 3411. Each offset is 12 past the one before it.
            return StringCache[120] ?? DecodeAndCache(120, 3351, 12);
        }

        public static string GetString121()
        {
            return StringCache[121] ?? DecodeAndCache(121, 3363, 12);
        }

        public static string GetString122()
        {
            return StringCache[122] ?? DecodeAndCache(122, 3375, 12);
        }

        public static string GetString123()
        {
            return StringCache[123] ?? DecodeAndCache(123, 3387, 12);
        }

        public static string GetString124()
        {
            return StringCache[124] ?? DecodeAndCache(124, 3399, 12);
        }

        public static string GetString125()
        {
            return StringCache[125] ?? DecodeAndCache(125, 3411, 12);
        }

        public static string GetString126()
        {
            // 15 bytes at 3423, ending the run of 12-byte slices, since 3411 + 12 = 3423.
            return StringCache[126] ?? DecodeAndCache(126, 3423, 15);
        }

        public static string GetString127()
        {
            return StringCache[127] ?? DecodeAndCache(127, 3438, 18);
        }

        public static string GetString128()
        {
            return StringCache[128] ?? DecodeAndCache(128, 3456, 42);
        }

        public static string GetString129()
        {
            return StringCache[129] ?? DecodeAndCache(129, 3498, 12);
        }

        public static string GetString130()
        {
            return StringCache[130] ?? DecodeAndCache(130, 3510, 6);
        }

        public static string GetString131()
        {
            return StringCache[131] ?? DecodeAndCache(131, 3516, 6);
        }

        public static string GetString132()
        {
            return StringCache[132] ?? DecodeAndCache(132, 3522, 53);
        }

        public static string GetString133()
        {
            return StringCache[133] ?? DecodeAndCache(133, 3575, 16);
        }

        public static string GetString134()
        {
            // Covers three bytes at 3591, then GetString135 takes three more at 3594. Its
            // neighbour starts at 3597.
            return StringCache[134] ?? DecodeAndCache(134, 3591, 3);
        }

        public static string GetString135()
        {
            return StringCache[135] ?? DecodeAndCache(135, 3594, 3);
        }

        public static string GetString136()
        {
            return StringCache[136] ?? DecodeAndCache(136, 3597, 12);
        }

        public static string GetString137()
        {
            return StringCache[137] ?? DecodeAndCache(137, 3609, 12);
        }

        public static string GetString138()
        {
            // Part of a run from GetString136 to GetString142 that takes 12 bytes each, at 3597,
            // 3609, 3621, 3633, 3645, 3657 and 3669.
            return StringCache[138] ?? DecodeAndCache(138, 3621, 12);
        }

        public static string GetString139()
        {
            return StringCache[139] ?? DecodeAndCache(139, 3633, 12);
        }

        public static string GetString140()
        {
            return StringCache[140] ?? DecodeAndCache(140, 3645, 12);
        }

        public static string GetString141()
        {
            return StringCache[141] ?? DecodeAndCache(141, 3657, 12);
        }

        public static string GetString142()
        {
            return StringCache[142] ?? DecodeAndCache(142, 3669, 12);
        }

        public static string GetString143()
        {
            return StringCache[143] ?? DecodeAndCache(143, 3681, 9);
        }

        public static string GetString144()
        {
            return StringCache[144] ?? DecodeAndCache(144, 3690, 6);
        }

        public static string GetString145()
        {
            return StringCache[145] ?? DecodeAndCache(145, 3696, 12);
        }

        public static string GetString146()
        {
            return StringCache[146] ?? DecodeAndCache(146, 3708, 9);
        }

        public static string GetString147()
        {
            // Covers 95 bytes, 3717 to 3811. After this, four 12-byte slices follow at 3812, 3824,
            // 3836 and 3848.
            return StringCache[147] ?? DecodeAndCache(147, 3717, 95);
        }

        public static string GetString148()
        {
            return StringCache[148] ?? DecodeAndCache(148, 3812, 12);
        }

        public static string GetString149()
        {
            return StringCache[149] ?? DecodeAndCache(149, 3824, 12);
        }

        public static string GetString150()
        {
            return StringCache[150] ?? DecodeAndCache(150, 3836, 12);
        }

        public static string GetString151()
        {
            return StringCache[151] ?? DecodeAndCache(151, 3848, 12);
        }

        public static string GetString152()
        {
            // GetString152 to GetString154 take three bytes each, at 3860, 3863 and 3866.
            return StringCache[152] ?? DecodeAndCache(152, 3860, 3);
        }

        public static string GetString153()
        {
            return StringCache[153] ?? DecodeAndCache(153, 3863, 3);
        }

        public static string GetString154()
        {
            return StringCache[154] ?? DecodeAndCache(154, 3866, 3);
        }

        public static string GetString155()
        {
            // Six four-byte slices follow, GetString155 to GetString160, at 3869, 3873, 3877,
            // 3881, 3885 and 3889. The five-byte group after them begins at 3893.
            return StringCache[155] ?? DecodeAndCache(155, 3869, 4);
        }

        public static string GetString156()
        {
            return StringCache[156] ?? DecodeAndCache(156, 3873, 4);
        }

        public static string GetString157()
        {
            return StringCache[157] ?? DecodeAndCache(157, 3877, 4);
        }

        public static string GetString158()
        {
            return StringCache[158] ?? DecodeAndCache(158, 3881, 4);
        }

        public static string GetString159()
        {
            return StringCache[159] ?? DecodeAndCache(159, 3885, 4);
        }

        public static string GetString160()
        {
            return StringCache[160] ?? DecodeAndCache(160, 3889, 4);
        }

        public static string GetString161()
        {
            // GetString161 to GetString165 take five bytes each, at 3893, 3898, 3903, 3908 and
            // 3913, which brings the next offset to 3918.
            return StringCache[161] ?? DecodeAndCache(161, 3893, 5);
        }

        public static string GetString162()
        {
            return StringCache[162] ?? DecodeAndCache(162, 3898, 5);
        }

        public static string GetString163()
        {
            return StringCache[163] ?? DecodeAndCache(163, 3903, 5);
        }

        public static string GetString164()
        {
            return StringCache[164] ?? DecodeAndCache(164, 3908, 5);
        }

        public static string GetString165()
        {
            return StringCache[165] ?? DecodeAndCache(165, 3913, 5);
        }

        public static string GetString166()
        {
            return StringCache[166] ?? DecodeAndCache(166, 3918, 6);
        }

        public static string GetString167()
        {
            // GetString167 through GetString171 each read two bytes, at 3924, 3926, 3928, 3930 and
            // 3932.
            return StringCache[167] ?? DecodeAndCache(167, 3924, 2);
        }

        public static string GetString168()
        {
            return StringCache[168] ?? DecodeAndCache(168, 3926, 2);
        }

        public static string GetString169()
        {
            return StringCache[169] ?? DecodeAndCache(169, 3928, 2);
        }

        public static string GetString170()
        {
            return StringCache[170] ?? DecodeAndCache(170, 3930, 2);
        }

        public static string GetString171()
        {
            return StringCache[171] ?? DecodeAndCache(171, 3932, 2);
        }

        public static string GetString172()
        {
            // 30 bytes at 3934 = 3932 + 2, right after the two-byte run, covering bytes 3934 to
            // 3963.
            return StringCache[172] ?? DecodeAndCache(172, 3934, 30);
        }

        public static string GetString173()
        {
            return StringCache[173] ?? DecodeAndCache(173, 3964, 27);
        }

        public static string GetString174()
        {
            return StringCache[174] ?? DecodeAndCache(174, 3991, 24);
        }

        public static string GetString175()
        {
            return StringCache[175] ?? DecodeAndCache(175, 4015, 21);
        }

        public static string GetString176()
        {
            return StringCache[176] ?? DecodeAndCache(176, 4036, 12);
        }

        public static string GetString177()
        {
            return StringCache[177] ?? DecodeAndCache(177, 4048, 15);
        }

        public static string GetString178()
        {
            return StringCache[178] ?? DecodeAndCache(178, 4063, 12);
        }

        public static string GetString179()
        {
            return StringCache[179] ?? DecodeAndCache(179, 4075, 18);
        }

        public static string GetString180()
        {
            return StringCache[180] ?? DecodeAndCache(180, 4093, 6);
        }

        public static string GetString181()
        {
            return StringCache[181] ?? DecodeAndCache(181, 4099, 4);
        }

        public static string GetString182()
        {
            return StringCache[182] ?? DecodeAndCache(182, 4103, 12);
        }

        public static string GetString183()
        {
            return StringCache[183] ?? DecodeAndCache(183, 4115, 6);
        }

        public static string GetString184()
        {
            return StringCache[184] ?? DecodeAndCache(184, 4121, 12);
        }

        public static string GetString185()
        {
            return StringCache[185] ?? DecodeAndCache(185, 4133, 4);
        }

        public static string GetString186()
        {
            return StringCache[186] ?? DecodeAndCache(186, 4137, 12);
        }

        public static string GetString187()
        {
            return StringCache[187] ?? DecodeAndCache(187, 4149, 6);
        }

        public static string GetString188()
        {
            return StringCache[188] ?? DecodeAndCache(188, 4155, 12);
        }

        public static string GetString189()
        {
            return StringCache[189] ?? DecodeAndCache(189, 4167, 6);
        }

        public static string GetString190()
        {
            return StringCache[190] ?? DecodeAndCache(190, 4173, 9);
        }

        public static string GetString191()
        {
            return StringCache[191] ?? DecodeAndCache(191, 4182, 8);
        }

        public static string GetString192()
        {
            return StringCache[192] ?? DecodeAndCache(192, 4190, 18);
        }

        public static string GetString193()
        {
            return StringCache[193] ?? DecodeAndCache(193, 4208, 8);
        }

        public static string GetString194()
        {
            return StringCache[194] ?? DecodeAndCache(194, 4216, 15);
        }

        public static string GetString195()
        {
            return StringCache[195] ?? DecodeAndCache(195, 4231, 15);
        }

        public static string GetString196()
        {
            return StringCache[196] ?? DecodeAndCache(196, 4246, 21);
        }

        public static string GetString197()
        {
            return StringCache[197] ?? DecodeAndCache(197, 4267, 14);
        }

        public static string GetString198()
        {
            return StringCache[198] ?? DecodeAndCache(198, 4281, 18);
        }

        public static string GetString199()
        {
            return StringCache[199] ?? DecodeAndCache(199, 4299, 12);
        }

        public static string GetString200()
        {
            return StringCache[200] ?? DecodeAndCache(200, 4311, 27);
        }

        public static string GetString201()
        {
            return StringCache[201] ?? DecodeAndCache(201, 4338, 36);
        }

        public static string GetString202()
        {
            return StringCache[202] ?? DecodeAndCache(202, 4374, 30);
        }

        public static string GetString203()
        {
            return StringCache[203] ?? DecodeAndCache(203, 4404, 81);
        }

        public static string GetString204()
        {
            // Covers 106 bytes, 4485 to 4590. Reading slot 204 first means later calls never touch
            // these bytes again.
            return StringCache[204] ?? DecodeAndCache(204, 4485, 106);
        }

        public static string GetString205()
        {
            return StringCache[205] ?? DecodeAndCache(205, 4591, 87);
        }

        public static string GetString206()
        {
            return StringCache[206] ?? DecodeAndCache(206, 4678, 12);
        }

        public static string GetString207()
        {
            return StringCache[207] ?? DecodeAndCache(207, 4690, 27);
        }

        public static string GetString208()
        {
            return StringCache[208] ?? DecodeAndCache(208, 4717, 46);
        }

        public static string GetString209()
        {
            return StringCache[209] ?? DecodeAndCache(209, 4763, 86);
        }

        public static string GetString210()
        {
            return StringCache[210] ?? DecodeAndCache(210, 4849, 18);
        }

        public static string GetString211()
        {
            return StringCache[211] ?? DecodeAndCache(211, 4867, 30);
        }

        public static string GetString212()
        {
            return StringCache[212] ?? DecodeAndCache(212, 4897, 21);
        }

        public static string GetString213()
        {
            return StringCache[213] ?? DecodeAndCache(213, 4918, 55);
        }

        public static string GetString214()
        {
            return StringCache[214] ?? DecodeAndCache(214, 4973, 69);
        }

        public static string GetString215()
        {
            return StringCache[215] ?? DecodeAndCache(215, 5042, 13);
        }

        public static string GetString216()
        {
            return StringCache[216] ?? DecodeAndCache(216, 5055, 15);
        }

        public static string GetString217()
        {
            return StringCache[217] ?? DecodeAndCache(217, 5070, 15);
        }

        public static string GetString218()
        {
            return StringCache[218] ?? DecodeAndCache(218, 5085, 2);
        }

        public static string GetString219()
        {
            // Covers 155 bytes, 5087 to 5241, directly after GetString218's two bytes at 5085.
            return StringCache[219] ?? DecodeAndCache(219, 5087, 155);
        }

        public static string GetString220()
        {
            return StringCache[220] ?? DecodeAndCache(220, 5242, 6);
        }

        public static string GetString221()
        {
            return StringCache[221] ?? DecodeAndCache(221, 5248, 12);
        }

        public static string GetString222()
        {
            return StringCache[222] ?? DecodeAndCache(222, 5260, 51);
        }

        public static string GetString223()
        {
            return StringCache[223] ?? DecodeAndCache(223, 5311, 18);
        }

        public static string GetString224()
        {
            return StringCache[224] ?? DecodeAndCache(224, 5329, 24);
        }

        public static string GetString225()
        {
            return StringCache[225] ?? DecodeAndCache(225, 5353, 24);
        }

        public static string GetString226()
        {
            return StringCache[226] ?? DecodeAndCache(226, 5377, 18);
        }

        public static string GetString227()
        {
            return StringCache[227] ?? DecodeAndCache(227, 5395, 35);
        }

        public static string GetString228()
        {
            // Covers 92 bytes, 5430 to 5521. 5430 + 92 = 5522 is GetString229's offset.
            return StringCache[228] ?? DecodeAndCache(228, 5430, 92);
        }

        public static string GetString229()
        {
            return StringCache[229] ?? DecodeAndCache(229, 5522, 12);
        }

        public static string GetString230()
        {
            return StringCache[230] ?? DecodeAndCache(230, 5534, 51);
        }

        public static string GetString231()
        {
            return StringCache[231] ?? DecodeAndCache(231, 5585, 21);
        }

        public static string GetString232()
        {
            return StringCache[232] ?? DecodeAndCache(232, 5606, 21);
        }

        public static string GetString233()
        {
            return StringCache[233] ?? DecodeAndCache(233, 5627, 15);
        }

        public static string GetString234()
        {
            return StringCache[234] ?? DecodeAndCache(234, 5642, 12);
        }

        public static string GetString235()
        {
            return StringCache[235] ?? DecodeAndCache(235, 5654, 24);
        }

        public static string GetString236()
        {
            return StringCache[236] ?? DecodeAndCache(236, 5678, 16);
        }

        public static string GetString237()
        {
            return StringCache[237] ?? DecodeAndCache(237, 5694, 18);
        }

        public static string GetString238()
        {
            // Covers 117 bytes, 5712 to 5828.
            return StringCache[238] ?? DecodeAndCache(238, 5712, 117);
        }

        public static string GetString239()
        {
            return StringCache[239] ?? DecodeAndCache(239, 5829, 18);
        }

        public static string GetString240()
        {
            return StringCache[240] ?? DecodeAndCache(240, 5847, 34);
        }

        public static string GetString241()
        {
            return StringCache[241] ?? DecodeAndCache(241, 5881, 40);
        }

        public static string GetString242()
        {
            return StringCache[242] ?? DecodeAndCache(242, 5921, 27);
        }

        public static string GetString243()
        {
            return StringCache[243] ?? DecodeAndCache(243, 5948, 47);
        }

        public static string GetString244()
        {
            return StringCache[244] ?? DecodeAndCache(244, 5995, 21);
        }

        public static string GetString245()
        {
            return StringCache[245] ?? DecodeAndCache(245, 6016, 34);
        }

        public static string GetString246()
        {
            return StringCache[246] ?? DecodeAndCache(246, 6050, 36);
        }

        public static string GetString247()
        {
            return StringCache[247] ?? DecodeAndCache(247, 6086, 51);
        }

        public static string GetString248()
        {
            // Covers 129 bytes, 6137 to 6265, followed by a nine-byte slice at 6266.
            return StringCache[248] ?? DecodeAndCache(248, 6137, 129);
        }

        public static string GetString249()
        {
            return StringCache[249] ?? DecodeAndCache(249, 6266, 9);
        }

        public static string GetString250()
        {
            return StringCache[250] ?? DecodeAndCache(250, 6275, 34);
        }

        public static string GetString251()
        {
            return StringCache[251] ?? DecodeAndCache(251, 6309, 11);
        }

        public static string GetString252()
        {
            return StringCache[252] ?? DecodeAndCache(252, 6320, 11);
        }

        public static string GetString253()
        {
            return StringCache[253] ?? DecodeAndCache(253, 6331, 61);
        }

        public static string GetString254()
        {
            return StringCache[254] ?? DecodeAndCache(254, 6392, 61);
        }

        public static string GetString255()
        {
            return StringCache[255] ?? DecodeAndCache(255, 6453, 55);
        }

        public static string GetString256()
        {
            // Covers seven bytes, 6508 to 6514. The result has at most seven characters.
            return StringCache[256] ?? DecodeAndCache(256, 6508, 7);
        }

        public static string GetString257()
        {
            return StringCache[257] ?? DecodeAndCache(257, 6515, 76);
        }

        public static string GetString258()
        {
            return StringCache[258] ?? DecodeAndCache(258, 6591, 10);
        }

        public static string GetString259()
        {
            return StringCache[259] ?? DecodeAndCache(259, 6601, 88);
        }

        public static string GetString260()
        {
            return StringCache[260] ?? DecodeAndCache(260, 6689, 17);
        }

        public static string GetString261()
        {
            return StringCache[261] ?? DecodeAndCache(261, 6706, 34);
        }

        public static string GetString262()
        {
            return StringCache[262] ?? DecodeAndCache(262, 6740, 40);
        }

        public static string GetString263()
        {
            return StringCache[263] ?? DecodeAndCache(263, 6780, 6);
        }

        public static string GetString264()
        {
            // Covers 166 bytes, 6786 to 6951. The next offset is 6952 = 6786 + 166.
            return StringCache[264] ?? DecodeAndCache(264, 6786, 166);
        }

        public static string GetString265()
        {
            return StringCache[265] ?? DecodeAndCache(265, 6952, 75);
        }

        public static string GetString266()
        {
            return StringCache[266] ?? DecodeAndCache(266, 7027, 89);
        }

        public static string GetString267()
        {
            return StringCache[267] ?? DecodeAndCache(267, 7116, 27);
        }

        public static string GetString268()
        {
            return StringCache[268] ?? DecodeAndCache(268, 7143, 12);
        }

        public static string GetString269()
        {
            return StringCache[269] ?? DecodeAndCache(269, 7155, 18);
        }

        public static string GetString270()
        {
            return StringCache[270] ?? DecodeAndCache(270, 7173, 12);
        }

        public static string GetString271()
        {
            return StringCache[271] ?? DecodeAndCache(271, 7185, 9);
        }

        public static string GetString272()
        {
            return StringCache[272] ?? DecodeAndCache(272, 7194, 21);
        }

        public static string GetString273()
        {
            return StringCache[273] ?? DecodeAndCache(273, 7215, 27);
        }

        public static string GetString274()
        {
            return StringCache[274] ?? DecodeAndCache(274, 7242, 69);
        }

        public static string GetString275()
        {
            return StringCache[275] ?? DecodeAndCache(275, 7311, 36);
        }

        public static string GetString276()
        {
            return StringCache[276] ?? DecodeAndCache(276, 7347, 15);
        }

        public static string GetString277()
        {
            return StringCache[277] ?? DecodeAndCache(277, 7362, 12);
        }

        public static string GetString278()
        {
            return StringCache[278] ?? DecodeAndCache(278, 7374, 12);
        }

        public static string GetString279()
        {
            return StringCache[279] ?? DecodeAndCache(279, 7386, 15);
        }

        public static string GetString280()
        {
            return StringCache[280] ?? DecodeAndCache(280, 7401, 12);
        }

        public static string GetString281()
        {
            return StringCache[281] ?? DecodeAndCache(281, 7413, 24);
        }

        public static string GetString282()
        {
            return StringCache[282] ?? DecodeAndCache(282, 7437, 22);
        }

        public static string GetString283()
        {
            return StringCache[283] ?? DecodeAndCache(283, 7459, 18);
        }

        public static string GetString284()
        {
            return StringCache[284] ?? DecodeAndCache(284, 7477, 45);
        }

        public static string GetString285()
        {
            return StringCache[285] ?? DecodeAndCache(285, 7522, 18);
        }

        public static string GetString286()
        {
            // Covers four bytes, 7540 to 7543. A single four-byte UTF-8 sequence would become one
            // code point stored as two UTF-16 chars.
            return StringCache[286] ?? DecodeAndCache(286, 7540, 4);
        }

        public static string GetString287()
        {
            return StringCache[287] ?? DecodeAndCache(287, 7544, 20);
        }

        public static string GetString288()
        {
            return StringCache[288] ?? DecodeAndCache(288, 7564, 16);
        }

        public static string GetString289()
        {
            return StringCache[289] ?? DecodeAndCache(289, 7580, 17);
        }

        public static string GetString290()
        {
            return StringCache[290] ?? DecodeAndCache(290, 7597, 24);
        }

        public static string GetString291()
        {
            return StringCache[291] ?? DecodeAndCache(291, 7621, 35);
        }

        public static string GetString292()
        {
            return StringCache[292] ?? DecodeAndCache(292, 7656, 7);
        }

        public static string GetString293()
        {
            return StringCache[293] ?? DecodeAndCache(293, 7663, 6);
        }

        public static string GetString294()
        {
            return StringCache[294] ?? DecodeAndCache(294, 7669, 32);
        }

        public static string GetString295()
        {
            return StringCache[295] ?? DecodeAndCache(295, 7701, 150);
        }

        public static string GetString296()
        {
            return StringCache[296] ?? DecodeAndCache(296, 7851, 15);
        }

        public static string GetString297()
        {
            // Covers 268 bytes, 7866 to 8133, the longest slice in the table; every other getter
            // reads fewer bytes.
            return StringCache[297] ?? DecodeAndCache(297, 7866, 268);
        }

        public static string GetString298()
        {
            return StringCache[298] ?? DecodeAndCache(298, 8134, 39);
        }

        public static string GetString299()
        {
            return StringCache[299] ?? DecodeAndCache(299, 8173, 12);
        }

        public static string GetString300()
        {
            return StringCache[300] ?? DecodeAndCache(300, 8185, 21);
        }

        public static string GetString301()
        {
            return StringCache[301] ?? DecodeAndCache(301, 8206, 35);
        }

        public static string GetString302()
        {
            return StringCache[302] ?? DecodeAndCache(302, 8241, 33);
        }

        public static string GetString303()
        {
            return StringCache[303] ?? DecodeAndCache(303, 8274, 15);
        }

        public static string GetString304()
        {
            return StringCache[304] ?? DecodeAndCache(304, 8289, 37);
        }

        public static string GetString305()
        {
            return StringCache[305] ?? DecodeAndCache(305, 8326, 23);
        }

        public static string GetString306()
        {
            return StringCache[306] ?? DecodeAndCache(306, 8349, 12);
        }

        public static string GetString307()
        {
            return StringCache[307] ?? DecodeAndCache(307, 8361, 24);
        }

        public static string GetString308()
        {
            return StringCache[308] ?? DecodeAndCache(308, 8385, 39);
        }

        public static string GetString309()
        {
            return StringCache[309] ?? DecodeAndCache(309, 8424, 45);
        }

        public static string GetString310()
        {
            return StringCache[310] ?? DecodeAndCache(310, 8469, 27);
        }

        public static string GetString311()
        {
            return StringCache[311] ?? DecodeAndCache(311, 8496, 30);
        }

        public static string GetString312()
        {
            return StringCache[312] ?? DecodeAndCache(312, 8526, 12);
        }

        public static string GetString313()
        {
            return StringCache[313] ?? DecodeAndCache(313, 8538, 18);
        }

        public static string GetString314()
        {
            return StringCache[314] ?? DecodeAndCache(314, 8556, 28);
        }

        public static string GetString315()
        {
            return StringCache[315] ?? DecodeAndCache(315, 8584, 21);
        }

        public static string GetString316()
        {
            return StringCache[316] ?? DecodeAndCache(316, 8605, 18);
        }

        public static string GetString317()
        {
            return StringCache[317] ?? DecodeAndCache(317, 8623, 94);
        }

        public static string GetString318()
        {
            return StringCache[318] ?? DecodeAndCache(318, 8717, 21);
        }

        public static string GetString319()
        {
            return StringCache[319] ?? DecodeAndCache(319, 8738, 52);
        }

        public static string GetString320()
        {
            return StringCache[320] ?? DecodeAndCache(320, 8790, 29);
        }

        public static string GetString321()
        {
            // Covers 182 bytes, 8819 to 9000.
            return StringCache[321] ?? DecodeAndCache(321, 8819, 182);
        }

        public static string GetString322()
        {
            return StringCache[322] ?? DecodeAndCache(322, 9001, 18);
        }

        public static string GetString323()
        {
            return StringCache[323] ?? DecodeAndCache(323, 9019, 18);
        }

        public static string GetString324()
        {
            return StringCache[324] ?? DecodeAndCache(324, 9037, 32);
        }

        public static string GetString325()
        {
            return StringCache[325] ?? DecodeAndCache(325, 9069, 23);
        }

        public static string GetString326()
        {
            return StringCache[326] ?? DecodeAndCache(326, 9092, 27);
        }

        public static string GetString327()
        {
            return StringCache[327] ?? DecodeAndCache(327, 9119, 18);
        }

        public static string GetString328()
        {
            // Covers seven bytes, 9137 to 9143. It is followed by slices of 11, 10, 10, 9, 8 and 9
            // bytes up to 9200.
            return StringCache[328] ?? DecodeAndCache(328, 9137, 7);
        }

        public static string GetString329()
        {
            return StringCache[329] ?? DecodeAndCache(329, 9144, 11);
        }

        public static string GetString330()
        {
            return StringCache[330] ?? DecodeAndCache(330, 9155, 10);
        }

        public static string GetString331()
        {
            return StringCache[331] ?? DecodeAndCache(331, 9165, 10);
        }

        public static string GetString332()
        {
            return StringCache[332] ?? DecodeAndCache(332, 9175, 9);
        }

        public static string GetString333()
        {
            return StringCache[333] ?? DecodeAndCache(333, 9184, 8);
        }

        public static string GetString334()
        {
            return StringCache[334] ?? DecodeAndCache(334, 9192, 9);
        }

        public static string GetString335()
        {
            return StringCache[335] ?? DecodeAndCache(335, 9201, 125);
        }

        public static string GetString336()
        {
            return StringCache[336] ?? DecodeAndCache(336, 9326, 13);
        }

        public static string GetString337()
        {
            return StringCache[337] ?? DecodeAndCache(337, 9339, 16);
        }

        public static string GetString338()
        {
            return StringCache[338] ?? DecodeAndCache(338, 9355, 27);
        }

        public static string GetString339()
        {
            return StringCache[339] ?? DecodeAndCache(339, 9382, 34);
        }

        public static string GetString340()
        {
            return StringCache[340] ?? DecodeAndCache(340, 9416, 29);
        }

        public static string GetString341()
        {
            return StringCache[341] ?? DecodeAndCache(341, 9445, 58);
        }

        public static string GetString342()
        {
            return StringCache[342] ?? DecodeAndCache(342, 9503, 18);
        }

        public static string GetString343()
        {
            // Covers 177 bytes, 9521 to 9697.
            return StringCache[343] ?? DecodeAndCache(343, 9521, 177);
        }

        public static string GetString344()
        {
            return StringCache[344] ?? DecodeAndCache(344, 9698, 18);
        }

        public static string GetString345()
        {
            return StringCache[345] ?? DecodeAndCache(345, 9716, 21);
        }

        public static string GetString346()
        {
            return StringCache[346] ?? DecodeAndCache(346, 9737, 10);
        }

        public static string GetString347()
        {
            return StringCache[347] ?? DecodeAndCache(347, 9747, 21);
        }

        public static string GetString348()
        {
            return StringCache[348] ?? DecodeAndCache(348, 9768, 22);
        }

        public static string GetString349()
        {
            return StringCache[349] ?? DecodeAndCache(349, 9790, 18);
        }

        public static string GetString350()
        {
            return StringCache[350] ?? DecodeAndCache(350, 9808, 18);
        }

        public static string GetString351()
        {
            return StringCache[351] ?? DecodeAndCache(351, 9826, 18);
        }

        public static string GetString352()
        {
            return StringCache[352] ?? DecodeAndCache(352, 9844, 12);
        }

        public static string GetString353()
        {
            return StringCache[353] ?? DecodeAndCache(353, 9856, 39);
        }

        public static string GetString354()
        {
            // Covers 191 bytes, 9895 to 10085. 9895 + 191 = 10086 starts GetString355.
            return StringCache[354] ?? DecodeAndCache(354, 9895, 191);
        }

        public static string GetString355()
        {
            return StringCache[355] ?? DecodeAndCache(355, 10086, 10);
        }

        public static string GetString356()
        {
            return StringCache[356] ?? DecodeAndCache(356, 10096, 32);
        }

        public static string GetString357()
        {
            return StringCache[357] ?? DecodeAndCache(357, 10128, 42);
        }

        public static string GetString358()
        {
            return StringCache[358] ?? DecodeAndCache(358, 10170, 6);
        }

        public static string GetString359()
        {
            return StringCache[359] ?? DecodeAndCache(359, 10176, 6);
        }

        public static string GetString360()
        {
            return StringCache[360] ?? DecodeAndCache(360, 10182, 12);
        }

        public static string GetString361()
        {
            return StringCache[361] ?? DecodeAndCache(361, 10194, 18);
        }

        public static string GetString362()
        {
            return StringCache[362] ?? DecodeAndCache(362, 10212, 15);
        }

        public static string GetString363()
        {
            return StringCache[363] ?? DecodeAndCache(363, 10227, 15);
        }

        public static string GetString364()
        {
            // GetString364 to GetString367 each take seven bytes, at 10242, 10249, 10256 and
            // 10263.
            return StringCache[364] ?? DecodeAndCache(364, 10242, 7);
        }

        public static string GetString365()
        {
            return StringCache[365] ?? DecodeAndCache(365, 10249, 7);
        }

        public static string GetString366()
        {
            return StringCache[366] ?? DecodeAndCache(366, 10256, 7);
        }

        public static string GetString367()
        {
            return StringCache[367] ?? DecodeAndCache(367, 10263, 7);
        }

        public static string GetString368()
        {
            return StringCache[368] ?? DecodeAndCache(368, 10270, 30);
        }

        public static string GetString369()
        {
            return StringCache[369] ?? DecodeAndCache(369, 10300, 45);
        }

        public static string GetString370()
        {
            return StringCache[370] ?? DecodeAndCache(370, 10345, 24);
        }

        public static string GetString371()
        {
            return StringCache[371] ?? DecodeAndCache(371, 10369, 24);
        }

        public static string GetString372()
        {
            return StringCache[372] ?? DecodeAndCache(372, 10393, 30);
        }

        public static string GetString373()
        {
            return StringCache[373] ?? DecodeAndCache(373, 10423, 18);
        }

        public static string GetString374()
        {
            return StringCache[374] ?? DecodeAndCache(374, 10441, 6);
        }

        public static string GetString375()
        {
            return StringCache[375] ?? DecodeAndCache(375, 10447, 6);
        }

        public static string GetString376()
        {
            return StringCache[376] ?? DecodeAndCache(376, 10453, 18);
        }

        public static string GetString377()
        {
            return StringCache[377] ?? DecodeAndCache(377, 10471, 18);
        }

        public static string GetString378()
        {
            return StringCache[378] ?? DecodeAndCache(378, 10489, 18);
        }

        public static string GetString379()
        {
            return StringCache[379] ?? DecodeAndCache(379, 10507, 59);
        }

        public static string GetString380()
        {
            // A short run of small slices: 3, 4, 5, 6, 6 and 3 bytes at 10566, 10569, 10573,
            // 10578, 10584 and 10590.
            return StringCache[380] ?? DecodeAndCache(380, 10566, 3);
        }

        public static string GetString381()
        {
            return StringCache[381] ?? DecodeAndCache(381, 10569, 4);
        }

        public static string GetString382()
        {
            return StringCache[382] ?? DecodeAndCache(382, 10573, 5);
        }

        public static string GetString383()
        {
            return StringCache[383] ?? DecodeAndCache(383, 10578, 6);
        }

        public static string GetString384()
        {
            return StringCache[384] ?? DecodeAndCache(384, 10584, 6);
        }

        public static string GetString385()
        {
            return StringCache[385] ?? DecodeAndCache(385, 10590, 3);
        }

        public static string GetString386()
        {
            return StringCache[386] ?? DecodeAndCache(386, 10593, 21);
        }

        public static string GetString387()
        {
            return StringCache[387] ?? DecodeAndCache(387, 10614, 18);
        }

        public static string GetString388()
        {
            return StringCache[388] ?? DecodeAndCache(388, 10632, 20);
        }

        public static string GetString389()
        {
            return StringCache[389] ?? DecodeAndCache(389, 10652, 48);
        }

        public static string GetString390()
        {
            return StringCache[390] ?? DecodeAndCache(390, 10700, 123);
        }

        public static string GetString391()
        {
            return StringCache[391] ?? DecodeAndCache(391, 10823, 136);
        }

        public static string GetString392()
        {
            return StringCache[392] ?? DecodeAndCache(392, 10959, 15);
        }

        public static string GetString393()
        {
            // Covers 184 bytes, 10974 to 11157.
            return StringCache[393] ?? DecodeAndCache(393, 10974, 184);
        }

        public static string GetString394()
        {
            return StringCache[394] ?? DecodeAndCache(394, 11158, 63);
        }

        public static string GetString395()
        {
            return StringCache[395] ?? DecodeAndCache(395, 11221, 100);
        }

        public static string GetString396()
        {
            return StringCache[396] ?? DecodeAndCache(396, 11321, 18);
        }

        public static string GetString397()
        {
            return StringCache[397] ?? DecodeAndCache(397, 11339, 21);
        }

        public static string GetString398()
        {
            return StringCache[398] ?? DecodeAndCache(398, 11360, 17);
        }

        public static string GetString399()
        {
            return StringCache[399] ?? DecodeAndCache(399, 11377, 38);
        }

        public static string GetString400()
        {
            return StringCache[400] ?? DecodeAndCache(400, 11415, 32);
        }

        public static string GetString401()
        {
            // Covers 262 bytes, 11447 to 11708, second only to GetString297's 268.
            return StringCache[401] ?? DecodeAndCache(401, 11447, 262);
        }

        public static string GetString402()
        {
            return StringCache[402] ?? DecodeAndCache(402, 11709, 18);
        }

        public static string GetString403()
        {
            return StringCache[403] ?? DecodeAndCache(403, 11727, 21);
        }

        public static string GetString404()
        {
            return StringCache[404] ?? DecodeAndCache(404, 11748, 12);
        }

        public static string GetString405()
        {
            return StringCache[405] ?? DecodeAndCache(405, 11760, 57);
        }

        public static string GetString406()
        {
            return StringCache[406] ?? DecodeAndCache(406, 11817, 145);
        }

        public static string GetString407()
        {
            return StringCache[407] ?? DecodeAndCache(407, 11962, 18);
        }

        public static string GetString408()
        {
            return StringCache[408] ?? DecodeAndCache(408, 11980, 21);
        }

        public static string GetString409()
        {
            return StringCache[409] ?? DecodeAndCache(409, 12001, 81);
        }

        public static string GetString410()
        {
            return StringCache[410] ?? DecodeAndCache(410, 12082, 35);
        }

        public static string GetString411()
        {
            return StringCache[411] ?? DecodeAndCache(411, 12117, 27);
        }

        public static string GetString412()
        {
            return StringCache[412] ?? DecodeAndCache(412, 12144, 27);
        }

        public static string GetString413()
        {
            return StringCache[413] ?? DecodeAndCache(413, 12171, 50);
        }

        public static string GetString414()
        {
            return StringCache[414] ?? DecodeAndCache(414, 12221, 70);
        }

        public static string GetString415()
        {
            return StringCache[415] ?? DecodeAndCache(415, 12291, 18);
        }

        public static string GetString416()
        {
            // Covers five bytes, 12309 to 12313.
            return StringCache[416] ?? DecodeAndCache(416, 12309, 5);
        }

        public static string GetString417()
        {
            return StringCache[417] ?? DecodeAndCache(417, 12314, 15);
        }

        public static string GetString418()
        {
            return StringCache[418] ?? DecodeAndCache(418, 12329, 39);
        }

        public static string GetString419()
        {
            // Covers three bytes, 12368 to 12370, followed by an 18-byte slice at 12371.
            return StringCache[419] ?? DecodeAndCache(419, 12368, 3);
        }

        public static string GetString420()
        {
            return StringCache[420] ?? DecodeAndCache(420, 12371, 18);
        }

        public static string GetString421()
        {
            return StringCache[421] ?? DecodeAndCache(421, 12389, 27);
        }

        public static string GetString422()
        {
            return StringCache[422] ?? DecodeAndCache(422, 12416, 12);
        }

        public static string GetString423()
        {
            return StringCache[423] ?? DecodeAndCache(423, 12428, 12);
        }

        public static string GetString424()
        {
            return StringCache[424] ?? DecodeAndCache(424, 12440, 15);
        }

        public static string GetString425()
        {
            return StringCache[425] ?? DecodeAndCache(425, 12455, 8);
        }

        public static string GetString426()
        {
            // Covers 104 bytes, 12463 to 12566.
            return StringCache[426] ?? DecodeAndCache(426, 12463, 104);
        }

        public static string GetString427()
        {
            return StringCache[427] ?? DecodeAndCache(427, 12567, 63);
        }

        public static string GetString428()
        {
            return StringCache[428] ?? DecodeAndCache(428, 12630, 24);
        }

        public static string GetString429()
        {
            return StringCache[429] ?? DecodeAndCache(429, 12654, 25);
        }

        public static string GetString430()
        {
            return StringCache[430] ?? DecodeAndCache(430, 12679, 40);
        }

        public static string GetString431()
        {
            return StringCache[431] ?? DecodeAndCache(431, 12719, 12);
        }

        public static string GetString432()
        {
            return StringCache[432] ?? DecodeAndCache(432, 12731, 24);
        }

        public static string GetString433()
        {
            return StringCache[433] ?? DecodeAndCache(433, 12755, 21);
        }

        public static string GetString434()
        {
            return StringCache[434] ?? DecodeAndCache(434, 12776, 57);
        }

        public static string GetString435()
        {
            // The last slice: offset 12833, length 50, covering bytes 12833 to 12882. 12833 + 50 =
            // 12883 is the smallest RawBytes length that lets every getter decode. 435 is the
            // highest slot used, so StringCache needs at least 436 entries.
            return StringCache[435] ?? DecodeAndCache(435, 12833, 50);
        }
    }
}
