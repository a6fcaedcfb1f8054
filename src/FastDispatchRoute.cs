/*
 * Predicts the route tiers' pass of DetermineDispatch the same way, plus the locks that pass
 * writes: where a partner's slot fails its side of a pair, ScanRoute records it through Write, and
 * RoutePrefix applies the records with ApplyWrites after the scan, whether the pass then stops or
 * is skipped. Blocked lets through a slot under a tier-0 lock that this scan has already written
 * to, using the uSt/uSlot notes Write makes. DecideRoute empties both collections first and again
 * on fallback. RouteVerifyBefore replays the writes onto cloned lock arrays of the station and its
 * partners, and RouteVerifyAfter compares them, the cursor and launches with what the game left.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NearestStationFirst
{
    /// <summary>
    /// The route tiers' pass rebuilt around the same move.
    ///
    /// The scan uses the same predicates; where a partner's side fails, the lock the game's pass
    /// would write on it is collected during the scan and applied after it with the tier's tick,
    /// where the slot's current lock lets it land.
    /// </summary>
    public static partial class FastDispatch
    {
        /// <summary>
        /// Turns only the route path off; the tier path does not read it.
        /// </summary>
        internal static bool RouteOption = true;

        /// <summary>Deferred route lock writes; applied or cleared after the scan.</summary>
        private static StationComponent[] wSt = new StationComponent[64];
        /// <summary>
        /// wSt and wSlot are parallel arrays of wN entries, doubled in Write when full.
        /// </summary>
        private static int[] wSlot = new int[64];
        private static int wN;

        /// <summary>Slots with a tier-0 lock this scan has written to; Blocked lets them through.
        /// Cleared each scan.</summary>
        private static readonly List<StationComponent> uSt = new List<StationComponent>();
        /// <summary>
        /// uSlot[i] belongs to uSt[i]; both are searched linearly by Blocked and Write.
        /// </summary>
        private static readonly List<int> uSlot = new List<int>();

        /// <summary>
        /// Own-slot verdict caches for ScanRoute, used as supState and demState are in Scan.
        /// </summary>
        private static sbyte[] rSup = new sbyte[16], rDem = new sbyte[16];

        /// <summary>
        /// Snapshot of the pass under route verification; rvStations, rvExpected and rvIndex hold
        /// each involved station, a clone of its locks with the predicted writes applied, and its
        /// position in the two lists.
        /// </summary>
        private static StationComponent rvStation;
        private static int rvTier;
        private static int rvStart;
        private static int rvN;
        private static int rvResult;
        private static int rvIter;
        private static int rvIdle;
        private static int rvWork;
        private static int rvStopPartner;
        private static long rvEnergy;
        private static readonly List<StationComponent> rvStations = new List<StationComponent>();
        private static readonly List<StationPriorityLock[]> rvExpected = new List<StationPriorityLock[]>();
        private static readonly Dictionary<StationComponent, int> rvIndex = new Dictionary<StationComponent, int>();

        /// <summary>
        /// Same gate as Active, plus RouteOption.
        /// </summary>
        public static bool RouteActive => Option && RouteOption && IlOk && NoForeignPatches && !VerifyOption;
        public static bool RouteVerifying => VerifyOption && RouteOption && IlOk;

        /// <summary>
        /// RPairs counts pairs visited, RWrites deferred writes collected, RUnblocked tier-0 slots
        /// noted for Blocked.
        /// </summary>
        public static long RCalls, RSkippedCannotLaunch, RSkippedNoStop, RJumped, RStoppedAtStart,
            RFallbacks, REmptyTier, RPairs, RWrites, RUnblocked;
        public static long RVerifyCalls, RVerifyMismatches, RVerifyPredictedStops,
            RVerifyFallbacks, RVerifyLockEntries;

        public static void ResetRouteCounters()
        {
            RCalls = RSkippedCannotLaunch = RSkippedNoStop = RJumped = RStoppedAtStart = RFallbacks =
                REmptyTier = RPairs = RWrites = RUnblocked = 0;
            RVerifyCalls = RVerifyMismatches = RVerifyPredictedStops = RVerifyFallbacks = RVerifyLockEntries = 0;
        }

        /// <summary>The lock duration written for a tier.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static byte LockTicks(int t) => t == 1 ? (byte)10 : (t == 2 || t == 3 ? (byte)30 : (byte)60);

        /// <summary>A lock of a higher tier (numerically lower) on the slot blocks it, unless it
        /// is a tier-0 lock this scan has already written to.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool Blocked(StationComponent x, StationPriorityLock[] locks, int slot, int t)
        {
            // Free when the lock is from this tier or a lower one (priorityIndex >= t) or has no
            // ticks left; e.g. for t 2 a lock (1, 5) blocks, while (3, 5) or (1, 0) does not.
            if (locks[slot].priorityIndex >= t || locks[slot].lockTick <= 0) return false;
            // A live higher lock that is not tier 0 always blocks; so does a tier-0 lock when
            // nothing has been noted this scan.
            if (locks[slot].priorityIndex != 0 || uSt.Count == 0) return true;
            // A tier-0 slot Write noted earlier in this scan is let through.
            for (int i = 0; i < uSt.Count; i++) if (uSt[i] == x && uSlot[i] == slot) return false;
            return true;
        }

        private static void Write(StationComponent x, int slot, int t)
        {
            var locks = x.priorityLocks;
            // A slot held by a tier-0 lock is noted once in uSt/uSlot.
            if (locks[slot].priorityIndex == 0 && locks[slot].lockTick > 0)
            {
                bool seen = false;
                for (int i = 0; i < uSt.Count; i++)
                    if (uSt[i] == x && uSlot[i] == slot) { seen = true; break; }
                if (!seen) { uSt.Add(x); uSlot.Add(slot); }
            }

            // Doubling keeps appends amortised; wN goes back to 0 in ApplyWrites and ClearWrites.
            if (wN == wSt.Length) { Array.Resize(ref wSt, wN * 2); Array.Resize(ref wSlot, wN * 2); }
            wSt[wN] = x;
            wSlot[wN] = slot;
            wN++;
        }

        /// <summary>Apply the deferred writes with this tier's tick, each only where the slot's
        /// current lock lets it land.</summary>
        private static void ApplyWrites(int t)
        {
            if (wN == 0) return;
            var ticks = LockTicks(t);
            for (int i = 0; i < wN; i++)
            {
                var locks = wSt[i].priorityLocks;
                int slot = wSlot[i];
                // A write lands where the slot's lock is tier 0 or at least t, whatever its ticks;
                // e.g. with t 3 a slot locked (2, 7) keeps its lock.
                if (locks[slot].priorityIndex == 0 || locks[slot].priorityIndex >= t)
                {
                    locks[slot].priorityIndex = (byte)t;
                    locks[slot].lockTick = ticks;
                    wSt[i] = null;
                }
            }
            // RWrites counts every collected write, landed or not.
            RWrites += wN;
            RUnblocked += uSt.Count;
            wN = 0;
        }

        private static void ClearWrites()
        {
            for (int i = 0; i < wN; i++) wSt[i] = null;
            wN = 0;
        }

        /// <summary>The pass body, as <see cref="Decide"/>: returns the pair the game stops at,
        /// and any launch refusal.</summary>
        internal static int DecideRoute(
            StationComponent st,
            float shipSailSpeed, float shipWarpSpeed, int shipCarries,
            int t,
            StationComponent[] gStationPool, FactoryProductionStat[] factoryStatPool,
            PlanetFactory[] factories, GalaxyData galaxy,
            out int start, out int n, out bool cannotLaunch)
        {
            start = -1; n = 0; cannotLaunch = false;
            // Entries left from an earlier scan are dropped before this one collects.
            ClearWrites();
            if (uSt.Count != 0) { uSt.Clear(); uSlot.Clear(); }

            var off = st.remotePairOffsets;
            var proc = st.remotePairProcesses;
            // Unlike Decide, a missing offset table counts as an empty tier (-3), while a missing
            // cursor table still falls back (-2).
            if (off == null) return -3;
            if (proc == null) return -2;
            if (off[6] <= 0) return -3;
            // Same tier range and cursor reduction as Decide.
            n = off[t + 1] - off[t];
            if (n <= 0) return -3;
            start = proc[t] % n;
            if (start < 0) return -2;

            try
            {
                int reserve = (shipCarries - 1) * st.deliveryShips / 100;
                var astrosData = galaxy.astrosData;
                int factoryIndex = galaxy.PlanetById(st.planetId).factoryIndex;
                var factoryStat = factoryStatPool[factoryIndex];
                var consumeRegister = factoryStat.consumeRegister;
                var powerSystem = factories[factoryIndex].powerSystem;
                float networkServes = powerSystem.networkServes[powerSystem.consumerPool[st.pcId].networkId];
                var canWarp = shipWarpSpeed > shipSailSpeed + 1f;
                // A launch refusal does not end the pass early here: the scan still runs to
                // collect the locks, with canLaunch false so no pair can stop.
                cannotLaunch = st.idleShipCount == 0 || st.energy <= 6000000L;

                var ctx = new StopCtx(st, t, reserve, networkServes, canWarp, shipSailSpeed, astrosData);
                int result = ScanRoute(st, t, off[t], n, start, !cannotLaunch,
                    ref ctx, gStationPool);
                // On a fallback from the scan, writes collected so far are dropped so none is
                // applied.
                if (result < -1)
                {
                    ClearWrites();
                    uSt.Clear(); uSlot.Clear();
                }
                return result;
            }
            catch (Exception)
            {
                // Any exception likewise drops the collected writes and notes before falling back.
                ClearWrites();
                uSt.Clear(); uSlot.Clear();
                return -2;
            }
        }

        /// <summary>
        /// The pair scan of the route tiers: this station's own slot is checked by Blocked, its
        /// storage without a lock check; a partner whose side fails gets a deferred lock write.
        /// With launching refused no pair stops, but the writes are still collected.
        /// </summary>
        private static int ScanRoute(
            StationComponent st, int t, int from, int n, int start,
            bool canLaunch,
            ref StopCtx ctx,
            StationComponent[] gStationPool)
        {
            var storage = st.storage;
            var locks = st.priorityLocks;
            var pairs = st.remotePairs;
            int count = storage.Length;
            if (rSup.Length < count) { rSup = new sbyte[count]; rDem = new sbyte[count]; }
            Array.Clear(rSup, 0, count);
            Array.Clear(rDem, 0, count);
            int selfId = st.gid;
            int reserve = ctx.reserve;

            int k = start;
            do
            {
                // Counted on every visit, including pairs that end the scan.
                RPairs++;
                ref var p = ref pairs[k + from];
                if (p.supplyId == selfId)
                {
                    // This station supplies: its own check, its partner's checks, and when
                    // everything passes the shared trip test.
                    int s = p.supplyIndex;
                    // This station's own slot is tested only through Blocked; a blocked slot is
                    // passed over with no write.
                    if (!Blocked(st, locks, s, t))
                    {
                        if ((uint)s >= (uint)count) return -2;
                        sbyte c = rSup[s];
                        // Own supply verdict uses PartnerSupplyOk, the OwnSupplyOk threshold
                        // without the lock test Blocked has already made; cached per slot.
                        if (c == 0) { c = PartnerSupplyOk(storage, s, reserve) ? (sbyte)1 : (sbyte)2; rSup[s] = c; }

                        var partner = gStationPool[p.demandId];
                        // A null partner is passed over with no write.
                        if (partner != null)
                        {
                            int d = p.demandIndex;
                            if (c == 1)
                            {
                                // A partner slot under a higher lock gets no write.
                                if (!Blocked(partner, partner.priorityLocks, d, t))
                                {
                                    var sd = partner.storage;
                                    int remoteDemandCount = sd[d].remoteDemandCount;
                                    int totalDemandCount = sd[d].totalDemandCount;
                                    if (remoteDemandCount > 0 && totalDemandCount > 0)
                                    {
                                        // Partner demand passes: a stop when launching is allowed
                                        // and the trip test passes; otherwise the walk moves on
                                        // with no write.
                                        if (canLaunch && SupplyTripStops(ref ctx, partner, out double _)) return k;
                                    }
                                    else
                                        Write(partner, d, t);
                                }
                            }
                            else
                            {
                                // With this station's side failing, the partner's demand slot is
                                // still written when its demand counts fail, with no Blocked test
                                // on the partner here.
                                int remoteDemandCount = partner.storage[d].remoteDemandCount;
                                int totalDemandCount = partner.storage[d].totalDemandCount;
                                if (remoteDemandCount <= 0 || totalDemandCount <= 0) Write(partner, d, t);
                            }
                        }
                    }
                }
                else
                {
                    // This station demands: the mirror roles, hence PartnerSupplyOk and
                    // DemandTripStops here.
                    int d = p.demandIndex;
                    if (!Blocked(st, locks, d, t))
                    {
                        if ((uint)d >= (uint)count) return -2;
                        sbyte c = rDem[d];
                        // Own demand verdict as in OwnDemandOk without its lock test, cached per
                        // slot.
                        if (c == 0) { c = storage[d].remoteDemandCount > 0 && storage[d].totalDemandCount > 0 ? (sbyte)1 : (sbyte)2; rDem[d] = c; }
                        var partner = gStationPool[p.supplyId];
                        if (partner != null)
                        {
                            int s = p.supplyIndex;
                            if (c == 1)
                            {
                                if (!Blocked(partner, partner.priorityLocks, s, t))
                                {
                                    if (PartnerSupplyOk(partner.storage, s, reserve))
                                    {
                                        // A demand-side stop needs no energy check, as in
                                        // DemandTripStops.
                                        if (canLaunch && DemandTripStops(ref ctx, partner)) return k;
                                    }
                                    else
                                        Write(partner, s, t);
                                }
                            }
                            else if (!PartnerSupplyOk(partner.storage, s, reserve))
                                Write(partner, s, t);
                        }
                    }
                }

                k++;
                if (k == n) k = 0;
            } while (k != start);

            return -1;
        }

        internal static bool RoutePrefix(
            StationComponent st,
            float shipSailSpeed, float shipWarpSpeed, int shipCarries,
            int priorityIndex,
            StationComponent[] gStationPool, FactoryProductionStat[] factoryStatPool,
            PlanetFactory[] factories, GalaxyData galaxy)
        {
            RCalls++;
            var scan = DecideRoute(st, shipSailSpeed, shipWarpSpeed, shipCarries, priorityIndex,
                gStationPool, factoryStatPool, factories, galaxy, out int start, out int n, out bool cannot);
            // Unlike Prefix, an empty tier is skipped here: _tmp_iter_remote advances and the
            // cursor is left as it is.
            if (scan == -3) { IterRef(st)++; REmptyTier++; return false; }
            // DecideRoute has already dropped its writes, so the game runs on untouched locks.
            if (scan == -2) { RFallbacks++; return true; }
            // The collected locks land with this tier's tick whether the pass then stops or is
            // skipped.
            ApplyWrites(priorityIndex);
            if (uSt.Count != 0) { uSt.Clear(); uSlot.Clear(); }

            if (scan >= 0)
            {
                // Cursor set onto the predicted pair, as in Prefix.
                st.remotePairProcesses[priorityIndex] = scan;
                if (scan == start) RStoppedAtStart++;
                else RJumped++;
                return true;
            }

            // No stop: the game's increment of its iteration counter and cursor.
            IterRef(st)++;
            st.remotePairProcesses[priorityIndex] = (start + 1 == n) ? 0 : start + 1;
            if (cannot) RSkippedCannotLaunch++;
            else RSkippedNoStop++;
            return false;
        }

        internal static void RouteVerifyBefore(
            StationComponent st,
            float shipSailSpeed, float shipWarpSpeed, int shipCarries,
            int t,
            StationComponent[] gStationPool, FactoryProductionStat[] factoryStatPool,
            PlanetFactory[] factories, GalaxyData galaxy)
        {
            rvStation = null;
            var scan = DecideRoute(st, shipSailSpeed, shipWarpSpeed, shipCarries, t,
                gStationPool, factoryStatPool, factories, galaxy, out int start, out int n, out bool cannot);
            // -2 and -3 leave the game unchecked; only -2 counts as a verify fallback.
            if (scan < -1)
            {
                if (scan == -2) RVerifyFallbacks++;
                ClearWrites();
                return;
            }

            try
            {
                // The lists are reused between passes; cleared here and again after the
                // comparison.
                rvStations.Clear();
                rvExpected.Clear();
                rvIndex.Clear();
                // The station and every partner of the tier's pairs get a cloned lock array, each
                // station once; out-of-range ids and null pool entries are skipped.
                AddVerifyStation(st);
                int off = st.remotePairOffsets[t];
                for (int kk = 0; kk < n; kk++)
                {
                    ref var pp = ref st.remotePairs[off + kk];
                    int partnerId = pp.supplyId == st.gid ? pp.demandId : pp.supplyId;
                    if ((uint)partnerId < (uint)gStationPool.Length && gStationPool[partnerId] != null)
                        AddVerifyStation(gStationPool[partnerId]);
                }

                // Predicted writes are replayed onto the clones with ApplyWrites' landing rule,
                // leaving the live locks for the game's pass.
                byte ticks = LockTicks(t);
                for (int i = 0; i < wN; i++)
                {
                    // A written station with no clone makes this lookup throw, which the catch
                    // turns into a fallback.
                    var exp = rvExpected[rvIndex[wSt[i]]];
                    int slot = wSlot[i];
                    if (exp[slot].priorityIndex == 0 || exp[slot].priorityIndex >= t)
                    {
                        exp[slot].priorityIndex = (byte)t;
                        exp[slot].lockTick = ticks;
                    }
                }
                // -1 without a stop; otherwise the partner id of the stopped pair, which
                // RouteVerifyAfter compares with each station's gid.
                rvStopPartner = -1;
                if (scan >= 0)
                {
                    ref var pr = ref st.remotePairs[off + scan];
                    rvStopPartner = pr.supplyId == st.gid ? pr.demandId : pr.supplyId;
                    RVerifyPredictedStops++;
                }
            }
            catch (Exception)
            {
                RVerifyFallbacks++;
                ClearWrites();
                return;
            }

            // The writes were only replayed onto clones, never applied, so the collection is
            // cleared before the game runs.
            ClearWrites();
            uSt.Clear(); uSlot.Clear();
            rvStation = st;
            rvTier = t;
            rvStart = start;
            rvN = n;
            rvResult = scan;
            rvIter = IterRef(st);
            rvEnergy = st.energy;
            rvIdle = st.idleShipCount;
            rvWork = st.workShipCount;
        }

        private static void AddVerifyStation(StationComponent x)
        {
            // Stations without a lock array are not tracked; each tracked station is cloned only
            // once.
            if (rvIndex.ContainsKey(x) || x.priorityLocks == null) return;
            rvIndex[x] = rvStations.Count;
            rvStations.Add(x);
            rvExpected.Add((StationPriorityLock[])x.priorityLocks.Clone());
        }

        internal static void RouteVerifyAfter(StationComponent st, int priorityIndex)
        {
            if (rvStation == null || rvStation != st || rvTier != priorityIndex) return;
            rvStation = null;
            RVerifyCalls++;

            int expected = rvResult >= 0 ? (rvResult + 1) % rvN : (rvStart + 1) % rvN;
            int cursor = st.remotePairProcesses[priorityIndex];
            int iter = IterRef(st);
            string detail = null;
            // Cursor and counter are checked first; only when they match are launches, then locks
            // compared, and the first difference found becomes the logged detail.
            if (cursor != expected || iter != rvIter + 1)
                detail = $"expected cursor {expected}, game left {cursor}; _tmp_iter_remote {rvIter} -> {iter}";
            else
            {
                if (rvResult < 0 && (st.energy != rvEnergy || st.idleShipCount != rvIdle || st.workShipCount != rvWork))
                    detail = $"no stop predicted, but energy {rvEnergy} -> {st.energy}, idle vessels {rvIdle} -> {st.idleShipCount}, working {rvWork} -> {st.workShipCount}";
                else
                {
                    byte ticks = LockTicks(rvTier);
                    for (int i = 0; i < rvStations.Count && detail == null; i++)
                    {
                        var x = rvStations[i];
                        var exp = rvExpected[i];
                        var now = x.priorityLocks;
                        // Only this station and the stop's partner may get the game's own lock
                        // writes beyond the predicted ones.
                        bool mayWrite = rvResult >= 0 && (x == st || x.gid == rvStopPartner);
                        // Compared over the common length of the two arrays.
                        for (int j = 0; j < exp.Length && j < now.Length; j++)
                        {
                            RVerifyLockEntries++;
                            if (now[j].priorityIndex != exp[j].priorityIndex || now[j].lockTick != exp[j].lockTick)
                            {
                                // A difference is accepted only where it matches a write from the
                                // game's stop: this tier and its tick, on a slot the landing rule
                                // lets through.
                                bool asGame = mayWrite && now[j].priorityIndex == rvTier && now[j].lockTick == ticks
                                              && (exp[j].priorityIndex == 0 || exp[j].priorityIndex >= rvTier);
                                if (!asGame)
                                {
                                    detail = $"lock of station {x.gid} slot {j}: predicted ({exp[j].priorityIndex}, {exp[j].lockTick}), game left ({now[j].priorityIndex}, {now[j].lockTick})";
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            // Tracking lists are emptied whether or not a mismatch was found.
            rvStations.Clear();
            rvExpected.Clear();
            rvIndex.Clear();
            if (detail == null) return;

            RVerifyMismatches++;
            // As on the tier path, the first 20 mismatches are logged, the 21st notes the cut-off,
            // and counting continues.
            if (RVerifyMismatches <= 20)
                Plugin.Log?.LogWarning(
                    $"VerifyFastDispatchScan (route tiers) MISMATCH #{RVerifyMismatches}: station {st.gid} tier {priorityIndex} pairs {rvN} start {rvStart}; "
                    + $"scan said {(rvResult >= 0 ? "stop at " + rvResult : "no stop")}; {detail}");
            else if (RVerifyMismatches == 21)
                Plugin.Log?.LogWarning("VerifyFastDispatchScan (route tiers): more mismatches, only counted from now on.");
        }
    }
}
