/*
 * Builds a catalog of aircraft parts and of the relations that say which part may hang off which.
 * It starts from tables embedded as semicolon-separated text, and Load then overwrites numeric
 * columns row by row from the install's builds.csv and relation.csv. Parts must be filled before
 * relations are parsed, because each relation resolves its parent and child short names to
 * positions in Parts. CanAttach then checks a relation against a design's placed DesignPart
 * entries: the parent part must already be present, and no placed part's relation may block the
 * new relation's slot. Lookups go by ShortName or list position, never by Id.
 */
using System;
using System.Collections.Generic;
using OpenAT.Formats;

namespace OpenAT.Sim.Data
{
    /// <summary>
    /// 機體部件表 (BUILDS.CSV) 與關聯表 (RELATION.CSV)。
    /// </summary>
    public sealed class PlaneDesignCatalog
    {
        /// <summary>
        /// Parts in table order. A part's position here is its Index, and it is the value that
        /// PartRelation.From and To store, so reordering or inserting entries after parsing shifts
        /// what every relation refers to.
        /// </summary>
        public readonly List<PlanePart> Parts = new List<PlanePart>();
        /// <summary>
        /// Relations in table order. DesignPart.RelationIndex and CanAttach's relationIndex are
        /// positions in this list, and ApplyOverrides matches relation.csv rows to entries by the
        /// same position.
        /// </summary>
        public readonly List<PartRelation> Relations = new List<PartRelation>();

        /// <summary>內建部件與關聯（對應原作預設部件表與關聯數據）。</summary>
        public static PlaneDesignCatalog CreateDefault()
        {
            PlaneDesignCatalog catalog = new PlaneDesignCatalog();
            // Each row is Id;ShortName;Cost;Weight;Power;Noise;Maintenance;Seats;Burn, read in
            // that order by the loop below. Several rows share an Id, so only ShortName tells
            // parts apart.
            const string builds =
                "1000;B1;10000000;30000;0;0;-15;95;0\n" +
                "1001;B2;40000000;90000;-10725;-5;0;600;0\n" +
                "1002;B3;15000000;45000;-5100;-40;-15;190;0\n" +
                "1003;B4;25000000;70000;-6125;-20;-15;355;0\n" +
                "1004;B5;20000000;60000;-5125;-10;-15;280;500\n" +
                "2000;C1;100000;2000;200;5;10;0;0\n" +
                "2001;C2;1100000;2500;320;2;5;0;0\n" +
                "2002;C3;1200000;4000;100;0;0;0;-150\n" +
                "2003;C4;200000;500;0;5;20;0;0\n" +
                "2004;C5;4000000;5000;0;-15;0;0;-250\n" +
                "3000;H1;1500000;6500;0;10;0;0;0\n" +
                "3001;H2;800000;4500;0;0;0;0;300\n" +
                "3002;H3;1200000;2500;0;0;0;0;0\n" +
                "3003;H4;4500000;3000;0;0;0;0;-200\n" +
                "3003;H5;2000000;4000;-2000;20;-20;0;0\n" +
                "3003;H6;6000000;8000;0;-20;10;0;-400\n" +
                "3003;H7;5000000;3500;0;-10;0;0;0\n" +
                "4000;R1;6000000;5200;-5760;-10;0;0;-200\n" +
                "4001;R2;3000000;4600;-5012;0;0;0;0\n" +
                "4002;R3;1700000;3800;0;2;0;0;0\n" +
                "4003;R4;1200000;2500;0;5;0;0;0\n" +
                "4004;R5;500000;1500;0;0;0;0;0\n" +
                "4004;R6;2000000;8750;0;0;0;0;500\n" +
                "5000;M1;2300000;1000;7500;3;0;0;1100\n" +
                "5001;M2;100000;300;5000;20;10;0;200\n" +
                "5002;M3;250000;500;6000;20;10;0;450\n" +
                "5003;M4;4300000;1400;9000;3;0;0;1500\n" +
                "5003;M5;2400000;800;5500;0;0;0;1250\n" +
                "5003;M6;4500000;1800;13500;14;5;0;2900\n" +
                "5003;M7;7000000;2300;20000;20;10;0;2650\n" +
                "5003;M8;3000000;3100;15000;15;12;0;3400\n" +
                "6000;L1;6000000;5200;-5760;-10;0;0;-200\n" +
                "6001;L2;3000000;4600;-5012;0;0;0;0\n" +
                "6002;L3;1700000;3800;0;2;0;0;0\n" +
                "6003;L4;1200000;2500;0;5;10;0;0\n" +
                "6004;L5;500000;1500;0;0;10;0;0\n" +
                "6004;L6;2000000;8750;0;0;0;0;500";
            // Splitting on '\n' alone can leave whitespace or a '\r' on a line, which the Trim
            // below strips before the fields are cut apart.
            string[] lines = builds.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string[] f = lines[i].Trim().Split(';');
                // A line with fewer than nine fields, such as an empty one, is skipped and takes
                // no Index.
                if (f.Length < 9)
                {
                    continue;
                }

                // Index is read from Count before Add, so it equals the part's final position. For
                // example, B1 gets 0 and B2 gets 1, and a skipped line leaves no gap.
                catalog.Parts.Add(new PlanePart
                {
                    Index = catalog.Parts.Count,
                    Id = CsvTable.Atoi(f[0]),
                    ShortName = f[1],
                    Cost = CsvTable.Atoi(f[2]),
                    Weight = CsvTable.Atoi(f[3]),
                    Power = CsvTable.Atoi(f[4]),
                    Noise = CsvTable.Atoi(f[5]),
                    Maintenance = CsvTable.Atoi(f[6]),
                    Seats = CsvTable.Atoi(f[7]),
                    Burn = CsvTable.Atoi(f[8])
                });
            }

            // Each row is Id;parent;child;Note1;Note2;Note3;ZAdd;Noise;Slot;BlockedSlots, with "-"
            // as the parent of a root part. For example, "400;B1;R4;...;Rx;RxR1R2R3" lets R4 hang
            // off B1 with Slot Rx.
            const string rels =
                "100;-;B1;113;100;100;0;0;B*;B*\n101;-;B2;115;113;100;0;0;B*;B*\n102;-;B3;114;100;100;0;0;B*;B*\n103;-;B4;114;113;100;0;0;B*;B*\n104;-;B5;115;100;100;0;0;B*;B*\n" +
                "200;B1;C1;111;100;104;0;0;C0;C0\n201;B1;C2;111;100;105;0;0;C0;C0\n202;B1;C3;112;100;108;0;0;C0;C0\n203;B1;C4;110;100;103;0;0;C0;C0\n204;B1;C5;112;111;100;0;0;C0;C0\n" +
                "210;B2;C1;111;100;104;0;0;C0;C0\n211;B2;C2;111;100;105;0;0;C0;C0\n212;B2;C3;112;100;108;0;0;C0;C0\n213;B2;C4;110;100;103;0;0;C0;C0\n214;B2;C5;112;111;100;0;0;C0;C0\n" +
                "220;B3;C1;111;100;104;0;0;C0;C0\n221;B3;C2;111;100;105;0;0;C0;C0\n222;B3;C3;112;100;108;0;0;C0;C0\n223;B3;C4;110;100;103;0;0;C0;C0\n224;B3;C5;112;111;100;0;0;C0;C0\n" +
                "230;B4;C1;111;100;104;0;0;C0;C0\n231;B4;C2;111;100;105;0;0;C0;C0\n232;B4;C3;112;100;108;0;0;C0;C0\n233;B4;C4;110;100;103;0;0;C0;C0\n234;B4;C5;112;111;100;0;0;C0;C0\n" +
                "240;B5;C1;111;100;104;0;0;C0;C0\n241;B5;C2;111;100;105;0;0;C0;C0\n242;B5;C3;112;100;108;0;0;C0;C0\n243;B5;C4;110;100;103;0;0;C0;C0\n244;B5;C5;112;111;100;0;0;C0;C0\n" +
                "300;B1;H1;100;100;100;0;0;H0;H0\n301;B1;H2;100;100;100;0;0;H0;H0\n302;B1;H3;100;100;100;0;0;H0;H0\n303;B1;H4;100;100;105;0;0;H0;H0\n304;B1;H5;100;100;100;0;0;H0;H0\n305;B1;H6;100;100;100;0;0;H0;H0\n306;B1;H7;100;100;108;0;0;H0;H0\n" +
                "310;B2;H1;100;100;100;0;0;H0;H0\n311;B2;H2;100;100;100;0;0;H0;H0\n312;B2;H3;100;100;100;0;0;H0;H0\n313;B2;H4;100;102;105;0;0;H0;H0\n314;B2;H5;100;100;100;0;0;H0;H0\n315;B2;H6;100;100;100;0;0;H0;H0\n316;B2;H7;100;100;108;0;0;H0;H0\n" +
                "320;B3;H1;100;100;100;0;0;H0;H0\n321;B3;H2;100;100;100;0;0;H0;H0\n322;B3;H3;100;100;100;0;0;H0;H0\n323;B3;H4;100;100;105;0;0;H0;H0\n324;B3;H5;100;100;100;0;0;H0;H0\n325;B3;H6;100;100;100;0;0;H0;H0\n326;B3;H7;100;100;108;0;0;H0;H0\n" +
                "330;B4;H1;100;100;100;0;0;H0;H0\n331;B4;H2;100;100;100;0;0;H0;H0\n332;B4;H3;100;100;100;0;0;H0;H0\n333;B4;H4;100;100;105;0;0;H0;H0\n334;B4;H5;100;100;100;0;0;H0;H0\n335;B4;H6;100;100;100;0;0;H0;H0\n336;B4;H7;100;100;108;0;0;H0;H0\n" +
                "340;B5;H1;100;100;100;0;0;H0;H0\n341;B5;H2;100;100;100;0;0;H0;H0\n342;B5;H3;100;100;100;0;0;H0;H0\n343;B5;H4;100;100;105;0;0;H0;H0\n344;B5;H5;100;100;100;0;0;H0;H0\n345;B5;H6;100;100;100;0;0;H0;H0\n346;B5;H7;100;100;108;0;0;H0;H0\n" +
                "400;B1;R4;100;100;100;0;0;Rx;RxR1R2R3\n600;B1;L4;100;100;100;0;0;Lx;LxL1L2L3\n" +
                "401;B1;R5;100;100;100;0;0;Rx;RxR1R2R3\n601;B1;L5;100;100;100;0;0;Lx;LxL1L2L3\n" +
                "411;B2;R1;100;100;100;0;0;Rx;RxR1R2R3\n611;B2;L1;100;100;100;0;0;Lx;LxL1L2R5\n" +
                "413;B2;R1;100;100;100;-400;0;Rx;RxR4\n613;B2;L1;100;100;100;-400;0;Lx;LxL4\n" +
                "420;B2;R2;100;100;100;0;0;Rx;RxR1R2\n620;B2;L2;100;100;100;0;0;Lx;LxL1L2\n" +
                "421;B2;R2;100;100;100;0;0;Rx;RxR1R2R3\n621;B2;L2;100;100;100;0;0;Lx;LxL1L2R5\n" +
                "422;B2;R2;100;100;100;0;0;Rx;RxR2R3\n622;B2;L2;100;100;100;0;0;Lx;LxL2L3\n" +
                "423;B2;R2;100;100;100;-400;0;Rx;RxR4\n623;B2;L2;100;100;100;-400;0;Lx;LxL4\n" +
                "424;B2;R3;100;100;100;-400;0;Rx;RxR1R2R3\n624;B2;L3;100;100;100;-400;0;Lx;LxL1L2R5\n" +
                "430;B2;R4;100;100;100;0;0;Rx;RxR1R2\n630;B2;L4;100;100;100;0;0;Lx;LxL1L2\n" +
                "431;B2;R4;100;100;100;0;0;Rx;RxR1R2R3\n631;B2;L4;100;100;100;0;0;Lx;LxL1L2R5\n" +
                "432;B2;R4;100;100;100;0;0;Rx;RxR2R3\n632;B2;L4;100;100;100;0;0;Lx;LxL2L3\n" +
                "433;B2;R4;100;100;100;-400;0;Rx;RxR4\n633;B2;L4;100;100;100;-400;0;Lx;LxL4\n" +
                "444;B2;R6;100;100;100;-400;0;Rx;RxR1R2R3\n644;B2;L6;100;100;100;-400;0;Lx;LxL1L2R5\n" +
                "450;B3;R1;100;100;100;0;0;Rx;Rx\n650;B3;L1;100;100;100;0;0;Lx;Lx\n" +
                "451;B3;R2;100;100;100;0;0;Rx;Rx\n651;B3;L2;100;100;100;0;0;Lx;Lx\n" +
                "452;B3;R4;100;100;100;0;0;Rx;Rx\n652;B3;L4;100;100;100;0;0;Lx;Lx\n" +
                "453;B3;R5;100;100;100;0;0;Rx;Rx\n653;B3;L5;100;100;100;0;0;Lx;Lx\n" +
                "460;B4;R2;100;100;100;0;0;Rx;Rx\n660;B4;L2;100;100;100;0;0;Lx;Lx\n" +
                "461;B4;R4;100;100;100;0;0;Rx;Rx\n661;B4;L4;100;100;100;0;0;Lx;Lx\n" +
                "462;B4;R5;100;100;100;0;0;Rx;Rx\n662;B4;L5;100;100;100;0;0;Lx;Lx\n" +
                "470;B5;R1;100;100;100;0;0;Rx;Rx\n670;B5;L1;100;100;100;0;0;Lx;Lx\n" +
                "471;B5;R2;100;100;100;0;0;Rx;Rx\n671;B5;L2;100;100;100;0;0;Lx;Lx\n" +
                "472;B5;R3;100;100;100;0;0;Rx;Rx\n672;B5;L3;100;100;100;0;0;Lx;Lx\n" +
                "473;B5;R4;100;100;100;0;0;Rx;Rx\n673;B5;L4;100;100;100;0;0;Lx;Lx\n" +
                "474;B5;R5;100;100;100;0;0;Rx;Rx\n674;B5;L5;100;100;100;0;0;Lx;Lx\n" +
                "700;R1;M1;100;100;100;3000;2;M1;M1\n710;L1;M1;100;100;100;0;2;M4;M4\n" +
                "701;R1;M2;100;100;100;3000;15;M1;M1\n711;L1;M2;100;100;100;0;15;M4;M4\n" +
                "704;R1;M5;100;100;100;5000;0;MR;MR\n714;L1;M5;100;100;100;1000;0;ML;ML\n" +
                "707;R1;M8;100;100;100;3000;8;M1;M1M2\n717;L1;M8;100;100;100;0;8;M4;M4M5\n" +
                "720;R1;M1;100;100;100;3000;0;M2;M2\n730;L1;M1;100;100;100;0;0;M5;M5\n" +
                "721;R1;M2;100;100;100;3000;0;M2;M2\n731;L1;M2;100;100;100;0;0;M5;M5\n" +
                "722;R1;M3;100;100;100;3000;0;M2;M2\n732;L1;M3;100;100;100;0;0;M5;M5\n" +
                "723;R1;M4;100;100;100;3000;0;M2;M2\n733;L1;M4;100;100;100;0;0;M5;M5\n" +
                "725;R1;M6;100;100;100;3000;0;M2;M1M2M3\n735;L1;M6;100;100;100;0;0;M5;M4M5M6\n" +
                "726;R1;M7;100;109;100;3000;0;M2;M1M2M3\n736;L1;M7;100;100;100;0;0;M5;M4M5M6\n" +
                "727;R1;M8;100;100;100;3000;0;M2;M1M2M3\n737;L1;M8;100;100;100;0;0;M5;M4M5M6\n" +
                "740;R1;M1;100;100;100;3000;0;M3;M3\n750;L1;M1;100;100;100;0;0;M6;M6\n" +
                "741;R1;M2;100;100;100;3000;0;M3;M3\n751;L1;M2;100;100;100;0;0;M6;M6\n" +
                "742;R1;M3;100;100;100;3000;0;M3;M3\n752;L1;M3;100;100;100;0;0;M6;M6\n" +
                "743;R1;M4;100;100;100;3000;0;M3;M3\n753;L1;M4;100;100;100;0;0;M6;M6\n" +
                "745;R1;M6;100;100;100;3000;0;M3;M2M3\n755;L1;M6;100;100;100;0;0;M6;M5M6\n" +
                "746;R1;M7;100;109;100;3000;0;M3;M2M3\n756;L1;M7;100;100;100;0;0;M6;M5M6\n" +
                "747;R1;M8;100;100;100;3000;0;M3;M2M3\n757;L1;M8;100;100;100;0;0;M6;M5M6\n" +
                "800;R2;M1;100;100;100;3000;2;M1;M1\n810;L2;M1;100;100;100;0;2;M4;M4\n" +
                "801;R2;M2;100;100;100;3000;15;M1;M1\n811;L2;M2;100;100;100;0;15;M4;M4\n" +
                "807;R2;M8;100;100;100;3000;8;M1;M1M2\n817;L2;M8;100;100;100;0;8;M4;M4M5\n" +
                "820;R2;M1;100;100;100;3000;0;M2;M2\n830;L2;M1;100;100;100;0;0;M5;M5\n" +
                "821;R2;M2;100;100;100;3000;0;M2;M2\n831;L2;M2;100;100;100;0;0;M5;M5\n" +
                "822;R2;M3;100;100;100;3000;0;M2;M2\n832;L2;M3;100;100;100;0;0;M5;M5\n" +
                "823;R2;M4;100;100;100;3000;0;M2;M2\n833;L2;M4;100;100;100;0;0;M5;M5\n" +
                "824;R2;M5;100;100;100;5000;0;MR;MR\n834;L2;M5;100;100;100;0;0;ML;ML\n" +
                "825;R2;M6;100;100;100;3000;0;M2;M1M2M3\n835;L2;M6;100;100;100;0;0;M5;M4M5M6\n" +
                "826;R2;M7;100;109;100;3000;0;M2;M1M2M3\n836;L2;M7;100;100;100;0;0;M5;M4M5M6\n" +
                "827;R2;M8;100;100;100;3000;0;M2;M1M2M3\n837;L2;M8;100;100;100;0;0;M5;M4M5M6\n" +
                "840;R2;M1;101;100;100;3000;0;M3;M3\n850;L2;M1;101;100;100;0;0;M6;M6\n" +
                "841;R2;M2;100;100;100;3000;0;M3;M3\n851;L2;M2;100;100;100;0;0;M6;M6\n" +
                "842;R2;M3;100;100;100;3000;0;M3;M3\n852;L2;M3;100;100;100;0;0;M6;M6\n" +
                "843;R2;M4;101;100;100;3000;0;M3;M3\n853;L2;M4;101;100;100;0;0;M6;M6\n" +
                "845;R2;M6;102;100;100;3000;0;M3;M2M3\n855;L2;M6;102;100;100;0;0;M6;M5M6\n" +
                "846;R2;M7;102;109;100;3000;0;M3;M2M3\n856;L2;M7;102;100;100;0;0;M6;M5M6\n" +
                "847;R2;M8;102;100;100;3000;0;M3;M2M3\n857;L2;M8;102;100;100;0;0;M6;M5M6\n" +
                "900;R3;M1;100;100;100;3000;2;M1;M1\n910;L3;M1;100;100;100;0;2;M4;M4\n" +
                "901;R3;M2;100;100;100;3000;20;M1;M1\n911;L3;M2;100;100;100;0;20;M4;M4\n" +
                "904;R3;M5;100;100;100;5000;0;MR;MR\n914;L3;M5;100;100;100;0;0;ML;ML\n" +
                "907;R3;M8;100;100;100;3000;15;M1;M1M2\n917;L3;M8;100;100;100;0;15;M4;M4M5\n" +
                "920;R3;M1;100;100;100;3000;0;M2;M2\n930;L3;M1;100;100;100;0;0;M5;M5\n" +
                "921;R3;M2;100;100;100;3000;0;M2;M2\n931;L3;M2;100;100;100;0;0;M5;M5\n" +
                "922;R3;M3;100;100;100;3000;0;M2;M2\n932;L3;M3;100;100;100;0;0;M5;M5\n" +
                "923;R3;M4;100;100;100;3000;0;M2;M2\n933;L3;M4;100;100;100;0;0;M5;M5\n" +
                "925;R3;M6;100;100;100;3000;0;M2;M1M2M3\n935;L3;M6;100;100;100;0;0;M5;M4M5M6\n" +
                "926;R3;M7;100;109;100;3000;0;M2;M1M2M3\n936;L3;M7;100;100;100;0;0;M5;M4M5M6\n" +
                "927;R3;M8;100;100;100;3000;0;M2;M1M2M3\n937;L3;M8;100;100;100;0;0;M5;M4M5M6\n" +
                "940;R3;M1;101;100;100;3000;0;M3;M3\n950;L3;M1;101;100;100;0;0;M6;M6\n" +
                "941;R3;M2;100;100;100;3000;0;M3;M3\n951;L3;M2;100;100;100;0;0;M6;M6\n" +
                "942;R3;M3;100;100;100;3000;0;M3;M3\n952;L3;M3;100;100;100;0;0;M6;M6\n" +
                "943;R3;M4;101;100;100;3000;0;M3;M3\n953;L3;M4;101;100;100;0;0;M6;M6\n" +
                "945;R3;M6;102;100;100;3000;0;M3;M2M3\n955;L3;M6;102;100;100;0;0;M6;M5M6\n" +
                "946;R3;M7;102;109;100;3000;0;M3;M2M3\n956;L3;M7;102;100;100;0;0;M6;M5M6\n" +
                "947;R3;M8;102;100;100;3000;0;M3;M2M3\n957;L3;M8;102;100;100;0;0;M6;M5M6\n" +
                "1000;R4;M1;100;100;100;3000;2;M3;M3\n1010;L4;M1;100;100;100;0;2;M6;M6\n" +
                "1001;R4;M2;100;100;100;3000;20;M3;M3\n1011;L4;M2;100;100;100;0;20;M6;M6\n" +
                "1002;R4;M3;100;100;100;3000;20;M3;M3\n1012;L4;M3;100;100;100;0;20;M6;M6\n" +
                "1003;R4;M4;100;100;100;3000;6;M3;M3\n1013;L4;M4;100;100;100;0;6;M6;M6\n" +
                "1004;R4;M5;100;100;100;5000;0;MR;MR\n1014;L4;M5;100;100;100;0;0;ML;ML\n" +
                "1005;R4;M6;100;100;100;3000;14;M3;M3\n1015;L4;M6;100;100;100;0;14;M6;M6\n" +
                "1006;R4;M7;100;109;100;3000;20;M3;M3\n1016;L4;M7;100;100;100;0;20;M6;M6\n" +
                "1007;R4;M8;100;100;100;3000;15;M3;M3\n1017;L4;M8;100;100;100;0;15;M6;M6\n" +
                "1020;R4;M1;100;100;100;3000;0;M2;M2\n1030;L4;M1;100;100;100;0;0;M5;M5\n" +
                "1021;R4;M2;100;100;100;3000;0;M2;M2\n1031;L4;M2;100;100;100;0;0;M5;M5\n" +
                "1022;R4;M3;100;100;100;3000;0;M2;M2\n1032;L4;M3;100;100;100;0;0;M5;M5\n" +
                "1023;R4;M4;100;100;100;3000;0;M2;M2\n1033;L4;M4;100;100;100;0;0;M5;M5\n" +
                "1025;R4;M6;100;100;100;3000;0;M2;M2\n1035;L4;M6;100;100;100;0;0;M5;M5\n" +
                "1026;R4;M7;100;109;100;3000;0;M2;M2\n1036;L4;M7;100;100;100;0;0;M5;M5\n" +
                "1027;R4;M8;100;100;100;3000;0;M2;M2\n1037;L4;M8;100;100;100;0;0;M5;M5\n" +
                "1100;R5;M1;100;100;100;3000;2;M3;M3\n1110;L5;M1;100;100;100;0;2;M6;M6\n" +
                "1101;R5;M2;100;100;100;3000;20;M3;M3\n1111;L5;M2;100;100;100;0;20;M6;M6\n" +
                "1102;R5;M3;100;100;100;3000;20;M3;M3\n1112;L5;M3;100;100;100;0;20;M6;M6\n" +
                "1103;R5;M4;100;100;100;3000;6;M3;M3\n1113;L5;M4;100;100;100;0;6;M6;M6\n" +
                "1104;R5;M5;100;100;100;5000;0;MR;MR\n1114;L5;M5;100;100;100;0;0;ML;ML\n" +
                "1105;R5;M6;100;100;100;3000;14;M3;M2M3\n1115;L5;M6;100;100;100;0;14;M6;M5M6\n" +
                "1106;R5;M7;100;109;100;3000;20;M3;M2M3\n1116;L5;M7;100;100;100;0;20;M6;M5M6\n" +
                "1107;R5;M8;100;100;100;3000;15;M3;M2M3\n1117;L5;M8;100;100;100;0;15;M6;M5M6\n" +
                "1200;R6;M1;100;100;100;3000;2;M3;M3\n1210;L6;M1;100;100;100;0;2;M6;M6\n" +
                "1201;R6;M2;100;100;100;3000;20;M3;M3\n1211;L6;M2;100;100;100;0;20;M6;M6\n" +
                "1202;R6;M3;100;100;100;3000;20;M3;M3\n1212;L6;M3;100;100;100;0;20;M6;M6\n" +
                "1203;R6;M4;100;100;100;3000;6;M3;M3\n1213;L6;M4;100;100;100;0;6;M6;M6\n" +
                "1204;R6;M5;100;100;100;5000;0;MR;MR\n1214;L6;M5;100;100;100;0;0;ML;ML\n" +
                "1205;R6;M6;100;100;100;3000;14;M3;M3\n1215;L6;M6;100;100;100;0;14;M6;M6\n" +
                "1206;R6;M7;100;109;100;3000;20;M3;M3\n1216;L6;M7;100;100;100;0;20;M6;M6\n" +
                "1207;R6;M8;100;100;100;3000;15;M3;M3\n1217;L6;M8;100;100;100;0;15;M6;M6\n" +
                "1220;R6;M1;100;100;100;3000;0;M2;M2\n1230;L6;M1;100;100;100;0;0;M5;M5\n" +
                "1221;R6;M2;100;100;100;3000;0;M2;M2\n1231;L6;M2;100;100;100;0;0;M5;M5\n" +
                "1222;R6;M3;100;100;100;3000;0;M2;M2\n1232;L6;M3;100;100;100;0;0;M5;M5\n" +
                "1223;R6;M4;100;100;100;3000;0;M2;M2\n1233;L6;M4;100;100;100;0;0;M5;M5\n" +
                "1225;R6;M6;100;100;100;3000;0;M2;M2\n1235;L6;M6;100;100;100;0;0;M5;M5\n" +
                "1226;R6;M7;100;109;100;3000;0;M2;M2\n1236;L6;M7;100;100;100;0;0;M5;M5\n" +
                "1227;R6;M8;100;100;100;3000;0;M2;M2\n1237;L6;M8;100;100;100;0;0;M5;M5\n" +
                "1304;H2;M5;109;100;100;1550;0;Mr;Mr\n1314;H2;M5;100;100;100;1450;0;Ml;Ml\n" +
                "1305;H5;M5;109;100;100;1550;0;Mr;Mr\n1315;H5;M5;100;100;100;1450;0;Ml;Ml\n" +
                "1306;H7;M5;109;100;100;1550;0;Mr;Mr\n1316;H7;M5;100;100;100;1450;0;Ml;Ml";
            string[] relLines = rels.Split('\n');
            for (int i = 0; i < relLines.Length; i++)
            {
                // Trimming first means BlockedSlots, the last field, carries no trailing
                // whitespace.
                string[] f = relLines[i].Trim().Split(';');
                // Ten fields are needed; shorter lines, such as an empty one, are skipped and take
                // no Index.
                if (f.Length < 10)
                {
                    continue;
                }

                // From is -1 for a root row, and a parent name that matches no part also gives -1
                // through IndexOfPart, so CanAttach treats both alike. For example,
                // "200;B1;C1;..." gives From 0 and To 5, since B1 is the first part and C1 the
                // sixth.
                catalog.Relations.Add(new PartRelation
                {
                    Index = catalog.Relations.Count,
                    Id = CsvTable.Atoi(f[0]),
                    From = f[1] == "-" ? -1 : catalog.IndexOfPart(f[1]),
                    To = catalog.IndexOfPart(f[2]),
                    Note1 = CsvTable.Atoi(f[3]),
                    Note2 = CsvTable.Atoi(f[4]),
                    Note3 = CsvTable.Atoi(f[5]),
                    ZAdd = CsvTable.Atoi(f[6]),
                    Noise = CsvTable.Atoi(f[7]),
                    Slot = f[8],
                    BlockedSlots = f[9]
                });
            }

            return catalog;
        }

        /// <summary>安裝中覆蓋 BUILDS.CSV/RELATION.CSV。</summary>
        public static PlaneDesignCatalog Load(OpenAT.Formats.GameInstall install)
        {
            // Defaults are built first because the override files only replace numeric columns of
            // existing rows; they can neither add parts nor rename them.
            PlaneDesignCatalog catalog = CreateDefault();
            // With no install, the embedded tables are returned unchanged.
            if (install == null)
            {
                return catalog;
            }

            // Each file is read only if present. A missing file becomes null, which ApplyOverrides
            // skips, so one table can be overridden without the other.
            OpenAT.Formats.CsvTable builds = install.Exists("data/builds.csv") ? CsvTable.Parse(install.ReadAllBytes("data/builds.csv"), false, true) : null;
            OpenAT.Formats.CsvTable rels = install.Exists("data/relation.csv") ? CsvTable.Parse(install.ReadAllBytes("data/relation.csv"), false, true) : null;
            catalog.ApplyOverrides(builds, rels);
            return catalog;
        }

        /// <summary>
        /// Matches override rows to existing entries purely by position: row i updates Parts[i] or
        /// Relations[i]. Ids and names in the file are never compared, and rows past the end of
        /// either list are ignored. Either table may be null.
        /// </summary>
        public void ApplyOverrides(CsvTable builds, CsvTable relations)
        {
            if (builds != null)
            {
                // The loop stops at the shorter of the file and the list. With the 37 embedded
                // parts, a 40-row file updates 37 parts and drops the last 3 rows.
                for (int i = 0; i < builds.Rows.Count && i < Parts.Count; i++)
                {
                    string[] f = builds.Rows[i];
                    // Rows too short to reach the Burn column leave that part untouched.
                    if (f.Length < 9)
                    {
                        continue;
                    }

                    // Part returns null for this type, so it is a reference type and p is the
                    // stored object itself. The assignments below therefore change the catalog
                    // directly, while Id and ShortName keep their embedded values.
                    PlanePart p = Parts[i];
                    p.Cost = CsvTable.Atoi(f[2]);
                    p.Weight = CsvTable.Atoi(f[3]);
                    p.Power = CsvTable.Atoi(f[4]);
                    p.Noise = CsvTable.Atoi(f[5]);
                    p.Maintenance = CsvTable.Atoi(f[6]);
                    p.Seats = CsvTable.Atoi(f[7]);
                    p.Burn = CsvTable.Atoi(f[8]);
                }
            }

            if (relations != null)
            {
                for (int i = 0; i < relations.Rows.Count && i < Relations.Count; i++)
                {
                    string[] f = relations.Rows[i];
                    // The file layout differs from the embedded one and needs eleven columns.
                    // Columns 3 to 6 hold the 2D and 3D offsets, 7 to 9 hold Note1 to Note3, and
                    // 10 holds Noise. Shorter rows leave that relation untouched.
                    if (f.Length < 11)
                    {
                        continue;
                    }

                    // From, To, ZAdd, Slot and BlockedSlots are not touched here, so the file
                    // cannot change which part attaches where or what it blocks.
                    PartRelation r = Relations[i];
                    r.Offset2dX = CsvTable.Atoi(f[3]);
                    r.Offset2dY = CsvTable.Atoi(f[4]);
                    r.Offset3dX = CsvTable.Atoi(f[5]);
                    r.Offset3dY = CsvTable.Atoi(f[6]);
                    r.Note1 = CsvTable.Atoi(f[7]);
                    r.Note2 = CsvTable.Atoi(f[8]);
                    r.Note3 = CsvTable.Atoi(f[9]);
                    r.Noise = CsvTable.Atoi(f[10]);
                }
            }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive string equality. It returns the position of the
        /// first match, or -1 when no part has that name.
        /// </summary>
        public int IndexOfPart(string shortName)
        {
            for (int i = 0; i < Parts.Count; i++)
            {
                if (Parts[i].ShortName == shortName)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns null rather than throwing when the name is unknown.
        /// </summary>
        public PlanePart Part(string shortName)
        {
            int index = IndexOfPart(shortName);
            return index < 0 ? null : Parts[index];
        }

        /// <summary>
        /// A relation can be attached only when its parent part is already in the design and no
        /// placed part's relation blocks its slot; root relations skip the parent check. For
        /// example, on an empty design relation 0 (root B1) passes, while relation 5 (B1 to C1)
        /// fails because no B1 is placed.
        /// </summary>
        public bool CanAttach(PlaneDesign design, int relationIndex)
        {
            // An out-of-range index, including -1, is refused rather than throwing.
            if (relationIndex < 0 || relationIndex >= Relations.Count)
            {
                return false;
            }

            PartRelation rel = Relations[relationIndex];
            if (rel.From >= 0)
            {
                bool hasParent = false;
                foreach (DesignPart dp in design.Parts)
                {
                    // The parent is matched by short name, not by relation index, so any placed
                    // part with that name satisfies the check, wherever it sits in the design.
                    if (dp.ShortName == Parts[rel.From].ShortName)
                    {
                        hasParent = true;
                        break;
                    }
                }

                if (!hasParent)
                {
                    return false;
                }
            }

            // Each placed part with a RelationIndex inside the list has its relation asked whether
            // it blocks the new slot. Parts whose RelationIndex is negative or past the end are
            // skipped.
            foreach (DesignPart dp in design.Parts)
            {
                // A slot shorter than two characters is never checked for blocking, so a relation
                // with such a slot can be refused only by the parent check.
                if (dp.RelationIndex >= 0 && dp.RelationIndex < Relations.Count && rel.Slot.Length >= 2 && Relations[dp.RelationIndex].Blocks(rel.Slot))
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// One part placed in a design, tying a part name to the relation it was attached through and
    /// to its 2D and 3D positions. CanAttach reads only ShortName and RelationIndex.
    /// </summary>
    public sealed class DesignPart
    {
        public string ShortName;
        public string ParentShortName;
        /// <summary>
        /// Position in PlaneDesignCatalog.Relations; values outside that list are ignored by
        /// CanAttach's blocking check.
        /// </summary>
        public int RelationIndex;
        public int Pos2dX;
        public int Pos2dY;
        public int Pos3dX;
        public int Pos3dY;
    }
}
