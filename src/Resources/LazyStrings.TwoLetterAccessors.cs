/*
 * Exposes 409 parameterless static accessors, each returning the string held in one slot of the
 * shared StringCache. Slots run from 1289 for Mu to 1697 for Qq, in declaration order. When a slot
 * reads null, the accessor returns the result of DecodeAndCache instead, passing that same slot
 * number and two more integers, called here the start and the span. Nothing in these accessors
 * writes to StringCache, so whether a later call finds the slot filled depends on DecodeAndCache.
 * Across consecutive accessors the ranges sit end to end: each start equals the previous start
 * plus the previous span. Together they cover 35495 up to 45766 with no gap and no overlap.
 */
namespace Resources;

internal partial class LazyStrings
{
    /// <summary>
    /// Reads slot 1289 and returns it unchanged when it is non-null, so DecodeAndCache runs only
    /// when the slot is null. That call passes the same number, 1289, as its first argument, which
    /// keeps the lookup and the fallback tied to one entry. If DecodeAndCache returns null, this
    /// accessor returns null too, and the next call tries again.
    /// </summary>
    public static string Mu() => StringCache[1289] ?? DecodeAndCache(1289, 35495, 24);

    /// <summary>
    /// Shows the end-to-end layout: Mu starts at 35495 with span 24, and 35495 + 24 = 35519 is
    /// exactly this start. Adding this span of 6 gives 35525, where Mv begins.
    /// </summary>
    public static string MV() => StringCache[1290] ?? DecodeAndCache(1290, 35519, 6);

    /// <summary>
    /// Slot and start advance by different steps. The slot rises by one per accessor (1290 to
    /// 1291), while the start rises by the previous span (35519 + 6 = 35525).
    /// </summary>
    public static string Mv() => StringCache[1291] ?? DecodeAndCache(1291, 35525, 12);

    /// <summary>
    /// The right side of ?? is evaluated only when the left side is null, so while slot 1292 holds
    /// a string, DecodeAndCache is not called at all.
    /// </summary>
    public static string MW() => StringCache[1292] ?? DecodeAndCache(1292, 35537, 6);

    public static string Mw() => StringCache[1293] ?? DecodeAndCache(1293, 35543, 12);

    /// <summary>
    /// Nothing here locks. Two threads that both read slot 1294 as null can each call
    /// DecodeAndCache(1294, 35555, 12), and each gets whatever its own call returns.
    /// </summary>
    public static string MX() => StringCache[1294] ?? DecodeAndCache(1294, 35555, 12);

    public static string Mx() => StringCache[1295] ?? DecodeAndCache(1295, 35567, 8);

    public static string MY() => StringCache[1296] ?? DecodeAndCache(1296, 35575, 12);

    /// <summary>
    /// Span 18 from 35587 puts MZ at 35605; MZ's span of 15 then puts Mz at 35620.
    /// </summary>
    public static string My() => StringCache[1297] ?? DecodeAndCache(1297, 35587, 18);

    public static string MZ() => StringCache[1298] ?? DecodeAndCache(1298, 35605, 15);

    /// <summary>
    /// Last of the upper-case M accessors: 35620 + 12 = 35632 is where mA starts.
    /// </summary>
    public static string Mz() => StringCache[1299] ?? DecodeAndCache(1299, 35620, 12);

    /// <summary>
    /// Names switch to the lower-case m group here, but slots continue from 1299 to 1300 without a
    /// break. The slot follows declaration order, not the letters of the name.
    /// </summary>
    public static string mA() => StringCache[1300] ?? DecodeAndCache(1300, 35632, 10);

    public static string ma() => StringCache[1301] ?? DecodeAndCache(1301, 35642, 12);

    /// <summary>
    /// Carries the first wide span in this part, 106, so mb starts at 35654 + 106 = 35760. Changing
    /// either number here without moving every later start would leave a gap or an overlap next to
    /// mb.
    /// </summary>
    public static string mB() => StringCache[1302] ?? DecodeAndCache(1302, 35654, 106);

    public static string mb() => StringCache[1303] ?? DecodeAndCache(1303, 35760, 15);

    public static string mC() => StringCache[1304] ?? DecodeAndCache(1304, 35775, 11);

    /// <summary>
    /// Span 68 from 35786 ends at 35854, mD's start.
    /// </summary>
    public static string mc() => StringCache[1305] ?? DecodeAndCache(1305, 35786, 68);

    public static string mD() => StringCache[1306] ?? DecodeAndCache(1306, 35854, 23);

    public static string md() => StringCache[1307] ?? DecodeAndCache(1307, 35877, 49);

    public static string mE() => StringCache[1308] ?? DecodeAndCache(1308, 35926, 12);

    /// <summary>
    /// Span 119 is the widest among the lower-case m accessors; 35938 + 119 = 36057 is mF's start.
    /// </summary>
    public static string me() => StringCache[1309] ?? DecodeAndCache(1309, 35938, 119);

    /// <summary>
    /// mF and mf take spans 4 and 3: 36057 + 4 = 36061 and 36061 + 3 = 36064, which is mG's start.
    /// </summary>
    public static string mF() => StringCache[1310] ?? DecodeAndCache(1310, 36057, 4);

    public static string mf() => StringCache[1311] ?? DecodeAndCache(1311, 36061, 3);

    public static string mG() => StringCache[1312] ?? DecodeAndCache(1312, 36064, 9);

    public static string mg() => StringCache[1313] ?? DecodeAndCache(1313, 36073, 45);

    public static string mH() => StringCache[1314] ?? DecodeAndCache(1314, 36118, 36);

    public static string mh() => StringCache[1315] ?? DecodeAndCache(1315, 36154, 18);

    public static string mI() => StringCache[1316] ?? DecodeAndCache(1316, 36172, 33);

    /// <summary>
    /// Span 77 from 36205 reaches 36282, where mJ begins.
    /// </summary>
    public static string mi() => StringCache[1317] ?? DecodeAndCache(1317, 36205, 77);

    public static string mJ() => StringCache[1318] ?? DecodeAndCache(1318, 36282, 18);

    public static string mj() => StringCache[1319] ?? DecodeAndCache(1319, 36300, 46);

    /// <summary>
    /// Span 81 from 36346 reaches 36427, mk's start.
    /// </summary>
    public static string mK() => StringCache[1320] ?? DecodeAndCache(1320, 36346, 81);

    public static string mk() => StringCache[1321] ?? DecodeAndCache(1321, 36427, 38);

    public static string mL() => StringCache[1322] ?? DecodeAndCache(1322, 36465, 61);

    public static string ml() => StringCache[1323] ?? DecodeAndCache(1323, 36526, 12);

    public static string mM() => StringCache[1324] ?? DecodeAndCache(1324, 36538, 12);

    public static string mm() => StringCache[1325] ?? DecodeAndCache(1325, 36550, 24);

    public static string mN() => StringCache[1326] ?? DecodeAndCache(1326, 36574, 14);

    public static string mn() => StringCache[1327] ?? DecodeAndCache(1327, 36588, 12);

    public static string mO() => StringCache[1328] ?? DecodeAndCache(1328, 36600, 15);

    public static string mo() => StringCache[1329] ?? DecodeAndCache(1329, 36615, 18);

    public static string mP() => StringCache[1330] ?? DecodeAndCache(1330, 36633, 16);

    public static string mp() => StringCache[1331] ?? DecodeAndCache(1331, 36649, 10);

    /// <summary>
    /// Span 89 from 36659 reaches 36748, mq's start.
    /// </summary>
    public static string mQ() => StringCache[1332] ?? DecodeAndCache(1332, 36659, 89);

    public static string mq() => StringCache[1333] ?? DecodeAndCache(1333, 36748, 30);

    public static string mR() => StringCache[1334] ?? DecodeAndCache(1334, 36778, 6);

    public static string mr() => StringCache[1335] ?? DecodeAndCache(1335, 36784, 6);

    public static string mS() => StringCache[1336] ?? DecodeAndCache(1336, 36790, 9);

    public static string ms() => StringCache[1337] ?? DecodeAndCache(1337, 36799, 12);

    public static string mT() => StringCache[1338] ?? DecodeAndCache(1338, 36811, 22);

    public static string mt() => StringCache[1339] ?? DecodeAndCache(1339, 36833, 24);

    /// <summary>
    /// mU, mu, mV and mv each take span 6, so their starts step evenly: 36857, 36863, 36869, 36875.
    /// mW then starts at 36881.
    /// </summary>
    public static string mU() => StringCache[1340] ?? DecodeAndCache(1340, 36857, 6);

    public static string mu() => StringCache[1341] ?? DecodeAndCache(1341, 36863, 6);

    public static string mV() => StringCache[1342] ?? DecodeAndCache(1342, 36869, 6);

    public static string mv() => StringCache[1343] ?? DecodeAndCache(1343, 36875, 6);

    public static string mW() => StringCache[1344] ?? DecodeAndCache(1344, 36881, 12);

    public static string mw() => StringCache[1345] ?? DecodeAndCache(1345, 36893, 18);

    /// <summary>
    /// Spans here are short, 3 then 2 then 5: mX at 36911, mx at 36914, mY at 36916.
    /// </summary>
    public static string mX() => StringCache[1346] ?? DecodeAndCache(1346, 36911, 3);

    public static string mx() => StringCache[1347] ?? DecodeAndCache(1347, 36914, 2);

    public static string mY() => StringCache[1348] ?? DecodeAndCache(1348, 36916, 5);

    public static string my() => StringCache[1349] ?? DecodeAndCache(1349, 36921, 6);

    /// <summary>
    /// mZ and mz each span just 1, at 36927 and 36928. One-unit ranges follow the same rule, so the
    /// two sit side by side without overlapping.
    /// </summary>
    public static string mZ() => StringCache[1350] ?? DecodeAndCache(1350, 36927, 1);

    public static string mz() => StringCache[1351] ?? DecodeAndCache(1351, 36928, 1);

    /// <summary>
    /// Slot 1352 opens the upper-case N group. Its start, 36929, is mz's start 36928 plus its span
    /// of 1.
    /// </summary>
    public static string NA() => StringCache[1352] ?? DecodeAndCache(1352, 36929, 10);

    public static string Na() => StringCache[1353] ?? DecodeAndCache(1353, 36939, 4);

    /// <summary>
    /// NB, Nb, NC and Nc share span 12 at starts 36943, 36955, 36967 and 36979. Equal spans do not
    /// give equal ranges, because each start differs.
    /// </summary>
    public static string NB() => StringCache[1354] ?? DecodeAndCache(1354, 36943, 12);

    public static string Nb() => StringCache[1355] ?? DecodeAndCache(1355, 36955, 12);

    public static string NC() => StringCache[1356] ?? DecodeAndCache(1356, 36967, 12);

    public static string Nc() => StringCache[1357] ?? DecodeAndCache(1357, 36979, 12);

    public static string ND() => StringCache[1358] ?? DecodeAndCache(1358, 36991, 6);

    public static string Nd() => StringCache[1359] ?? DecodeAndCache(1359, 36997, 6);

    public static string NE() => StringCache[1360] ?? DecodeAndCache(1360, 37003, 6);

    /// <summary>
    /// Span 3 at 37009 places NF at 37012.
    /// </summary>
    public static string Ne() => StringCache[1361] ?? DecodeAndCache(1361, 37009, 3);

    public static string NF() => StringCache[1362] ?? DecodeAndCache(1362, 37012, 5);

    public static string Nf() => StringCache[1363] ?? DecodeAndCache(1363, 37017, 6);

    public static string NG() => StringCache[1364] ?? DecodeAndCache(1364, 37023, 6);

    public static string Ng() => StringCache[1365] ?? DecodeAndCache(1365, 37029, 6);

    public static string NH() => StringCache[1366] ?? DecodeAndCache(1366, 37035, 6);

    public static string Nh() => StringCache[1367] ?? DecodeAndCache(1367, 37041, 9);

    public static string NI() => StringCache[1368] ?? DecodeAndCache(1368, 37050, 6);

    public static string Ni() => StringCache[1369] ?? DecodeAndCache(1369, 37056, 9);

    public static string NJ() => StringCache[1370] ?? DecodeAndCache(1370, 37065, 9);

    /// <summary>
    /// Nj spans 1 at 37074, NK spans 3 from 37075, and Nk spans 1 at 37078.
    /// </summary>
    public static string Nj() => StringCache[1371] ?? DecodeAndCache(1371, 37074, 1);

    public static string NK() => StringCache[1372] ?? DecodeAndCache(1372, 37075, 3);

    public static string Nk() => StringCache[1373] ?? DecodeAndCache(1373, 37078, 1);

    /// <summary>
    /// NL through NN each span 2, with starts 37079, 37081, 37083, 37085 and 37087. Nn then begins
    /// at 37089.
    /// </summary>
    public static string NL() => StringCache[1374] ?? DecodeAndCache(1374, 37079, 2);

    public static string Nl() => StringCache[1375] ?? DecodeAndCache(1375, 37081, 2);

    public static string NM() => StringCache[1376] ?? DecodeAndCache(1376, 37083, 2);

    public static string Nm() => StringCache[1377] ?? DecodeAndCache(1377, 37085, 2);

    public static string NN() => StringCache[1378] ?? DecodeAndCache(1378, 37087, 2);

    public static string Nn() => StringCache[1379] ?? DecodeAndCache(1379, 37089, 3);

    public static string NO() => StringCache[1380] ?? DecodeAndCache(1380, 37092, 3);

    public static string No() => StringCache[1381] ?? DecodeAndCache(1381, 37095, 3);

    /// <summary>
    /// A span of 12 among short ones: 37098 + 12 = 37110 is Np's start.
    /// </summary>
    public static string NP() => StringCache[1382] ?? DecodeAndCache(1382, 37098, 12);

    public static string Np() => StringCache[1383] ?? DecodeAndCache(1383, 37110, 3);

    public static string NQ() => StringCache[1384] ?? DecodeAndCache(1384, 37113, 3);

    public static string Nq() => StringCache[1385] ?? DecodeAndCache(1385, 37116, 3);

    public static string NR() => StringCache[1386] ?? DecodeAndCache(1386, 37119, 3);

    public static string Nr() => StringCache[1387] ?? DecodeAndCache(1387, 37122, 6);

    public static string NS() => StringCache[1388] ?? DecodeAndCache(1388, 37128, 6);

    public static string Ns() => StringCache[1389] ?? DecodeAndCache(1389, 37134, 6);

    public static string NT() => StringCache[1390] ?? DecodeAndCache(1390, 37140, 4);

    public static string Nt() => StringCache[1391] ?? DecodeAndCache(1391, 37144, 6);

    public static string NU() => StringCache[1392] ?? DecodeAndCache(1392, 37150, 6);

    public static string Nu() => StringCache[1393] ?? DecodeAndCache(1393, 37156, 6);

    public static string NV() => StringCache[1394] ?? DecodeAndCache(1394, 37162, 4);

    public static string Nv() => StringCache[1395] ?? DecodeAndCache(1395, 37166, 4);

    public static string NW() => StringCache[1396] ?? DecodeAndCache(1396, 37170, 6);

    public static string Nw() => StringCache[1397] ?? DecodeAndCache(1397, 37176, 6);

    public static string NX() => StringCache[1398] ?? DecodeAndCache(1398, 37182, 6);

    public static string Nx() => StringCache[1399] ?? DecodeAndCache(1399, 37188, 4);

    public static string NY() => StringCache[1400] ?? DecodeAndCache(1400, 37192, 6);

    public static string Ny() => StringCache[1401] ?? DecodeAndCache(1401, 37198, 6);

    public static string NZ() => StringCache[1402] ?? DecodeAndCache(1402, 37204, 6);

    /// <summary>
    /// Last of the upper-case N accessors: 37210 + 4 = 37214 is nA's start.
    /// </summary>
    public static string Nz() => StringCache[1403] ?? DecodeAndCache(1403, 37210, 4);

    /// <summary>
    /// Slot 1404 opens the lower-case n group, still one past Nz's 1403.
    /// </summary>
    public static string nA() => StringCache[1404] ?? DecodeAndCache(1404, 37214, 9);

    public static string na() => StringCache[1405] ?? DecodeAndCache(1405, 37223, 4);

    public static string nB() => StringCache[1406] ?? DecodeAndCache(1406, 37227, 12);

    public static string nb() => StringCache[1407] ?? DecodeAndCache(1407, 37239, 12);

    public static string nC() => StringCache[1408] ?? DecodeAndCache(1408, 37251, 12);

    public static string nc() => StringCache[1409] ?? DecodeAndCache(1409, 37263, 15);

    /// <summary>
    /// nD, nd and nE all span 24, starting at 37278, 37302 and 37326. ne then begins at 37326 + 24
    /// = 37350.
    /// </summary>
    public static string nD() => StringCache[1410] ?? DecodeAndCache(1410, 37278, 24);

    public static string nd() => StringCache[1411] ?? DecodeAndCache(1411, 37302, 24);

    public static string nE() => StringCache[1412] ?? DecodeAndCache(1412, 37326, 24);

    public static string ne() => StringCache[1413] ?? DecodeAndCache(1413, 37350, 21);

    public static string nF() => StringCache[1414] ?? DecodeAndCache(1414, 37371, 25);

    public static string nf() => StringCache[1415] ?? DecodeAndCache(1415, 37396, 22);

    public static string nG() => StringCache[1416] ?? DecodeAndCache(1416, 37418, 25);

    public static string ng() => StringCache[1417] ?? DecodeAndCache(1417, 37443, 18);

    public static string nH() => StringCache[1418] ?? DecodeAndCache(1418, 37461, 24);

    public static string nh() => StringCache[1419] ?? DecodeAndCache(1419, 37485, 3);

    public static string nI() => StringCache[1420] ?? DecodeAndCache(1420, 37488, 17);

    /// <summary>
    /// Span 93 from 37505 reaches 37598, nJ's start.
    /// </summary>
    public static string ni() => StringCache[1421] ?? DecodeAndCache(1421, 37505, 93);

    public static string nJ() => StringCache[1422] ?? DecodeAndCache(1422, 37598, 3);

    public static string nj() => StringCache[1423] ?? DecodeAndCache(1423, 37601, 3);

    public static string nK() => StringCache[1424] ?? DecodeAndCache(1424, 37604, 24);

    public static string nk() => StringCache[1425] ?? DecodeAndCache(1425, 37628, 26);

    public static string nL() => StringCache[1426] ?? DecodeAndCache(1426, 37654, 12);

    public static string nl() => StringCache[1427] ?? DecodeAndCache(1427, 37666, 29);

    public static string nM() => StringCache[1428] ?? DecodeAndCache(1428, 37695, 12);

    public static string nm() => StringCache[1429] ?? DecodeAndCache(1429, 37707, 59);

    public static string nN() => StringCache[1430] ?? DecodeAndCache(1430, 37766, 24);

    /// <summary>
    /// nn and nO take spans 69 and 93: 37790 + 69 = 37859, and 37859 + 93 = 37952, which is no's
    /// start.
    /// </summary>
    public static string nn() => StringCache[1431] ?? DecodeAndCache(1431, 37790, 69);

    public static string nO() => StringCache[1432] ?? DecodeAndCache(1432, 37859, 93);

    public static string no() => StringCache[1433] ?? DecodeAndCache(1433, 37952, 12);

    public static string nP() => StringCache[1434] ?? DecodeAndCache(1434, 37964, 39);

    public static string np() => StringCache[1435] ?? DecodeAndCache(1435, 38003, 18);

    public static string nQ() => StringCache[1436] ?? DecodeAndCache(1436, 38021, 27);

    public static string nq() => StringCache[1437] ?? DecodeAndCache(1437, 38048, 10);

    public static string nR() => StringCache[1438] ?? DecodeAndCache(1438, 38058, 38);

    public static string nr() => StringCache[1439] ?? DecodeAndCache(1439, 38096, 21);

    public static string nS() => StringCache[1440] ?? DecodeAndCache(1440, 38117, 12);

    /// <summary>
    /// Span 95 from 38129 reaches 38224, nT's start.
    /// </summary>
    public static string ns() => StringCache[1441] ?? DecodeAndCache(1441, 38129, 95);

    public static string nT() => StringCache[1442] ?? DecodeAndCache(1442, 38224, 56);

    public static string nt() => StringCache[1443] ?? DecodeAndCache(1443, 38280, 33);

    public static string nU() => StringCache[1444] ?? DecodeAndCache(1444, 38313, 46);

    /// <summary>
    /// Span 85 from 38359 reaches 38444, nV's start.
    /// </summary>
    public static string nu() => StringCache[1445] ?? DecodeAndCache(1445, 38359, 85);

    public static string nV() => StringCache[1446] ?? DecodeAndCache(1446, 38444, 49);

    public static string nv() => StringCache[1447] ?? DecodeAndCache(1447, 38493, 34);

    public static string nW() => StringCache[1448] ?? DecodeAndCache(1448, 38527, 29);

    public static string nw() => StringCache[1449] ?? DecodeAndCache(1449, 38556, 22);

    public static string nX() => StringCache[1450] ?? DecodeAndCache(1450, 38578, 4);

    public static string nx() => StringCache[1451] ?? DecodeAndCache(1451, 38582, 7);

    public static string nY() => StringCache[1452] ?? DecodeAndCache(1452, 38589, 18);

    public static string ny() => StringCache[1453] ?? DecodeAndCache(1453, 38607, 10);

    public static string nZ() => StringCache[1454] ?? DecodeAndCache(1454, 38617, 48);

    /// <summary>
    /// Last of the lower-case n accessors: 38665 + 22 = 38687, where OA starts.
    /// </summary>
    public static string nz() => StringCache[1455] ?? DecodeAndCache(1455, 38665, 22);

    /// <summary>
    /// Slot 1456 opens the upper-case O group at start 38687.
    /// </summary>
    public static string OA() => StringCache[1456] ?? DecodeAndCache(1456, 38687, 16);

    public static string Oa() => StringCache[1457] ?? DecodeAndCache(1457, 38703, 7);

    public static string OB() => StringCache[1458] ?? DecodeAndCache(1458, 38710, 6);

    public static string Ob() => StringCache[1459] ?? DecodeAndCache(1459, 38716, 12);

    public static string OC() => StringCache[1460] ?? DecodeAndCache(1460, 38728, 6);

    public static string Oc() => StringCache[1461] ?? DecodeAndCache(1461, 38734, 17);

    public static string OD() => StringCache[1462] ?? DecodeAndCache(1462, 38751, 17);

    public static string Od() => StringCache[1463] ?? DecodeAndCache(1463, 38768, 3);

    /// <summary>
    /// OE spans only 1, at 38771, so Oe starts at 38772 with span 30.
    /// </summary>
    public static string OE() => StringCache[1464] ?? DecodeAndCache(1464, 38771, 1);

    public static string Oe() => StringCache[1465] ?? DecodeAndCache(1465, 38772, 30);

    public static string OF() => StringCache[1466] ?? DecodeAndCache(1466, 38802, 7);

    public static string Of() => StringCache[1467] ?? DecodeAndCache(1467, 38809, 23);

    public static string OG() => StringCache[1468] ?? DecodeAndCache(1468, 38832, 4);

    public static string Og() => StringCache[1469] ?? DecodeAndCache(1469, 38836, 15);

    public static string OH() => StringCache[1470] ?? DecodeAndCache(1470, 38851, 27);

    public static string Oh() => StringCache[1471] ?? DecodeAndCache(1471, 38878, 18);

    public static string OI() => StringCache[1472] ?? DecodeAndCache(1472, 38896, 24);

    public static string Oi() => StringCache[1473] ?? DecodeAndCache(1473, 38920, 37);

    public static string OJ() => StringCache[1474] ?? DecodeAndCache(1474, 38957, 16);

    public static string Oj() => StringCache[1475] ?? DecodeAndCache(1475, 38973, 24);

    public static string OK() => StringCache[1476] ?? DecodeAndCache(1476, 38997, 12);

    public static string Ok() => StringCache[1477] ?? DecodeAndCache(1477, 39009, 17);

    public static string OL() => StringCache[1478] ?? DecodeAndCache(1478, 39026, 17);

    public static string Ol() => StringCache[1479] ?? DecodeAndCache(1479, 39043, 16);

    public static string OM() => StringCache[1480] ?? DecodeAndCache(1480, 39059, 12);

    /// <summary>
    /// Span 64 from 39071 reaches 39135, ON's start.
    /// </summary>
    public static string Om() => StringCache[1481] ?? DecodeAndCache(1481, 39071, 64);

    public static string ON() => StringCache[1482] ?? DecodeAndCache(1482, 39135, 51);

    public static string On() => StringCache[1483] ?? DecodeAndCache(1483, 39186, 15);

    public static string OO() => StringCache[1484] ?? DecodeAndCache(1484, 39201, 69);

    public static string Oo() => StringCache[1485] ?? DecodeAndCache(1485, 39270, 52);

    public static string OP() => StringCache[1486] ?? DecodeAndCache(1486, 39322, 63);

    public static string Op() => StringCache[1487] ?? DecodeAndCache(1487, 39385, 62);

    public static string OQ() => StringCache[1488] ?? DecodeAndCache(1488, 39447, 44);

    /// <summary>
    /// Span 76 from 39491 reaches 39567, OR's start.
    /// </summary>
    public static string Oq() => StringCache[1489] ?? DecodeAndCache(1489, 39491, 76);

    public static string OR() => StringCache[1490] ?? DecodeAndCache(1490, 39567, 6);

    public static string Or() => StringCache[1491] ?? DecodeAndCache(1491, 39573, 60);

    public static string OS() => StringCache[1492] ?? DecodeAndCache(1492, 39633, 6);

    public static string Os() => StringCache[1493] ?? DecodeAndCache(1493, 39639, 32);

    public static string OT() => StringCache[1494] ?? DecodeAndCache(1494, 39671, 8);

    /// <summary>
    /// Ot and OU each span 1, at 39679 and 39680, so Ou starts at 39681.
    /// </summary>
    public static string Ot() => StringCache[1495] ?? DecodeAndCache(1495, 39679, 1);

    public static string OU() => StringCache[1496] ?? DecodeAndCache(1496, 39680, 1);

    public static string Ou() => StringCache[1497] ?? DecodeAndCache(1497, 39681, 7);

    public static string OV() => StringCache[1498] ?? DecodeAndCache(1498, 39688, 13);

    public static string Ov() => StringCache[1499] ?? DecodeAndCache(1499, 39701, 20);

    public static string OW() => StringCache[1500] ?? DecodeAndCache(1500, 39721, 22);

    public static string Ow() => StringCache[1501] ?? DecodeAndCache(1501, 39743, 55);

    public static string OX() => StringCache[1502] ?? DecodeAndCache(1502, 39798, 11);

    public static string Ox() => StringCache[1503] ?? DecodeAndCache(1503, 39809, 8);

    public static string OY() => StringCache[1504] ?? DecodeAndCache(1504, 39817, 27);

    public static string Oy() => StringCache[1505] ?? DecodeAndCache(1505, 39844, 5);

    /// <summary>
    /// OZ spans 1 at 39849, and Oz's span of 4 from 39850 ends at 39854.
    /// </summary>
    public static string OZ() => StringCache[1506] ?? DecodeAndCache(1506, 39849, 1);

    public static string Oz() => StringCache[1507] ?? DecodeAndCache(1507, 39850, 4);

    /// <summary>
    /// Slot 1508 opens the lower-case o group. Its start, 39854, equals Oz's 39850 plus 4.
    /// </summary>
    public static string oA() => StringCache[1508] ?? DecodeAndCache(1508, 39854, 55);

    public static string oa() => StringCache[1509] ?? DecodeAndCache(1509, 39909, 4);

    public static string oB() => StringCache[1510] ?? DecodeAndCache(1510, 39913, 80);

    public static string ob() => StringCache[1511] ?? DecodeAndCache(1511, 39993, 77);

    /// <summary>
    /// oC and oc take spans 100 and 117: 40070 + 100 = 40170, and 40170 + 117 = 40287, which is
    /// oD's start.
    /// </summary>
    public static string oC() => StringCache[1512] ?? DecodeAndCache(1512, 40070, 100);

    public static string oc() => StringCache[1513] ?? DecodeAndCache(1513, 40170, 117);

    public static string oD() => StringCache[1514] ?? DecodeAndCache(1514, 40287, 61);

    public static string od() => StringCache[1515] ?? DecodeAndCache(1515, 40348, 90);

    public static string oE() => StringCache[1516] ?? DecodeAndCache(1516, 40438, 76);

    public static string oe() => StringCache[1517] ?? DecodeAndCache(1517, 40514, 30);

    public static string oF() => StringCache[1518] ?? DecodeAndCache(1518, 40544, 25);

    public static string of() => StringCache[1519] ?? DecodeAndCache(1519, 40569, 33);

    public static string oG() => StringCache[1520] ?? DecodeAndCache(1520, 40602, 6);

    public static string og() => StringCache[1521] ?? DecodeAndCache(1521, 40608, 42);

    public static string oH() => StringCache[1522] ?? DecodeAndCache(1522, 40650, 39);

    public static string oh() => StringCache[1523] ?? DecodeAndCache(1523, 40689, 21);

    public static string oI() => StringCache[1524] ?? DecodeAndCache(1524, 40710, 5);

    public static string oi() => StringCache[1525] ?? DecodeAndCache(1525, 40715, 21);

    public static string oJ() => StringCache[1526] ?? DecodeAndCache(1526, 40736, 41);

    public static string oj() => StringCache[1527] ?? DecodeAndCache(1527, 40777, 49);

    public static string oK() => StringCache[1528] ?? DecodeAndCache(1528, 40826, 14);

    public static string ok() => StringCache[1529] ?? DecodeAndCache(1529, 40840, 70);

    public static string oL() => StringCache[1530] ?? DecodeAndCache(1530, 40910, 28);

    public static string ol() => StringCache[1531] ?? DecodeAndCache(1531, 40938, 31);

    public static string oM() => StringCache[1532] ?? DecodeAndCache(1532, 40969, 14);

    public static string om() => StringCache[1533] ?? DecodeAndCache(1533, 40983, 49);

    public static string oN() => StringCache[1534] ?? DecodeAndCache(1534, 41032, 12);

    public static string on() => StringCache[1535] ?? DecodeAndCache(1535, 41044, 5);

    /// <summary>
    /// Span 90 from 41049 reaches 41139, oo's start.
    /// </summary>
    public static string oO() => StringCache[1536] ?? DecodeAndCache(1536, 41049, 90);

    public static string oo() => StringCache[1537] ?? DecodeAndCache(1537, 41139, 56);

    public static string oP() => StringCache[1538] ?? DecodeAndCache(1538, 41195, 37);

    public static string op() => StringCache[1539] ?? DecodeAndCache(1539, 41232, 11);

    public static string oQ() => StringCache[1540] ?? DecodeAndCache(1540, 41243, 46);

    public static string oq() => StringCache[1541] ?? DecodeAndCache(1541, 41289, 35);

    public static string oR() => StringCache[1542] ?? DecodeAndCache(1542, 41324, 23);

    /// <summary>
    /// The @ prefix makes the compiler read or strictly as an identifier; the method's own name is
    /// or. It reads slot 1543 like every other accessor.
    /// </summary>
    public static string @or() => StringCache[1543] ?? DecodeAndCache(1543, 41347, 11);

    public static string oS() => StringCache[1544] ?? DecodeAndCache(1544, 41358, 11);

    public static string os() => StringCache[1545] ?? DecodeAndCache(1545, 41369, 36);

    public static string oT() => StringCache[1546] ?? DecodeAndCache(1546, 41405, 27);

    public static string ot() => StringCache[1547] ?? DecodeAndCache(1547, 41432, 25);

    public static string oU() => StringCache[1548] ?? DecodeAndCache(1548, 41457, 33);

    public static string ou() => StringCache[1549] ?? DecodeAndCache(1549, 41490, 45);

    public static string oV() => StringCache[1550] ?? DecodeAndCache(1550, 41535, 30);

    public static string ov() => StringCache[1551] ?? DecodeAndCache(1551, 41565, 42);

    public static string oW() => StringCache[1552] ?? DecodeAndCache(1552, 41607, 30);

    public static string ow() => StringCache[1553] ?? DecodeAndCache(1553, 41637, 42);

    public static string oX() => StringCache[1554] ?? DecodeAndCache(1554, 41679, 45);

    public static string ox() => StringCache[1555] ?? DecodeAndCache(1555, 41724, 43);

    public static string oY() => StringCache[1556] ?? DecodeAndCache(1556, 41767, 62);

    public static string oy() => StringCache[1557] ?? DecodeAndCache(1557, 41829, 52);

    public static string oZ() => StringCache[1558] ?? DecodeAndCache(1558, 41881, 10);

    /// <summary>
    /// Last of the lower-case o accessors: 41891 + 13 = 41904, where PA starts.
    /// </summary>
    public static string oz() => StringCache[1559] ?? DecodeAndCache(1559, 41891, 13);

    /// <summary>
    /// Slot 1560 opens the upper-case P group at start 41904.
    /// </summary>
    public static string PA() => StringCache[1560] ?? DecodeAndCache(1560, 41904, 18);

    public static string Pa() => StringCache[1561] ?? DecodeAndCache(1561, 41922, 25);

    public static string PB() => StringCache[1562] ?? DecodeAndCache(1562, 41947, 66);

    public static string Pb() => StringCache[1563] ?? DecodeAndCache(1563, 42013, 11);

    public static string PC() => StringCache[1564] ?? DecodeAndCache(1564, 42024, 10);

    public static string Pc() => StringCache[1565] ?? DecodeAndCache(1565, 42034, 7);

    /// <summary>
    /// PD and Pd both span 45, at 42041 and 42086. PE then starts at 42131.
    /// </summary>
    public static string PD() => StringCache[1566] ?? DecodeAndCache(1566, 42041, 45);

    public static string Pd() => StringCache[1567] ?? DecodeAndCache(1567, 42086, 45);

    public static string PE() => StringCache[1568] ?? DecodeAndCache(1568, 42131, 24);

    public static string Pe() => StringCache[1569] ?? DecodeAndCache(1569, 42155, 21);

    public static string PF() => StringCache[1570] ?? DecodeAndCache(1570, 42176, 13);

    public static string Pf() => StringCache[1571] ?? DecodeAndCache(1571, 42189, 24);

    public static string PG() => StringCache[1572] ?? DecodeAndCache(1572, 42213, 23);

    public static string Pg() => StringCache[1573] ?? DecodeAndCache(1573, 42236, 42);

    public static string PH() => StringCache[1574] ?? DecodeAndCache(1574, 42278, 25);

    public static string Ph() => StringCache[1575] ?? DecodeAndCache(1575, 42303, 12);

    public static string PI() => StringCache[1576] ?? DecodeAndCache(1576, 42315, 30);

    public static string Pi() => StringCache[1577] ?? DecodeAndCache(1577, 42345, 37);

    public static string PJ() => StringCache[1578] ?? DecodeAndCache(1578, 42382, 21);

    public static string Pj() => StringCache[1579] ?? DecodeAndCache(1579, 42403, 27);

    public static string PK() => StringCache[1580] ?? DecodeAndCache(1580, 42430, 23);

    public static string Pk() => StringCache[1581] ?? DecodeAndCache(1581, 42453, 3);

    /// <summary>
    /// PL, Pl and PM each span 1, at 42456, 42457 and 42458. Pm follows at 42459.
    /// </summary>
    public static string PL() => StringCache[1582] ?? DecodeAndCache(1582, 42456, 1);

    public static string Pl() => StringCache[1583] ?? DecodeAndCache(1583, 42457, 1);

    public static string PM() => StringCache[1584] ?? DecodeAndCache(1584, 42458, 1);

    public static string Pm() => StringCache[1585] ?? DecodeAndCache(1585, 42459, 30);

    public static string PN() => StringCache[1586] ?? DecodeAndCache(1586, 42489, 15);

    public static string Pn() => StringCache[1587] ?? DecodeAndCache(1587, 42504, 38);

    public static string PO() => StringCache[1588] ?? DecodeAndCache(1588, 42542, 31);

    public static string Po() => StringCache[1589] ?? DecodeAndCache(1589, 42573, 45);

    public static string PP() => StringCache[1590] ?? DecodeAndCache(1590, 42618, 13);

    public static string Pp() => StringCache[1591] ?? DecodeAndCache(1591, 42631, 12);

    public static string PQ() => StringCache[1592] ?? DecodeAndCache(1592, 42643, 12);

    public static string Pq() => StringCache[1593] ?? DecodeAndCache(1593, 42655, 6);

    /// <summary>
    /// Span 2 at 42661 places Pr at 42663.
    /// </summary>
    public static string PR() => StringCache[1594] ?? DecodeAndCache(1594, 42661, 2);

    public static string Pr() => StringCache[1595] ?? DecodeAndCache(1595, 42663, 12);

    public static string PS() => StringCache[1596] ?? DecodeAndCache(1596, 42675, 4);

    public static string Ps() => StringCache[1597] ?? DecodeAndCache(1597, 42679, 9);

    public static string PT() => StringCache[1598] ?? DecodeAndCache(1598, 42688, 29);

    public static string Pt() => StringCache[1599] ?? DecodeAndCache(1599, 42717, 15);

    public static string PU() => StringCache[1600] ?? DecodeAndCache(1600, 42732, 13);

    public static string Pu() => StringCache[1601] ?? DecodeAndCache(1601, 42745, 9);

    public static string PV() => StringCache[1602] ?? DecodeAndCache(1602, 42754, 26);

    public static string Pv() => StringCache[1603] ?? DecodeAndCache(1603, 42780, 19);

    public static string PW() => StringCache[1604] ?? DecodeAndCache(1604, 42799, 4);

    public static string Pw() => StringCache[1605] ?? DecodeAndCache(1605, 42803, 35);

    /// <summary>
    /// Span 151 is the widest among the upper-case P accessors: 42838 + 151 = 42989, where Px
    /// begins.
    /// </summary>
    public static string PX() => StringCache[1606] ?? DecodeAndCache(1606, 42838, 151);

    public static string Px() => StringCache[1607] ?? DecodeAndCache(1607, 42989, 98);

    public static string PY() => StringCache[1608] ?? DecodeAndCache(1608, 43087, 68);

    public static string Py() => StringCache[1609] ?? DecodeAndCache(1609, 43155, 38);

    public static string PZ() => StringCache[1610] ?? DecodeAndCache(1610, 43193, 11);

    public static string Pz() => StringCache[1611] ?? DecodeAndCache(1611, 43204, 18);

    public static string pA() => StringCache[1612] ?? DecodeAndCache(1612, 43222, 36);

    public static string pa() => StringCache[1613] ?? DecodeAndCache(1613, 43258, 16);

    public static string pB() => StringCache[1614] ?? DecodeAndCache(1614, 43274, 54);

    public static string pb() => StringCache[1615] ?? DecodeAndCache(1615, 43328, 22);

    public static string pC() => StringCache[1616] ?? DecodeAndCache(1616, 43350, 57);

    public static string pc() => StringCache[1617] ?? DecodeAndCache(1617, 43407, 56);

    public static string pD() => StringCache[1618] ?? DecodeAndCache(1618, 43463, 16);

    public static string pd() => StringCache[1619] ?? DecodeAndCache(1619, 43479, 55);

    public static string pE() => StringCache[1620] ?? DecodeAndCache(1620, 43534, 25);

    public static string pe() => StringCache[1621] ?? DecodeAndCache(1621, 43559, 58);

    /// <summary>
    /// pF, pf, pG and pg all span 64, so their starts step by exactly 64: 43617, 43681, 43745,
    /// 43809. pH then starts at 43809 + 64 = 43873.
    /// </summary>
    public static string pF() => StringCache[1622] ?? DecodeAndCache(1622, 43617, 64);

    public static string pf() => StringCache[1623] ?? DecodeAndCache(1623, 43681, 64);

    public static string pG() => StringCache[1624] ?? DecodeAndCache(1624, 43745, 64);

    public static string pg() => StringCache[1625] ?? DecodeAndCache(1625, 43809, 64);

    public static string pH() => StringCache[1626] ?? DecodeAndCache(1626, 43873, 18);

    public static string ph() => StringCache[1627] ?? DecodeAndCache(1627, 43891, 47);

    public static string pI() => StringCache[1628] ?? DecodeAndCache(1628, 43938, 8);

    public static string pi() => StringCache[1629] ?? DecodeAndCache(1629, 43946, 72);

    public static string pJ() => StringCache[1630] ?? DecodeAndCache(1630, 44018, 36);

    public static string pj() => StringCache[1631] ?? DecodeAndCache(1631, 44054, 39);

    /// <summary>
    /// pK, pk and pL all span 21, at 44093, 44114 and 44135. pl then starts at 44156.
    /// </summary>
    public static string pK() => StringCache[1632] ?? DecodeAndCache(1632, 44093, 21);

    public static string pk() => StringCache[1633] ?? DecodeAndCache(1633, 44114, 21);

    public static string pL() => StringCache[1634] ?? DecodeAndCache(1634, 44135, 21);

    public static string pl() => StringCache[1635] ?? DecodeAndCache(1635, 44156, 15);

    public static string pM() => StringCache[1636] ?? DecodeAndCache(1636, 44171, 15);

    public static string pm() => StringCache[1637] ?? DecodeAndCache(1637, 44186, 21);

    public static string pN() => StringCache[1638] ?? DecodeAndCache(1638, 44207, 18);

    public static string pn() => StringCache[1639] ?? DecodeAndCache(1639, 44225, 18);

    public static string pO() => StringCache[1640] ?? DecodeAndCache(1640, 44243, 27);

    public static string po() => StringCache[1641] ?? DecodeAndCache(1641, 44270, 7);

    public static string pP() => StringCache[1642] ?? DecodeAndCache(1642, 44277, 7);

    public static string pp() => StringCache[1643] ?? DecodeAndCache(1643, 44284, 6);

    public static string pQ() => StringCache[1644] ?? DecodeAndCache(1644, 44290, 11);

    public static string pq() => StringCache[1645] ?? DecodeAndCache(1645, 44301, 7);

    public static string pR() => StringCache[1646] ?? DecodeAndCache(1646, 44308, 8);

    public static string pr() => StringCache[1647] ?? DecodeAndCache(1647, 44316, 60);

    public static string pS() => StringCache[1648] ?? DecodeAndCache(1648, 44376, 12);

    public static string ps() => StringCache[1649] ?? DecodeAndCache(1649, 44388, 12);

    public static string pT() => StringCache[1650] ?? DecodeAndCache(1650, 44400, 21);

    public static string pt() => StringCache[1651] ?? DecodeAndCache(1651, 44421, 12);

    public static string pU() => StringCache[1652] ?? DecodeAndCache(1652, 44433, 30);

    public static string pu() => StringCache[1653] ?? DecodeAndCache(1653, 44463, 14);

    public static string pV() => StringCache[1654] ?? DecodeAndCache(1654, 44477, 30);

    /// <summary>
    /// pv, pW and pw each span 4, at 44507, 44511 and 44515. pX follows at 44519.
    /// </summary>
    public static string pv() => StringCache[1655] ?? DecodeAndCache(1655, 44507, 4);

    public static string pW() => StringCache[1656] ?? DecodeAndCache(1656, 44511, 4);

    public static string pw() => StringCache[1657] ?? DecodeAndCache(1657, 44515, 4);

    public static string pX() => StringCache[1658] ?? DecodeAndCache(1658, 44519, 2);

    public static string px() => StringCache[1659] ?? DecodeAndCache(1659, 44521, 7);

    public static string pY() => StringCache[1660] ?? DecodeAndCache(1660, 44528, 16);

    public static string py() => StringCache[1661] ?? DecodeAndCache(1661, 44544, 11);

    public static string pZ() => StringCache[1662] ?? DecodeAndCache(1662, 44555, 12);

    /// <summary>
    /// Last of the lower-case p accessors: 44567 + 4 = 44571, where QA starts.
    /// </summary>
    public static string pz() => StringCache[1663] ?? DecodeAndCache(1663, 44567, 4);

    /// <summary>
    /// Slot 1664 opens the Q group. Its span of 48 puts Qa at 44619.
    /// </summary>
    public static string QA() => StringCache[1664] ?? DecodeAndCache(1664, 44571, 48);

    public static string Qa() => StringCache[1665] ?? DecodeAndCache(1665, 44619, 2);

    /// <summary>
    /// QB spans 1 at 44621, so Qb starts at 44622.
    /// </summary>
    public static string QB() => StringCache[1666] ?? DecodeAndCache(1666, 44621, 1);

    public static string Qb() => StringCache[1667] ?? DecodeAndCache(1667, 44622, 7);

    public static string QC() => StringCache[1668] ?? DecodeAndCache(1668, 44629, 15);

    public static string Qc() => StringCache[1669] ?? DecodeAndCache(1669, 44644, 20);

    public static string QD() => StringCache[1670] ?? DecodeAndCache(1670, 44664, 9);

    public static string Qd() => StringCache[1671] ?? DecodeAndCache(1671, 44673, 30);

    public static string QE() => StringCache[1672] ?? DecodeAndCache(1672, 44703, 3);

    public static string Qe() => StringCache[1673] ?? DecodeAndCache(1673, 44706, 23);

    public static string QF() => StringCache[1674] ?? DecodeAndCache(1674, 44729, 42);

    public static string Qf() => StringCache[1675] ?? DecodeAndCache(1675, 44771, 9);

    public static string QG() => StringCache[1676] ?? DecodeAndCache(1676, 44780, 15);

    public static string Qg() => StringCache[1677] ?? DecodeAndCache(1677, 44795, 19);

    public static string QH() => StringCache[1678] ?? DecodeAndCache(1678, 44814, 70);

    public static string Qh() => StringCache[1679] ?? DecodeAndCache(1679, 44884, 57);

    public static string QI() => StringCache[1680] ?? DecodeAndCache(1680, 44941, 59);

    public static string Qi() => StringCache[1681] ?? DecodeAndCache(1681, 45000, 15);

    public static string QJ() => StringCache[1682] ?? DecodeAndCache(1682, 45015, 35);

    public static string Qj() => StringCache[1683] ?? DecodeAndCache(1683, 45050, 21);

    public static string QK() => StringCache[1684] ?? DecodeAndCache(1684, 45071, 4);

    /// <summary>
    /// Qk and QL take spans 146 and 123: 45075 + 146 = 45221, and 45221 + 123 = 45344, which is
    /// Ql's start.
    /// </summary>
    public static string Qk() => StringCache[1685] ?? DecodeAndCache(1685, 45075, 146);

    public static string QL() => StringCache[1686] ?? DecodeAndCache(1686, 45221, 123);

    public static string Ql() => StringCache[1687] ?? DecodeAndCache(1687, 45344, 23);

    public static string QM() => StringCache[1688] ?? DecodeAndCache(1688, 45367, 18);

    public static string Qm() => StringCache[1689] ?? DecodeAndCache(1689, 45385, 5);

    public static string QN() => StringCache[1690] ?? DecodeAndCache(1690, 45390, 2);

    public static string Qn() => StringCache[1691] ?? DecodeAndCache(1691, 45392, 5);

    public static string QO() => StringCache[1692] ?? DecodeAndCache(1692, 45397, 3);

    public static string Qo() => StringCache[1693] ?? DecodeAndCache(1693, 45400, 32);

    /// <summary>
    /// Span 147 from 45432 reaches 45579, Qp's start.
    /// </summary>
    public static string QP() => StringCache[1694] ?? DecodeAndCache(1694, 45432, 147);

    /// <summary>
    /// Span 163 is the widest among all accessors here; 45579 + 163 = 45742 is QQ's start.
    /// </summary>
    public static string Qp() => StringCache[1695] ?? DecodeAndCache(1695, 45579, 163);

    /// <summary>
    /// QQ spans 1 at 45742, so Qq starts at 45743.
    /// </summary>
    public static string QQ() => StringCache[1696] ?? DecodeAndCache(1696, 45742, 1);

    /// <summary>
    /// Last accessor: slot 1697 is the highest read here. Its range, 45743 + 23, ends at 45766, so
    /// the 409 accessors together cover 10271 units counted from 35495.
    /// </summary>
    public static string Qq() => StringCache[1697] ?? DecodeAndCache(1697, 45743, 23);
}
