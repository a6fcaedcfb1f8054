/*
 * Joins PlanetIndex and PairSorter to the game's rebuild of the remote pairs. With PlanetPairing on,
 * the prefix builds an index in planet layout and lays out every station's tiers from it: tiers 0
 * and 5 through Materialise, the route tiers 1 to 4 from RouteTiers; the game's rebuild is then
 * skipped. Otherwise the game rebuilds and the postfix sorts every station's pairs, and with
 * VerifyPlanetPairing an index checks the sorted tiers: 0 and 5 pair for pair at the positions
 * PairsWith gives, 1 to 4 as the same multiset as the route lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace NearestStationFirst
{
    [HarmonyPatch]
    public static class PlanetPairing
    {
        internal static bool Option = true;
        internal static bool VerifyOption;
        /// <summary>
        /// The index of the latest rebuild, null until one; the DetermineDispatch postfix reads its
        /// layout for the next-group cursor.
        /// </summary>
        public static PlanetIndex Index;
        public static int Generation;
        /// <summary>
        /// Tier blocks the verify checked, and those that differed from the index.
        /// </summary>
        public static long VerifyBlocks, VerifyMismatches;

        // __state tells the postfix that the pairs were laid out here and the game did not rebuild.
        [HarmonyPrefix, HarmonyPatch(typeof(GalacticTransport), nameof(GalacticTransport.RefreshTraffic))]
        static bool Layout(GalacticTransport __instance, out bool __state)
        {
            __state = false;
            Index = null;
            if (!Plugin.Enabled || !Option || VerifyOption) return true;
            try
            {
                var index = new PlanetIndex(__instance, ++Generation, planetLayout: true);
                var routes = index.RouteTiers();
                var pool = __instance.stationPool;
                for (int gid = 1; gid < index.cursor; gid++)
                {
                    var xi = index.XByGid(gid);
                    if (xi == null) continue;
                    var all = new List<SupplyDemandPair>();
                    var off = new int[7];
                    for (int t = 0; t < 6; t++)
                    {
                        if (t == 0 || t == 5) all.AddRange(index.Materialise(xi, t));
                        else if (routes[gid] != null && routes[gid][t - 1] != null) foreach (long p in routes[gid][t - 1]) all.Add(PlanetIndex.Unpack(p));
                        off[t + 1] = all.Count;
                    }
                    var st = pool[gid];
                    st.remotePairs = all.ToArray();
                    st.remotePairOffsets = off;
                    st.remotePairProcesses = new int[6];
                    PairSorter.SortStation(st, pool, index.galaxy);
                }
                Plugin.Log?.LogInfo($"PlanetPairing: generation {index.generation}, {index.slotCount} slots, {index.unitCount} units, "
                    + $"{index.tier0Pairs} tier-0 pairs ({index.crossStarPairs} across stars), about {index.ApproxBytes()} bytes");
                Index = index;
                __state = true;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("PlanetPairing failed, the game rebuilds the pairs: " + e.Message);
                return true;
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GalacticTransport), nameof(GalacticTransport.RefreshTraffic))]
        static void Sort(GalacticTransport __instance, bool __state)
        {
            if (__state || !Plugin.Enabled) return;
            var pool = __instance.stationPool;
            var galaxy = __instance.gameData?.galaxy;
            for (int gid = 1; gid < __instance.stationCursor && gid < pool.Length; gid++) PairSorter.SortStation(pool[gid], pool, galaxy);
            if (VerifyOption) Verify(__instance);
        }

        // Checks every station's tiers in its range against an index of the same pool.
        static void Verify(GalacticTransport gt)
        {
            var index = new PlanetIndex(gt, ++Generation, planetLayout: false);
            Index = index;
            var routes = index.RouteTiers();
            var found = new List<KeyValuePair<int, SupplyDemandPair>>();
            for (int gid = 1; gid < index.cursor; gid++)
            {
                var xi = index.XByGid(gid);
                if (xi == null) continue;
                var st = index.stObj[gid];
                for (int t = PairSorter.FirstTier(st.routePriority); t <= PairSorter.LastTier(st.routePriority); t++)
                {
                    int from = st.remotePairOffsets[t], n = st.remotePairOffsets[t + 1] - from;
                    string detail = null;
                    VerifyBlocks++;
                    if (t == 0 || t == 5)
                    {
                        if (n != xi.Total(t)) detail = $"the game has {n} pairs, the index {xi.Total(t)}";
                        else
                        {
                            var partners = new HashSet<int>();
                            for (int i = 0; i < n; i++) partners.Add(st.remotePairs[from + i].supplyId == gid ? st.remotePairs[from + i].demandId : st.remotePairs[from + i].supplyId);
                            found.Clear();
                            foreach (int other in partners) { index.PairsWith(xi, t, 0, other, found); index.PairsWith(xi, t, 1, other, found); }
                            foreach (var kv in found)
                                if (Key(st.remotePairs[from + kv.Key]) != Key(kv.Value)) { detail = $"position {kv.Key} holds {Text(st.remotePairs[from + kv.Key])}, the index puts {Text(kv.Value)} there"; break; }
                        }
                    }
                    else
                    {
                        var game = new List<long>();
                        for (int i = 0; i < n; i++) game.Add(Key(st.remotePairs[from + i]));
                        var want = new List<long>();
                        if (routes[gid] != null && routes[gid][t - 1] != null) foreach (long p in routes[gid][t - 1]) want.Add(Key(PlanetIndex.Unpack(p)));
                        game.Sort(); want.Sort();
                        if (!game.SequenceEqual(want)) detail = $"the game has {n} route pairs, the index {want.Count}, and they differ";
                    }
                    if (detail == null) continue;
                    VerifyMismatches++;
                    if (VerifyMismatches <= 20)
                        Plugin.Log?.LogWarning($"VerifyPlanetPairing MISMATCH #{VerifyMismatches}: station {gid} tier {t}: {detail}");
                    else if (VerifyMismatches == 21)
                        Plugin.Log?.LogWarning("VerifyPlanetPairing: more mismatches, only counted from now on.");
                }
            }
        }

        // Supply gid and slot, then demand gid and slot, in one comparable number.
        static long Key(SupplyDemandPair p) => ((long)p.supplyId << 40) | ((long)(p.supplyIndex & 0xFF) << 32) | ((long)p.demandId << 8) | (uint)(p.demandIndex & 0xFF);
        static string Text(SupplyDemandPair p) => $"{p.supplyId}.{p.supplyIndex}->{p.demandId}.{p.demandIndex}";
    }
}
