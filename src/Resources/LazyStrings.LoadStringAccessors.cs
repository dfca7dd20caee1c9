/*
 * Returns the strings numbered 436 through 871, one static method per number, each exposing a
 * single cached slot. Every method first reads StringCache at its own index and calls
 * DecodeAndCache only when that slot holds null. It passes DecodeAndCache that same index, then
 * two constants. Across the file these constant pairs tile without gap or overlap: each method's
 * second argument equals the previous method's second plus third argument, running from 12883 at
 * index 436 to 26670 after index 871. No method here writes StringCache or calls another accessor,
 * so whether a later call skips DecodeAndCache depends wholly on what StringCache holds by then.
 */
namespace Resources
{
    internal partial class LazyStrings
    {
        /// <summary>
        /// Calls DecodeAndCache(436, 12883, 69) only while StringCache[436] is null. Because ??
        /// tests for null alone, an empty string stored in that slot is returned as it is. 12883 +
        /// 69 = 12952, which is exactly the second argument LoadString437 passes, and this is the
        /// first link in the unbroken chain the file keeps.
        /// </summary>
        public static string LoadString436() => 
            StringCache[436] ?? DecodeAndCache(436, 12883, 69);

        /// <summary>
        /// Every accessor reads StringCache before anything else. StringCache must therefore
        /// already be assigned, and able to answer index 437 and every other index up to 871, by
        /// the time the first call arrives.
        /// </summary>
        public static string LoadString437() => 
            StringCache[437] ?? DecodeAndCache(437, 12952, 21);

        /// <summary>
        /// The three arguments are constants, so nothing is recomputed between calls. A repeated
        /// miss on slot 438 sends DecodeAndCache the very same triple, 438, 12973 and 33, each
        /// time.
        /// </summary>
        public static string LoadString438() => 
            StringCache[438] ?? DecodeAndCache(438, 12973, 33);

        /// <summary>
        /// A third argument of 6 is short, but the chain still holds: 13006 + 6 = 13012, the start
        /// LoadString440 uses. A short entry therefore shifts nothing after it.
        /// </summary>
        public static string LoadString439() => 
            StringCache[439] ?? DecodeAndCache(439, 13006, 6);

        /// <summary>
        /// No lock surrounds the null test and the call. Two threads that both find
        /// StringCache[440] null at the same moment will each call DecodeAndCache(440, 13012, 9),
        /// with identical arguments.
        /// </summary>
        public static string LoadString440() => 
            StringCache[440] ?? DecodeAndCache(440, 13012, 9);

        /// <summary>
        /// Changing one third argument, for example 29 here to 30, would give 13021 + 30 = 13051,
        /// which no longer matches the 13050 that LoadString442 passes. Any edit to a third
        /// argument has to be matched by moving every later second argument by the same amount.
        /// </summary>
        public static string LoadString441() => 
            StringCache[441] ?? DecodeAndCache(441, 13021, 29);

        /// <summary>
        /// 13050 + 44 = 13094, the value handed on to LoadString443. The chain can be checked
        /// pairwise this way at any point in the file.
        /// </summary>
        public static string LoadString442() => 
            StringCache[442] ?? DecodeAndCache(442, 13050, 44);

        /// <summary>
        /// The second argument 13094 equals 12883 plus the third arguments of 436 through 442 (69 +
        /// 21 + 33 + 6 + 9 + 29 + 44 = 211). In general, any second argument can be checked by
        /// adding up all the third arguments above it to the starting 12883.
        /// </summary>
        public static string LoadString443() => 
            StringCache[443] ?? DecodeAndCache(443, 13094, 25);

        /// <summary>
        /// The first argument and the StringCache index must be the same number, here 444 and 444.
        /// If they differed, the fallback would be given a number other than the slot the null test
        /// examined.
        /// </summary>
        public static string LoadString444() => 
            StringCache[444] ?? DecodeAndCache(444, 13119, 39);

        public static string LoadString445() => 
            StringCache[445] ?? DecodeAndCache(445, 13158, 18);

        public static string LoadString446() => 
            StringCache[446] ?? DecodeAndCache(446, 13176, 42);

        public static string LoadString447() => 
            StringCache[447] ?? DecodeAndCache(447, 13218, 24);

        public static string LoadString448() => 
            StringCache[448] ?? DecodeAndCache(448, 13242, 21);

        /// <summary>
        /// Once DecodeAndCache(449, 13263, 30) runs, this method returns whatever it produced. If
        /// that value is null, the ?? result is null as well, and the next call repeats the
        /// fallback.
        /// </summary>
        public static string LoadString449() => 
            StringCache[449] ?? DecodeAndCache(449, 13263, 30);

        public static string LoadString450() => 
            StringCache[450] ?? DecodeAndCache(450, 13293, 18);

        public static string LoadString451() => 
            StringCache[451] ?? DecodeAndCache(451, 13311, 27);

        /// <summary>
        /// A second short entry with third argument 6: 13338 + 6 = 13344, which LoadString453 takes
        /// as its start.
        /// </summary>
        public static string LoadString452() => 
            StringCache[452] ?? DecodeAndCache(452, 13338, 6);

        public static string LoadString453() => 
            StringCache[453] ?? DecodeAndCache(453, 13344, 18);

        public static string LoadString454() => 
            StringCache[454] ?? DecodeAndCache(454, 13362, 24);

        /// <summary>
        /// Indexes 454 and 455 both pass 24, so their second arguments step evenly: 13362, then
        /// 13386, then 13410 for LoadString456.
        /// </summary>
        public static string LoadString455() => 
            StringCache[455] ?? DecodeAndCache(455, 13386, 24);

        public static string LoadString456() => 
            StringCache[456] ?? DecodeAndCache(456, 13410, 32);

        /// <summary>
        /// A third argument of only 3 still advances the chain: 13442 + 3 = 13445 for
        /// LoadString458.
        /// </summary>
        public static string LoadString457() => 
            StringCache[457] ?? DecodeAndCache(457, 13442, 3);

        public static string LoadString458() => 
            StringCache[458] ?? DecodeAndCache(458, 13445, 29);

        public static string LoadString459() => 
            StringCache[459] ?? DecodeAndCache(459, 13474, 24);

        public static string LoadString460() => 
            StringCache[460] ?? DecodeAndCache(460, 13498, 24);

        /// <summary>
        /// The third argument 18 recurs at 445, 450, 453, 461 and 463. Each of these still has its
        /// own second argument, because position comes from the running sum, not from the length.
        /// </summary>
        public static string LoadString461() => 
            StringCache[461] ?? DecodeAndCache(461, 13522, 18);

        public static string LoadString462() => 
            StringCache[462] ?? DecodeAndCache(462, 13540, 21);

        public static string LoadString463() => 
            StringCache[463] ?? DecodeAndCache(463, 13561, 18);

        public static string LoadString464() => 
            StringCache[464] ?? DecodeAndCache(464, 13579, 55);

        /// <summary>
        /// 94 is the widest third argument up to this point. 13634 + 94 = 13728, the start for
        /// LoadString466.
        /// </summary>
        public static string LoadString465() => 
            StringCache[465] ?? DecodeAndCache(465, 13634, 94);

        public static string LoadString466() => 
            StringCache[466] ?? DecodeAndCache(466, 13728, 24);

        public static string LoadString467() => 
            StringCache[467] ?? DecodeAndCache(467, 13752, 16);

        public static string LoadString468() => 
            StringCache[468] ?? DecodeAndCache(468, 13768, 25);

        /// <summary>
        /// 13793 + 13 = 13806, passed on to LoadString470. Odd third arguments such as 13 fit the
        /// chain exactly like even ones.
        /// </summary>
        public static string LoadString469() => 
            StringCache[469] ?? DecodeAndCache(469, 13793, 13);

        public static string LoadString470() => 
            StringCache[470] ?? DecodeAndCache(470, 13806, 21);

        public static string LoadString471() => 
            StringCache[471] ?? DecodeAndCache(471, 13827, 15);

        /// <summary>
        /// Indexes 472 and 473 pass 3 and 4, so the starts go 13842, 13845, then 13849 for
        /// LoadString474.
        /// </summary>
        public static string LoadString472() => 
            StringCache[472] ?? DecodeAndCache(472, 13842, 3);

        public static string LoadString473() => 
            StringCache[473] ?? DecodeAndCache(473, 13845, 4);

        public static string LoadString474() => 
            StringCache[474] ?? DecodeAndCache(474, 13849, 86);

        /// <summary>
        /// Three wide entries follow one another: 475, 476 and 477 pass 129, 127 and 139. The chain
        /// runs 13935, 14064, 14191, and ends at 14330 for LoadString478.
        /// </summary>
        public static string LoadString475() => 
            StringCache[475] ?? DecodeAndCache(475, 13935, 129);

        public static string LoadString476() => 
            StringCache[476] ?? DecodeAndCache(476, 14064, 127);

        public static string LoadString477() => 
            StringCache[477] ?? DecodeAndCache(477, 14191, 139);

        public static string LoadString478() => 
            StringCache[478] ?? DecodeAndCache(478, 14330, 21);

        public static string LoadString479() => 
            StringCache[479] ?? DecodeAndCache(479, 14351, 4);

        /// <summary>
        /// 159 is the largest third argument so far. 14355 + 159 = 14514 for LoadString481.
        /// </summary>
        public static string LoadString480() => 
            StringCache[480] ?? DecodeAndCache(480, 14355, 159);

        public static string LoadString481() => 
            StringCache[481] ?? DecodeAndCache(481, 14514, 28);

        public static string LoadString482() => 
            StringCache[482] ?? DecodeAndCache(482, 14542, 15);

        public static string LoadString483() => 
            StringCache[483] ?? DecodeAndCache(483, 14557, 14);

        public static string LoadString484() => 
            StringCache[484] ?? DecodeAndCache(484, 14571, 21);

        public static string LoadString485() => 
            StringCache[485] ?? DecodeAndCache(485, 14592, 21);

        /// <summary>
        /// 14613 + 165 = 14778. The same width, 165, appears again at index 788.
        /// </summary>
        public static string LoadString486() => 
            StringCache[486] ?? DecodeAndCache(486, 14613, 165);

        public static string LoadString487() => 
            StringCache[487] ?? DecodeAndCache(487, 14778, 16);

        public static string LoadString488() => 
            StringCache[488] ?? DecodeAndCache(488, 14794, 23);

        public static string LoadString489() => 
            StringCache[489] ?? DecodeAndCache(489, 14817, 3);

        /// <summary>
        /// 209 is the widest entry in the 400s. 14820 + 209 = 15029, which LoadString491 receives.
        /// </summary>
        public static string LoadString490() => 
            StringCache[490] ?? DecodeAndCache(490, 14820, 209);

        public static string LoadString491() => 
            StringCache[491] ?? DecodeAndCache(491, 15029, 11);

        /// <summary>
        /// 15040 + 78 = 15118 for LoadString493.
        /// </summary>
        public static string LoadString492() => 
            StringCache[492] ?? DecodeAndCache(492, 15040, 78);

        public static string LoadString493() => 
            StringCache[493] ?? DecodeAndCache(493, 15118, 16);

        public static string LoadString494() => 
            StringCache[494] ?? DecodeAndCache(494, 15134, 26);

        public static string LoadString495() => 
            StringCache[495] ?? DecodeAndCache(495, 15160, 36);

        public static string LoadString496() => 
            StringCache[496] ?? DecodeAndCache(496, 15196, 18);

        public static string LoadString497() => 
            StringCache[497] ?? DecodeAndCache(497, 15214, 17);

        /// <summary>
        /// 15231 + 104 = 15335, the start used by LoadString499.
        /// </summary>
        public static string LoadString498() => 
            StringCache[498] ?? DecodeAndCache(498, 15231, 104);

        public static string LoadString499() => 
            StringCache[499] ?? DecodeAndCache(499, 15335, 33);

        /// <summary>
        /// By index 500 the chain has advanced 15368 − 12883 = 2485 over the 64 accessors from 436
        /// through 499. Adding this entry's 153 brings it to 15521.
        /// </summary>
        public static string LoadString500() => 
            StringCache[500] ?? DecodeAndCache(500, 15368, 153);

        public static string LoadString501() => 
            StringCache[501] ?? DecodeAndCache(501, 15521, 24);

        public static string LoadString502() => 
            StringCache[502] ?? DecodeAndCache(502, 15545, 16);

        public static string LoadString503() => 
            StringCache[503] ?? DecodeAndCache(503, 15561, 29);

        /// <summary>
        /// 327 is the largest third argument in the file. 15590 + 327 = 15917, which is exactly
        /// where LoadString505 begins.
        /// </summary>
        public static string LoadString504() => 
            StringCache[504] ?? DecodeAndCache(504, 15590, 327);

        /// <summary>
        /// 15917 + 100 = 16017 for LoadString506.
        /// </summary>
        public static string LoadString505() => 
            StringCache[505] ?? DecodeAndCache(505, 15917, 100);

        public static string LoadString506() => 
            StringCache[506] ?? DecodeAndCache(506, 16017, 18);

        public static string LoadString507() => 
            StringCache[507] ?? DecodeAndCache(507, 16035, 33);

        public static string LoadString508() => 
            StringCache[508] ?? DecodeAndCache(508, 16068, 14);

        /// <summary>
        /// 16082 + 4 = 16086 for LoadString510.
        /// </summary>
        public static string LoadString509() => 
            StringCache[509] ?? DecodeAndCache(509, 16082, 4);

        public static string LoadString510() => 
            StringCache[510] ?? DecodeAndCache(510, 16086, 10);

        public static string LoadString511() => 
            StringCache[511] ?? DecodeAndCache(511, 16096, 6);

        public static string LoadString512() => 
            StringCache[512] ?? DecodeAndCache(512, 16102, 9);

        public static string LoadString513() => 
            StringCache[513] ?? DecodeAndCache(513, 16111, 21);

        public static string LoadString514() => 
            StringCache[514] ?? DecodeAndCache(514, 16132, 49);

        public static string LoadString515() => 
            StringCache[515] ?? DecodeAndCache(515, 16181, 39);

        public static string LoadString516() => 
            StringCache[516] ?? DecodeAndCache(516, 16220, 18);

        /// <summary>
        /// The third argument 61 appears here and again at index 522. Their second arguments, 16238
        /// and 16394, differ because each one is the sum of everything before it.
        /// </summary>
        public static string LoadString517() => 
            StringCache[517] ?? DecodeAndCache(517, 16238, 61);

        public static string LoadString518() => 
            StringCache[518] ?? DecodeAndCache(518, 16299, 55);

        public static string LoadString519() => 
            StringCache[519] ?? DecodeAndCache(519, 16354, 25);

        public static string LoadString520() => 
            StringCache[520] ?? DecodeAndCache(520, 16379, 9);

        public static string LoadString521() => 
            StringCache[521] ?? DecodeAndCache(521, 16388, 6);

        public static string LoadString522() => 
            StringCache[522] ?? DecodeAndCache(522, 16394, 61);

        public static string LoadString523() => 
            StringCache[523] ?? DecodeAndCache(523, 16455, 51);

        public static string LoadString524() => 
            StringCache[524] ?? DecodeAndCache(524, 16506, 64);

        public static string LoadString525() => 
            StringCache[525] ?? DecodeAndCache(525, 16570, 30);

        public static string LoadString526() => 
            StringCache[526] ?? DecodeAndCache(526, 16600, 28);

        public static string LoadString527() => 
            StringCache[527] ?? DecodeAndCache(527, 16628, 74);

        /// <summary>
        /// This is the first third argument of 12 in the file. 16702 + 12 = 16714, and the value 12
        /// becomes common from here on, for example at 754 through 758.
        /// </summary>
        public static string LoadString528() => 
            StringCache[528] ?? DecodeAndCache(528, 16702, 12);

        public static string LoadString529() => 
            StringCache[529] ?? DecodeAndCache(529, 16714, 27);

        public static string LoadString530() => 
            StringCache[530] ?? DecodeAndCache(530, 16741, 23);

        public static string LoadString531() => 
            StringCache[531] ?? DecodeAndCache(531, 16764, 18);

        public static string LoadString532() => 
            StringCache[532] ?? DecodeAndCache(532, 16782, 39);

        public static string LoadString533() => 
            StringCache[533] ?? DecodeAndCache(533, 16821, 27);

        public static string LoadString534() => 
            StringCache[534] ?? DecodeAndCache(534, 16848, 21);

        /// <summary>
        /// 16869 + 3 = 16872 for LoadString536. Index 538 passes 3 as well, starting at 16913.
        /// </summary>
        public static string LoadString535() => 
            StringCache[535] ?? DecodeAndCache(535, 16869, 3);

        public static string LoadString536() => 
            StringCache[536] ?? DecodeAndCache(536, 16872, 29);

        public static string LoadString537() => 
            StringCache[537] ?? DecodeAndCache(537, 16901, 12);

        public static string LoadString538() => 
            StringCache[538] ?? DecodeAndCache(538, 16913, 3);

        public static string LoadString539() => 
            StringCache[539] ?? DecodeAndCache(539, 16916, 18);

        /// <summary>
        /// 16934 + 93 = 17027. Index 558 passes the same 93, starting from 17834.
        /// </summary>
        public static string LoadString540() => 
            StringCache[540] ?? DecodeAndCache(540, 16934, 93);

        public static string LoadString541() => 
            StringCache[541] ?? DecodeAndCache(541, 17027, 65);

        public static string LoadString542() => 
            StringCache[542] ?? DecodeAndCache(542, 17092, 56);

        public static string LoadString543() => 
            StringCache[543] ?? DecodeAndCache(543, 17148, 27);

        public static string LoadString544() => 
            StringCache[544] ?? DecodeAndCache(544, 17175, 69);

        public static string LoadString545() => 
            StringCache[545] ?? DecodeAndCache(545, 17244, 18);

        /// <summary>
        /// 17262 + 105 = 17367. The width 105 returns at index 564, starting at 18208.
        /// </summary>
        public static string LoadString546() => 
            StringCache[546] ?? DecodeAndCache(546, 17262, 105);

        public static string LoadString547() => 
            StringCache[547] ?? DecodeAndCache(547, 17367, 24);

        public static string LoadString548() => 
            StringCache[548] ?? DecodeAndCache(548, 17391, 65);

        /// <summary>
        /// 17456 + 151 = 17607 for LoadString550.
        /// </summary>
        public static string LoadString549() => 
            StringCache[549] ?? DecodeAndCache(549, 17456, 151);

        public static string LoadString550() => 
            StringCache[550] ?? DecodeAndCache(550, 17607, 15);

        public static string LoadString551() => 
            StringCache[551] ?? DecodeAndCache(551, 17622, 61);

        public static string LoadString552() => 
            StringCache[552] ?? DecodeAndCache(552, 17683, 18);

        public static string LoadString553() => 
            StringCache[553] ?? DecodeAndCache(553, 17701, 20);

        public static string LoadString554() => 
            StringCache[554] ?? DecodeAndCache(554, 17721, 22);

        public static string LoadString555() => 
            StringCache[555] ?? DecodeAndCache(555, 17743, 28);

        public static string LoadString556() => 
            StringCache[556] ?? DecodeAndCache(556, 17771, 48);

        public static string LoadString557() => 
            StringCache[557] ?? DecodeAndCache(557, 17819, 15);

        public static string LoadString558() => 
            StringCache[558] ?? DecodeAndCache(558, 17834, 93);

        public static string LoadString559() => 
            StringCache[559] ?? DecodeAndCache(559, 17927, 21);

        /// <summary>
        /// 17948 + 138 = 18086. Index 611 repeats 138, starting from 20089.
        /// </summary>
        public static string LoadString560() => 
            StringCache[560] ?? DecodeAndCache(560, 17948, 138);

        public static string LoadString561() => 
            StringCache[561] ?? DecodeAndCache(561, 18086, 12);

        public static string LoadString562() => 
            StringCache[562] ?? DecodeAndCache(562, 18098, 95);

        public static string LoadString563() => 
            StringCache[563] ?? DecodeAndCache(563, 18193, 15);

        public static string LoadString564() => 
            StringCache[564] ?? DecodeAndCache(564, 18208, 105);

        public static string LoadString565() => 
            StringCache[565] ?? DecodeAndCache(565, 18313, 12);

        public static string LoadString566() => 
            StringCache[566] ?? DecodeAndCache(566, 18325, 18);

        public static string LoadString567() => 
            StringCache[567] ?? DecodeAndCache(567, 18343, 15);

        /// <summary>
        /// 18358 + 108 = 18466. The same third argument, 108, appears at 621 and 790.
        /// </summary>
        public static string LoadString568() => 
            StringCache[568] ?? DecodeAndCache(568, 18358, 108);

        public static string LoadString569() => 
            StringCache[569] ?? DecodeAndCache(569, 18466, 18);

        public static string LoadString570() => 
            StringCache[570] ?? DecodeAndCache(570, 18484, 15);

        /// <summary>
        /// 18499 + 129 = 18628, with the same width as index 475 but a different start.
        /// </summary>
        public static string LoadString571() => 
            StringCache[571] ?? DecodeAndCache(571, 18499, 129);

        public static string LoadString572() => 
            StringCache[572] ?? DecodeAndCache(572, 18628, 15);

        public static string LoadString573() => 
            StringCache[573] ?? DecodeAndCache(573, 18643, 18);

        public static string LoadString574() => 
            StringCache[574] ?? DecodeAndCache(574, 18661, 18);

        public static string LoadString575() => 
            StringCache[575] ?? DecodeAndCache(575, 18679, 16);

        public static string LoadString576() => 
            StringCache[576] ?? DecodeAndCache(576, 18695, 12);

        /// <summary>
        /// 18707 + 96 = 18803 for LoadString578.
        /// </summary>
        public static string LoadString577() => 
            StringCache[577] ?? DecodeAndCache(577, 18707, 96);

        public static string LoadString578() => 
            StringCache[578] ?? DecodeAndCache(578, 18803, 21);

        public static string LoadString579() => 
            StringCache[579] ?? DecodeAndCache(579, 18824, 12);

        /// <summary>
        /// 18836 + 114 = 18950 for LoadString581.
        /// </summary>
        public static string LoadString580() => 
            StringCache[580] ?? DecodeAndCache(580, 18836, 114);

        public static string LoadString581() => 
            StringCache[581] ?? DecodeAndCache(581, 18950, 13);

        public static string LoadString582() => 
            StringCache[582] ?? DecodeAndCache(582, 18963, 89);

        public static string LoadString583() => 
            StringCache[583] ?? DecodeAndCache(583, 19052, 13);

        public static string LoadString584() => 
            StringCache[584] ?? DecodeAndCache(584, 19065, 13);

        public static string LoadString585() => 
            StringCache[585] ?? DecodeAndCache(585, 19078, 76);

        public static string LoadString586() => 
            StringCache[586] ?? DecodeAndCache(586, 19154, 16);

        public static string LoadString587() => 
            StringCache[587] ?? DecodeAndCache(587, 19170, 18);

        public static string LoadString588() => 
            StringCache[588] ?? DecodeAndCache(588, 19188, 15);

        /// <summary>
        /// 19203 + 126 = 19329. Index 784 passes 126 too, starting from 24272.
        /// </summary>
        public static string LoadString589() => 
            StringCache[589] ?? DecodeAndCache(589, 19203, 126);

        public static string LoadString590() => 
            StringCache[590] ?? DecodeAndCache(590, 19329, 18);

        public static string LoadString591() => 
            StringCache[591] ?? DecodeAndCache(591, 19347, 15);

        public static string LoadString592() => 
            StringCache[592] ?? DecodeAndCache(592, 19362, 63);

        public static string LoadString593() => 
            StringCache[593] ?? DecodeAndCache(593, 19425, 12);

        public static string LoadString594() => 
            StringCache[594] ?? DecodeAndCache(594, 19437, 12);

        public static string LoadString595() => 
            StringCache[595] ?? DecodeAndCache(595, 19449, 84);

        public static string LoadString596() => 
            StringCache[596] ?? DecodeAndCache(596, 19533, 15);

        public static string LoadString597() => 
            StringCache[597] ?? DecodeAndCache(597, 19548, 27);

        public static string LoadString598() => 
            StringCache[598] ?? DecodeAndCache(598, 19575, 15);

        public static string LoadString599() => 
            StringCache[599] ?? DecodeAndCache(599, 19590, 90);

        /// <summary>
        /// By index 600 the chain has advanced 19680 − 12883 = 6797 over 164 accessors. Indexes
        /// 600, 601 and 602 each pass 15, giving starts of 19680, 19695 and 19710, then 19725 for
        /// LoadString603.
        /// </summary>
        public static string LoadString600() => 
            StringCache[600] ?? DecodeAndCache(600, 19680, 15);

        public static string LoadString601() => 
            StringCache[601] ?? DecodeAndCache(601, 19695, 15);

        public static string LoadString602() => 
            StringCache[602] ?? DecodeAndCache(602, 19710, 15);

        public static string LoadString603() => 
            StringCache[603] ?? DecodeAndCache(603, 19725, 12);

        public static string LoadString604() => 
            StringCache[604] ?? DecodeAndCache(604, 19737, 16);

        public static string LoadString605() => 
            StringCache[605] ?? DecodeAndCache(605, 19753, 25);

        public static string LoadString606() => 
            StringCache[606] ?? DecodeAndCache(606, 19778, 24);

        /// <summary>
        /// 19802 + 116 = 19918 for LoadString608.
        /// </summary>
        public static string LoadString607() => 
            StringCache[607] ?? DecodeAndCache(607, 19802, 116);

        public static string LoadString608() => 
            StringCache[608] ?? DecodeAndCache(608, 19918, 15);

        /// <summary>
        /// Wide and narrow entries alternate across 609 through 613, with third arguments 141, 15,
        /// 138, 15 and 141. The starts move 19933, 20074, 20089, 20227, 20242, and reach 20383 for
        /// LoadString614.
        /// </summary>
        public static string LoadString609() => 
            StringCache[609] ?? DecodeAndCache(609, 19933, 141);

        public static string LoadString610() => 
            StringCache[610] ?? DecodeAndCache(610, 20074, 15);

        public static string LoadString611() => 
            StringCache[611] ?? DecodeAndCache(611, 20089, 138);

        public static string LoadString612() => 
            StringCache[612] ?? DecodeAndCache(612, 20227, 15);

        public static string LoadString613() => 
            StringCache[613] ?? DecodeAndCache(613, 20242, 141);

        public static string LoadString614() => 
            StringCache[614] ?? DecodeAndCache(614, 20383, 18);

        /// <summary>
        /// 20401 + 192 = 20593 for LoadString616.
        /// </summary>
        public static string LoadString615() => 
            StringCache[615] ?? DecodeAndCache(615, 20401, 192);

        public static string LoadString616() => 
            StringCache[616] ?? DecodeAndCache(616, 20593, 21);

        /// <summary>
        /// The third argument 102 occurs here and at 623, 650 and 777. 20614 + 102 = 20716 for
        /// LoadString618.
        /// </summary>
        public static string LoadString617() => 
            StringCache[617] ?? DecodeAndCache(617, 20614, 102);

        public static string LoadString618() => 
            StringCache[618] ?? DecodeAndCache(618, 20716, 12);

        public static string LoadString619() => 
            StringCache[619] ?? DecodeAndCache(619, 20728, 72);

        public static string LoadString620() => 
            StringCache[620] ?? DecodeAndCache(620, 20800, 12);

        public static string LoadString621() => 
            StringCache[621] ?? DecodeAndCache(621, 20812, 108);

        public static string LoadString622() => 
            StringCache[622] ?? DecodeAndCache(622, 20920, 27);

        public static string LoadString623() => 
            StringCache[623] ?? DecodeAndCache(623, 20947, 102);

        public static string LoadString624() => 
            StringCache[624] ?? DecodeAndCache(624, 21049, 15);

        /// <summary>
        /// 220 is the widest value in the 600s. 21064 + 220 = 21284, which LoadString626 takes.
        /// </summary>
        public static string LoadString625() => 
            StringCache[625] ?? DecodeAndCache(625, 21064, 220);

        public static string LoadString626() => 
            StringCache[626] ?? DecodeAndCache(626, 21284, 21);

        public static string LoadString627() => 
            StringCache[627] ?? DecodeAndCache(627, 21305, 10);

        public static string LoadString628() => 
            StringCache[628] ?? DecodeAndCache(628, 21315, 12);

        public static string LoadString629() => 
            StringCache[629] ?? DecodeAndCache(629, 21327, 12);

        public static string LoadString630() => 
            StringCache[630] ?? DecodeAndCache(630, 21339, 45);

        public static string LoadString631() => 
            StringCache[631] ?? DecodeAndCache(631, 21384, 18);

        public static string LoadString632() => 
            StringCache[632] ?? DecodeAndCache(632, 21402, 19);

        public static string LoadString633() => 
            StringCache[633] ?? DecodeAndCache(633, 21421, 12);

        public static string LoadString634() => 
            StringCache[634] ?? DecodeAndCache(634, 21433, 12);

        public static string LoadString635() => 
            StringCache[635] ?? DecodeAndCache(635, 21445, 18);

        public static string LoadString636() => 
            StringCache[636] ?? DecodeAndCache(636, 21463, 9);

        public static string LoadString637() => 
            StringCache[637] ?? DecodeAndCache(637, 21472, 12);

        public static string LoadString638() => 
            StringCache[638] ?? DecodeAndCache(638, 21484, 12);

        public static string LoadString639() => 
            StringCache[639] ?? DecodeAndCache(639, 21496, 10);

        public static string LoadString640() => 
            StringCache[640] ?? DecodeAndCache(640, 21506, 18);

        /// <summary>
        /// Indexes 641 through 644 pass 5, 6, 7 and 6. The starts go 21524, 21529, 21535, 21542,
        /// and reach 21548 for LoadString645.
        /// </summary>
        public static string LoadString641() => 
            StringCache[641] ?? DecodeAndCache(641, 21524, 5);

        public static string LoadString642() => 
            StringCache[642] ?? DecodeAndCache(642, 21529, 6);

        public static string LoadString643() => 
            StringCache[643] ?? DecodeAndCache(643, 21535, 7);

        public static string LoadString644() => 
            StringCache[644] ?? DecodeAndCache(644, 21542, 6);

        public static string LoadString645() => 
            StringCache[645] ?? DecodeAndCache(645, 21548, 24);

        public static string LoadString646() => 
            StringCache[646] ?? DecodeAndCache(646, 21572, 25);

        public static string LoadString647() => 
            StringCache[647] ?? DecodeAndCache(647, 21597, 21);

        public static string LoadString648() => 
            StringCache[648] ?? DecodeAndCache(648, 21618, 48);

        public static string LoadString649() => 
            StringCache[649] ?? DecodeAndCache(649, 21666, 12);

        public static string LoadString650() => 
            StringCache[650] ?? DecodeAndCache(650, 21678, 102);

        public static string LoadString651() => 
            StringCache[651] ?? DecodeAndCache(651, 21780, 15);

        /// <summary>
        /// 21795 + 57 = 21852 for LoadString653.
        /// </summary>
        public static string LoadString652() => 
            StringCache[652] ?? DecodeAndCache(652, 21795, 57);

        public static string LoadString653() => 
            StringCache[653] ?? DecodeAndCache(653, 21852, 12);

        public static string LoadString654() => 
            StringCache[654] ?? DecodeAndCache(654, 21864, 9);

        public static string LoadString655() => 
            StringCache[655] ?? DecodeAndCache(655, 21873, 12);

        public static string LoadString656() => 
            StringCache[656] ?? DecodeAndCache(656, 21885, 52);

        public static string LoadString657() => 
            StringCache[657] ?? DecodeAndCache(657, 21937, 39);

        public static string LoadString658() => 
            StringCache[658] ?? DecodeAndCache(658, 21976, 12);

        /// <summary>
        /// 21988 + 81 = 22069 for LoadString660.
        /// </summary>
        public static string LoadString659() => 
            StringCache[659] ?? DecodeAndCache(659, 21988, 81);

        public static string LoadString660() => 
            StringCache[660] ?? DecodeAndCache(660, 22069, 43);

        public static string LoadString661() => 
            StringCache[661] ?? DecodeAndCache(661, 22112, 48);

        public static string LoadString662() => 
            StringCache[662] ?? DecodeAndCache(662, 22160, 12);

        public static string LoadString663() => 
            StringCache[663] ?? DecodeAndCache(663, 22172, 12);

        public static string LoadString664() => 
            StringCache[664] ?? DecodeAndCache(664, 22184, 15);

        public static string LoadString665() => 
            StringCache[665] ?? DecodeAndCache(665, 22199, 10);

        public static string LoadString666() => 
            StringCache[666] ?? DecodeAndCache(666, 22209, 27);

        public static string LoadString667() => 
            StringCache[667] ?? DecodeAndCache(667, 22236, 15);

        public static string LoadString668() => 
            StringCache[668] ?? DecodeAndCache(668, 22251, 6);

        public static string LoadString669() => 
            StringCache[669] ?? DecodeAndCache(669, 22257, 6);

        public static string LoadString670() => 
            StringCache[670] ?? DecodeAndCache(670, 22263, 9);

        /// <summary>
        /// 22272 + 51 = 22323 for LoadString672.
        /// </summary>
        public static string LoadString671() => 
            StringCache[671] ?? DecodeAndCache(671, 22272, 51);

        public static string LoadString672() => 
            StringCache[672] ?? DecodeAndCache(672, 22323, 34);

        public static string LoadString673() => 
            StringCache[673] ?? DecodeAndCache(673, 22357, 49);

        public static string LoadString674() => 
            StringCache[674] ?? DecodeAndCache(674, 22406, 21);

        /// <summary>
        /// 22427 + 69 = 22496. The width 69 matches indexes 436, 544 and 852.
        /// </summary>
        public static string LoadString675() => 
            StringCache[675] ?? DecodeAndCache(675, 22427, 69);

        public static string LoadString676() => 
            StringCache[676] ?? DecodeAndCache(676, 22496, 7);

        /// <summary>
        /// 1 is the smallest third argument in the file, here and again at 683. 22503 + 1 = 22504,
        /// so LoadString678 starts just one position later.
        /// </summary>
        public static string LoadString677() => 
            StringCache[677] ?? DecodeAndCache(677, 22503, 1);

        public static string LoadString678() => 
            StringCache[678] ?? DecodeAndCache(678, 22504, 10);

        public static string LoadString679() => 
            StringCache[679] ?? DecodeAndCache(679, 22514, 53);

        public static string LoadString680() => 
            StringCache[680] ?? DecodeAndCache(680, 22567, 27);

        public static string LoadString681() => 
            StringCache[681] ?? DecodeAndCache(681, 22594, 45);

        public static string LoadString682() => 
            StringCache[682] ?? DecodeAndCache(682, 22639, 15);

        /// <summary>
        /// Four tiny entries follow one another: 683 through 686 pass 1, 2, 5 and 3. The starts go
        /// 22654, 22655, 22657, 22662, then 22665 for LoadString687.
        /// </summary>
        public static string LoadString683() => 
            StringCache[683] ?? DecodeAndCache(683, 22654, 1);

        public static string LoadString684() => 
            StringCache[684] ?? DecodeAndCache(684, 22655, 2);

        public static string LoadString685() => 
            StringCache[685] ?? DecodeAndCache(685, 22657, 5);

        public static string LoadString686() => 
            StringCache[686] ?? DecodeAndCache(686, 22662, 3);

        public static string LoadString687() => 
            StringCache[687] ?? DecodeAndCache(687, 22665, 36);

        public static string LoadString688() => 
            StringCache[688] ?? DecodeAndCache(688, 22701, 15);

        /// <summary>
        /// 22716 + 2 = 22718 for LoadString690.
        /// </summary>
        public static string LoadString689() => 
            StringCache[689] ?? DecodeAndCache(689, 22716, 2);

        public static string LoadString690() => 
            StringCache[690] ?? DecodeAndCache(690, 22718, 15);

        public static string LoadString691() => 
            StringCache[691] ?? DecodeAndCache(691, 22733, 21);

        public static string LoadString692() => 
            StringCache[692] ?? DecodeAndCache(692, 22754, 16);

        public static string LoadString693() => 
            StringCache[693] ?? DecodeAndCache(693, 22770, 17);

        public static string LoadString694() => 
            StringCache[694] ?? DecodeAndCache(694, 22787, 23);

        public static string LoadString695() => 
            StringCache[695] ?? DecodeAndCache(695, 22810, 23);

        public static string LoadString696() => 
            StringCache[696] ?? DecodeAndCache(696, 22833, 28);

        public static string LoadString697() => 
            StringCache[697] ?? DecodeAndCache(697, 22861, 18);

        public static string LoadString698() => 
            StringCache[698] ?? DecodeAndCache(698, 22879, 11);

        public static string LoadString699() => 
            StringCache[699] ?? DecodeAndCache(699, 22890, 6);

        /// <summary>
        /// By index 700 the chain has advanced 22896 − 12883 = 10013 over 264 accessors. This
        /// entry's 6 gives 22902 for LoadString701.
        /// </summary>
        public static string LoadString700() => 
            StringCache[700] ?? DecodeAndCache(700, 22896, 6);

        public static string LoadString701() => 
            StringCache[701] ?? DecodeAndCache(701, 22902, 8);

        /// <summary>
        /// Indexes 702, 704, 706 and 708 each pass 5, with 9, 12 and 6 in between. The chain goes
        /// 22910, 22915, 22924, 22929, 22941, 22946, 22952, and reaches 22957.
        /// </summary>
        public static string LoadString702() => 
            StringCache[702] ?? DecodeAndCache(702, 22910, 5);

        public static string LoadString703() => 
            StringCache[703] ?? DecodeAndCache(703, 22915, 9);

        public static string LoadString704() => 
            StringCache[704] ?? DecodeAndCache(704, 22924, 5);

        public static string LoadString705() => 
            StringCache[705] ?? DecodeAndCache(705, 22929, 12);

        public static string LoadString706() => 
            StringCache[706] ?? DecodeAndCache(706, 22941, 5);

        public static string LoadString707() => 
            StringCache[707] ?? DecodeAndCache(707, 22946, 6);

        public static string LoadString708() => 
            StringCache[708] ?? DecodeAndCache(708, 22952, 5);

        public static string LoadString709() => 
            StringCache[709] ?? DecodeAndCache(709, 22957, 15);

        public static string LoadString710() => 
            StringCache[710] ?? DecodeAndCache(710, 22972, 24);

        public static string LoadString711() => 
            StringCache[711] ?? DecodeAndCache(711, 22996, 21);

        public static string LoadString712() => 
            StringCache[712] ?? DecodeAndCache(712, 23017, 6);

        public static string LoadString713() => 
            StringCache[713] ?? DecodeAndCache(713, 23023, 6);

        public static string LoadString714() => 
            StringCache[714] ?? DecodeAndCache(714, 23029, 12);

        public static string LoadString715() => 
            StringCache[715] ?? DecodeAndCache(715, 23041, 12);

        public static string LoadString716() => 
            StringCache[716] ?? DecodeAndCache(716, 23053, 27);

        public static string LoadString717() => 
            StringCache[717] ?? DecodeAndCache(717, 23080, 25);

        public static string LoadString718() => 
            StringCache[718] ?? DecodeAndCache(718, 23105, 27);

        public static string LoadString719() => 
            StringCache[719] ?? DecodeAndCache(719, 23132, 18);

        public static string LoadString720() => 
            StringCache[720] ?? DecodeAndCache(720, 23150, 21);

        public static string LoadString721() => 
            StringCache[721] ?? DecodeAndCache(721, 23171, 21);

        public static string LoadString722() => 
            StringCache[722] ?? DecodeAndCache(722, 23192, 24);

        /// <summary>
        /// 23216 + 27 = 23243 for LoadString724.
        /// </summary>
        public static string LoadString723() => 
            StringCache[723] ?? DecodeAndCache(723, 23216, 27);

        public static string LoadString724() => 
            StringCache[724] ?? DecodeAndCache(724, 23243, 33);

        public static string LoadString725() => 
            StringCache[725] ?? DecodeAndCache(725, 23276, 12);

        public static string LoadString726() => 
            StringCache[726] ?? DecodeAndCache(726, 23288, 12);

        public static string LoadString727() => 
            StringCache[727] ?? DecodeAndCache(727, 23300, 12);

        /// <summary>
        /// 23312 + 48 = 23360 for LoadString729.
        /// </summary>
        public static string LoadString728() => 
            StringCache[728] ?? DecodeAndCache(728, 23312, 48);

        public static string LoadString729() => 
            StringCache[729] ?? DecodeAndCache(729, 23360, 6);

        public static string LoadString730() => 
            StringCache[730] ?? DecodeAndCache(730, 23366, 6);

        public static string LoadString731() => 
            StringCache[731] ?? DecodeAndCache(731, 23372, 18);

        public static string LoadString732() => 
            StringCache[732] ?? DecodeAndCache(732, 23390, 24);

        public static string LoadString733() => 
            StringCache[733] ?? DecodeAndCache(733, 23414, 24);

        public static string LoadString734() => 
            StringCache[734] ?? DecodeAndCache(734, 23438, 12);

        public static string LoadString735() => 
            StringCache[735] ?? DecodeAndCache(735, 23450, 10);

        public static string LoadString736() => 
            StringCache[736] ?? DecodeAndCache(736, 23460, 12);

        public static string LoadString737() => 
            StringCache[737] ?? DecodeAndCache(737, 23472, 9);

        public static string LoadString738() => 
            StringCache[738] ?? DecodeAndCache(738, 23481, 9);

        public static string LoadString739() => 
            StringCache[739] ?? DecodeAndCache(739, 23490, 18);

        public static string LoadString740() => 
            StringCache[740] ?? DecodeAndCache(740, 23508, 12);

        public static string LoadString741() => 
            StringCache[741] ?? DecodeAndCache(741, 23520, 24);

        public static string LoadString742() => 
            StringCache[742] ?? DecodeAndCache(742, 23544, 12);

        public static string LoadString743() => 
            StringCache[743] ?? DecodeAndCache(743, 23556, 12);

        public static string LoadString744() => 
            StringCache[744] ?? DecodeAndCache(744, 23568, 34);

        public static string LoadString745() => 
            StringCache[745] ?? DecodeAndCache(745, 23602, 10);

        public static string LoadString746() => 
            StringCache[746] ?? DecodeAndCache(746, 23612, 18);

        public static string LoadString747() => 
            StringCache[747] ?? DecodeAndCache(747, 23630, 12);

        public static string LoadString748() => 
            StringCache[748] ?? DecodeAndCache(748, 23642, 12);

        public static string LoadString749() => 
            StringCache[749] ?? DecodeAndCache(749, 23654, 11);

        public static string LoadString750() => 
            StringCache[750] ?? DecodeAndCache(750, 23665, 11);

        public static string LoadString751() => 
            StringCache[751] ?? DecodeAndCache(751, 23676, 16);

        public static string LoadString752() => 
            StringCache[752] ?? DecodeAndCache(752, 23692, 12);

        public static string LoadString753() => 
            StringCache[753] ?? DecodeAndCache(753, 23704, 18);

        public static string LoadString754() => 
            StringCache[754] ?? DecodeAndCache(754, 23722, 12);

        /// <summary>
        /// Indexes 754 through 758 all pass 12, so five equal steps take the start from 23722 to
        /// 23722 + 60 = 23782 for LoadString759.
        /// </summary>
        public static string LoadString755() => 
            StringCache[755] ?? DecodeAndCache(755, 23734, 12);

        public static string LoadString756() => 
            StringCache[756] ?? DecodeAndCache(756, 23746, 12);

        public static string LoadString757() => 
            StringCache[757] ?? DecodeAndCache(757, 23758, 12);

        public static string LoadString758() => 
            StringCache[758] ?? DecodeAndCache(758, 23770, 12);

        public static string LoadString759() => 
            StringCache[759] ?? DecodeAndCache(759, 23782, 15);

        public static string LoadString760() => 
            StringCache[760] ?? DecodeAndCache(760, 23797, 18);

        public static string LoadString761() => 
            StringCache[761] ?? DecodeAndCache(761, 23815, 12);

        public static string LoadString762() => 
            StringCache[762] ?? DecodeAndCache(762, 23827, 15);

        public static string LoadString763() => 
            StringCache[763] ?? DecodeAndCache(763, 23842, 19);

        public static string LoadString764() => 
            StringCache[764] ?? DecodeAndCache(764, 23861, 16);

        public static string LoadString765() => 
            StringCache[765] ?? DecodeAndCache(765, 23877, 16);

        public static string LoadString766() => 
            StringCache[766] ?? DecodeAndCache(766, 23893, 12);

        public static string LoadString767() => 
            StringCache[767] ?? DecodeAndCache(767, 23905, 12);

        public static string LoadString768() => 
            StringCache[768] ?? DecodeAndCache(768, 23917, 12);

        public static string LoadString769() => 
            StringCache[769] ?? DecodeAndCache(769, 23929, 18);

        public static string LoadString770() => 
            StringCache[770] ?? DecodeAndCache(770, 23947, 12);

        public static string LoadString771() => 
            StringCache[771] ?? DecodeAndCache(771, 23959, 15);

        public static string LoadString772() => 
            StringCache[772] ?? DecodeAndCache(772, 23974, 12);

        public static string LoadString773() => 
            StringCache[773] ?? DecodeAndCache(773, 23986, 21);

        public static string LoadString774() => 
            StringCache[774] ?? DecodeAndCache(774, 24007, 24);

        /// <summary>
        /// 24031 + 52 = 24083 for LoadString776.
        /// </summary>
        public static string LoadString775() => 
            StringCache[775] ?? DecodeAndCache(775, 24031, 52);

        public static string LoadString776() => 
            StringCache[776] ?? DecodeAndCache(776, 24083, 12);

        /// <summary>
        /// 24095 + 102 = 24197 for LoadString778.
        /// </summary>
        public static string LoadString777() => 
            StringCache[777] ?? DecodeAndCache(777, 24095, 102);

        public static string LoadString778() => 
            StringCache[778] ?? DecodeAndCache(778, 24197, 12);

        public static string LoadString779() => 
            StringCache[779] ?? DecodeAndCache(779, 24209, 12);

        public static string LoadString780() => 
            StringCache[780] ?? DecodeAndCache(780, 24221, 12);

        /// <summary>
        /// Indexes 778 through 782 repeat the width 12 five times, moving from 24197 to 24257. That
        /// is the same 60-position span as the run at 754 through 758.
        /// </summary>
        public static string LoadString781() => 
            StringCache[781] ?? DecodeAndCache(781, 24233, 12);

        public static string LoadString782() => 
            StringCache[782] ?? DecodeAndCache(782, 24245, 12);

        public static string LoadString783() => 
            StringCache[783] ?? DecodeAndCache(783, 24257, 15);

        /// <summary>
        /// 24272 + 126 = 24398 for LoadString785.
        /// </summary>
        public static string LoadString784() => 
            StringCache[784] ?? DecodeAndCache(784, 24272, 126);

        public static string LoadString785() => 
            StringCache[785] ?? DecodeAndCache(785, 24398, 15);

        public static string LoadString786() => 
            StringCache[786] ?? DecodeAndCache(786, 24413, 12);

        public static string LoadString787() => 
            StringCache[787] ?? DecodeAndCache(787, 24425, 24);

        /// <summary>
        /// 24449 + 165 = 24614, the same width index 486 passes.
        /// </summary>
        public static string LoadString788() => 
            StringCache[788] ?? DecodeAndCache(788, 24449, 165);

        public static string LoadString789() => 
            StringCache[789] ?? DecodeAndCache(789, 24614, 15);

        /// <summary>
        /// 24629 + 108 = 24737 for LoadString791.
        /// </summary>
        public static string LoadString790() => 
            StringCache[790] ?? DecodeAndCache(790, 24629, 108);

        public static string LoadString791() => 
            StringCache[791] ?? DecodeAndCache(791, 24737, 18);

        public static string LoadString792() => 
            StringCache[792] ?? DecodeAndCache(792, 24755, 15);

        public static string LoadString793() => 
            StringCache[793] ?? DecodeAndCache(793, 24770, 6);

        public static string LoadString794() => 
            StringCache[794] ?? DecodeAndCache(794, 24776, 17);

        public static string LoadString795() => 
            StringCache[795] ?? DecodeAndCache(795, 24793, 17);

        public static string LoadString796() => 
            StringCache[796] ?? DecodeAndCache(796, 24810, 15);

        public static string LoadString797() => 
            StringCache[797] ?? DecodeAndCache(797, 24825, 12);

        public static string LoadString798() => 
            StringCache[798] ?? DecodeAndCache(798, 24837, 12);

        public static string LoadString799() => 
            StringCache[799] ?? DecodeAndCache(799, 24849, 12);

        /// <summary>
        /// By index 800 the chain has advanced 24861 − 12883 = 11978 over 364 accessors.
        /// </summary>
        public static string LoadString800() => 
            StringCache[800] ?? DecodeAndCache(800, 24861, 12);

        public static string LoadString801() => 
            StringCache[801] ?? DecodeAndCache(801, 24873, 33);

        public static string LoadString802() => 
            StringCache[802] ?? DecodeAndCache(802, 24906, 15);

        public static string LoadString803() => 
            StringCache[803] ?? DecodeAndCache(803, 24921, 6);

        public static string LoadString804() => 
            StringCache[804] ?? DecodeAndCache(804, 24927, 30);

        public static string LoadString805() => 
            StringCache[805] ?? DecodeAndCache(805, 24957, 24);

        /// <summary>
        /// 24981 + 194 = 25175. LoadString807 then adds its own 97 to reach 25272.
        /// </summary>
        public static string LoadString806() => 
            StringCache[806] ?? DecodeAndCache(806, 24981, 194);

        public static string LoadString807() => 
            StringCache[807] ?? DecodeAndCache(807, 25175, 97);

        public static string LoadString808() => 
            StringCache[808] ?? DecodeAndCache(808, 25272, 17);

        public static string LoadString809() => 
            StringCache[809] ?? DecodeAndCache(809, 25289, 21);

        public static string LoadString810() => 
            StringCache[810] ?? DecodeAndCache(810, 25310, 12);

        public static string LoadString811() => 
            StringCache[811] ?? DecodeAndCache(811, 25322, 12);

        public static string LoadString812() => 
            StringCache[812] ?? DecodeAndCache(812, 25334, 12);

        public static string LoadString813() => 
            StringCache[813] ?? DecodeAndCache(813, 25346, 18);

        /// <summary>
        /// 25364 + 87 = 25451 for LoadString815.
        /// </summary>
        public static string LoadString814() => 
            StringCache[814] ?? DecodeAndCache(814, 25364, 87);

        public static string LoadString815() => 
            StringCache[815] ?? DecodeAndCache(815, 25451, 24);

        public static string LoadString816() => 
            StringCache[816] ?? DecodeAndCache(816, 25475, 24);

        public static string LoadString817() => 
            StringCache[817] ?? DecodeAndCache(817, 25499, 33);

        public static string LoadString818() => 
            StringCache[818] ?? DecodeAndCache(818, 25532, 18);

        public static string LoadString819() => 
            StringCache[819] ?? DecodeAndCache(819, 25550, 12);

        public static string LoadString820() => 
            StringCache[820] ?? DecodeAndCache(820, 25562, 12);

        public static string LoadString821() => 
            StringCache[821] ?? DecodeAndCache(821, 25574, 12);

        public static string LoadString822() => 
            StringCache[822] ?? DecodeAndCache(822, 25586, 19);

        public static string LoadString823() => 
            StringCache[823] ?? DecodeAndCache(823, 25605, 19);

        /// <summary>
        /// Indexes 822, 823 and 824 each pass 19, so the starts go 25586, 25605, 25624, then 25643.
        /// </summary>
        public static string LoadString824() => 
            StringCache[824] ?? DecodeAndCache(824, 25624, 19);

        /// <summary>
        /// 240 is the second-largest third argument after index 504's 327. 25643 + 240 = 25883 for
        /// LoadString826.
        /// </summary>
        public static string LoadString825() => 
            StringCache[825] ?? DecodeAndCache(825, 25643, 240);

        public static string LoadString826() => 
            StringCache[826] ?? DecodeAndCache(826, 25883, 12);

        public static string LoadString827() => 
            StringCache[827] ?? DecodeAndCache(827, 25895, 18);

        public static string LoadString828() => 
            StringCache[828] ?? DecodeAndCache(828, 25913, 12);

        /// <summary>
        /// 25925 + 40 = 25965. The width 40 appears again on the final accessor.
        /// </summary>
        public static string LoadString829() => 
            StringCache[829] ?? DecodeAndCache(829, 25925, 40);

        public static string LoadString830() => 
            StringCache[830] ?? DecodeAndCache(830, 25965, 24);

        public static string LoadString831() => 
            StringCache[831] ?? DecodeAndCache(831, 25989, 28);

        public static string LoadString832() => 
            StringCache[832] ?? DecodeAndCache(832, 26017, 39);

        public static string LoadString833() => 
            StringCache[833] ?? DecodeAndCache(833, 26056, 34);

        public static string LoadString834() => 
            StringCache[834] ?? DecodeAndCache(834, 26090, 24);

        public static string LoadString835() => 
            StringCache[835] ?? DecodeAndCache(835, 26114, 15);

        public static string LoadString836() => 
            StringCache[836] ?? DecodeAndCache(836, 26129, 15);

        public static string LoadString837() => 
            StringCache[837] ?? DecodeAndCache(837, 26144, 10);

        public static string LoadString838() => 
            StringCache[838] ?? DecodeAndCache(838, 26154, 19);

        public static string LoadString839() => 
            StringCache[839] ?? DecodeAndCache(839, 26173, 4);

        public static string LoadString840() => 
            StringCache[840] ?? DecodeAndCache(840, 26177, 6);

        public static string LoadString841() => 
            StringCache[841] ?? DecodeAndCache(841, 26183, 12);

        public static string LoadString842() => 
            StringCache[842] ?? DecodeAndCache(842, 26195, 5);

        public static string LoadString843() => 
            StringCache[843] ?? DecodeAndCache(843, 26200, 6);

        public static string LoadString844() => 
            StringCache[844] ?? DecodeAndCache(844, 26206, 6);

        public static string LoadString845() => 
            StringCache[845] ?? DecodeAndCache(845, 26212, 30);

        /// <summary>
        /// 26242 + 3 = 26245 for LoadString847.
        /// </summary>
        public static string LoadString846() => 
            StringCache[846] ?? DecodeAndCache(846, 26242, 3);

        public static string LoadString847() => 
            StringCache[847] ?? DecodeAndCache(847, 26245, 12);

        public static string LoadString848() => 
            StringCache[848] ?? DecodeAndCache(848, 26257, 10);

        public static string LoadString849() => 
            StringCache[849] ?? DecodeAndCache(849, 26267, 12);

        public static string LoadString850() => 
            StringCache[850] ?? DecodeAndCache(850, 26279, 12);

        public static string LoadString851() => 
            StringCache[851] ?? DecodeAndCache(851, 26291, 18);

        /// <summary>
        /// 26309 + 69 = 26378 for LoadString853.
        /// </summary>
        public static string LoadString852() => 
            StringCache[852] ?? DecodeAndCache(852, 26309, 69);

        public static string LoadString853() => 
            StringCache[853] ?? DecodeAndCache(853, 26378, 8);

        public static string LoadString854() => 
            StringCache[854] ?? DecodeAndCache(854, 26386, 4);

        /// <summary>
        /// Indexes 854 and 855 each pass 4, so the starts go 26386, 26390, then 26394.
        /// </summary>
        public static string LoadString855() => 
            StringCache[855] ?? DecodeAndCache(855, 26390, 4);

        public static string LoadString856() => 
            StringCache[856] ?? DecodeAndCache(856, 26394, 49);

        /// <summary>
        /// 26443 + 56 = 26499, the same width index 542 uses.
        /// </summary>
        public static string LoadString857() => 
            StringCache[857] ?? DecodeAndCache(857, 26443, 56);

        public static string LoadString858() => 
            StringCache[858] ?? DecodeAndCache(858, 26499, 10);

        public static string LoadString859() => 
            StringCache[859] ?? DecodeAndCache(859, 26509, 10);

        public static string LoadString860() => 
            StringCache[860] ?? DecodeAndCache(860, 26519, 8);

        public static string LoadString861() => 
            StringCache[861] ?? DecodeAndCache(861, 26527, 9);

        public static string LoadString862() => 
            StringCache[862] ?? DecodeAndCache(862, 26536, 6);

        public static string LoadString863() => 
            StringCache[863] ?? DecodeAndCache(863, 26542, 6);

        public static string LoadString864() => 
            StringCache[864] ?? DecodeAndCache(864, 26548, 10);

        public static string LoadString865() => 
            StringCache[865] ?? DecodeAndCache(865, 26558, 7);

        public static string LoadString866() => 
            StringCache[866] ?? DecodeAndCache(866, 26565, 13);

        public static string LoadString867() => 
            StringCache[867] ?? DecodeAndCache(867, 26578, 19);

        public static string LoadString868() => 
            StringCache[868] ?? DecodeAndCache(868, 26597, 4);

        public static string LoadString869() => 
            StringCache[869] ?? DecodeAndCache(869, 26601, 7);

        /// <summary>
        /// 26608 + 22 = 26630, which the final accessor takes as its start.
        /// </summary>
        public static string LoadString870() => 
            StringCache[870] ?? DecodeAndCache(870, 26608, 22);

        /// <summary>
        /// This is the highest index read from StringCache. 26630 + 40 = 26670 closes the chain,
        /// and 26670 − 12883 = 13787 equals the sum of all 436 third arguments. An added
        /// LoadString872 that continued the chain would pass 26670 as its second argument.
        /// </summary>
        public static string LoadString871() => 
            StringCache[871] ?? DecodeAndCache(871, 26630, 40);
    }
}
