/*
 * Predicts, before the game's DetermineDispatch runs for one station and priority tier, which
 * supply/demand pair its pass will stop on, using the game's checks in the game's order. Prefix
 * calls Decide, which reads the station-wide values the game reads and hands them to Scan. Scan
 * walks the tier's pairs from the cursor, caches each own storage slot's verdict, and tests
 * partners through the pair predicates with a StopCtx. On a stop the game runs with its cursor
 * moved; otherwise Prefix advances the cursor and _tmp_iter_remote and the game's pass is skipped.
 * VerifyBefore and VerifyAfter bracket an unskipped pass through the shared v* fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace NearestStationFirst
{
    /// <summary>
    /// StationComponent.DetermineDispatch rebuilt around the cursor move.
    ///
    /// The pair scan runs ahead of the game's pass with the game's own predicates. A pass that
    /// stops gets its cursor set onto the pair and the game runs it; a pass that cannot stop has
    /// its cursor and _tmp_iter_remote advanced as the game would, and the game's pass is skipped.
    ///
    /// Preconditions, shared by the tier and the route paths:
    ///   - Fingerprint of the three game methods matches the one written against (CheckIl).
    ///   - No other mod patches the three methods (CheckForeignPatches, below).
    /// </summary>
    public static partial class FastDispatch
    {
        /// <summary>Fingerprint of the three game methods this code was written against.</summary>
        public const ulong ExpectedFingerprint = 16934976873440948821UL;

        /// <summary>_tmp_iter_remote, the game's private iteration counter.</summary>
        internal static readonly AccessTools.FieldRef<StationComponent, int> IterRef =
            AccessTools.FieldRefAccess<StationComponent, int>("_tmp_iter_remote");

        /// <summary>
        /// Resolved once when the type loads; null when the game has no such method, which CheckIl
        /// reports before anything else.
        /// </summary>
        public static readonly MethodInfo DetermineDispatch =
            AccessTools.Method(typeof(StationComponent), "DetermineDispatch");

        /// <summary>
        /// Read by CheckIl for the fingerprint and by CheckForeignPatches for other mods' patches.
        /// </summary>
        public static readonly MethodInfo SetPriorityLock =
            AccessTools.Method(typeof(StationComponent), "SetPriorityLock");

        /// <summary>
        /// The scan calls this method directly in SupplyTripStops, so its bytes belong in the
        /// fingerprint and its patches in the foreign-patch check.
        /// </summary>
        public static readonly MethodInfo CalcTripEnergyCost =
            AccessTools.Method(typeof(StationComponent), "CalcTripEnergyCost");

        public static int TraceTier = -1;

        public static int TraceStart = -1;

        public static int TraceGid;

        internal static bool Option = true;
        internal static bool VerifyOption;
        internal static bool IlOk;
        /// <summary>
        /// Rewritten by every CheckForeignPatches call; it starts true, so the scan is allowed
        /// until a check finds a foreign patch.
        /// </summary>
        internal static bool NoForeignPatches = true;
        /// <summary>
        /// Per-scan verdict caches indexed by this station's storage slot: 0 not yet checked, 1 own
        /// side passes, 2 fails. They are shared static buffers, grown in Scan to the storage
        /// length and cleared at each scan, so only one scan may use them at a time.
        /// </summary>
        private static sbyte[] supState = new sbyte[16];
        private static sbyte[] demState = new sbyte[16];

        /// <summary>
        /// Verify mode turns the fast path off so the game always runs its own pass to compare
        /// against; Verifying itself needs neither Option nor NoForeignPatches.
        /// </summary>
        public static bool Active => Option && IlOk && NoForeignPatches && !VerifyOption;
        public static bool Verifying => VerifyOption && IlOk;

        /// <summary>_tmp_iter_remote of a station.</summary>
        public static int Iter(StationComponent st) => IterRef(st);

        /// <summary>
        /// Fingerprint holds the last value CheckIl computed; the counters are bumped by Prefix and
        /// the verify pair and zeroed only by ResetCounters.
        /// </summary>
        public static ulong Fingerprint;
        public static long Calls;
        public static long SkippedCannotLaunch;
        public static long SkippedNoStop;
        public static long Jumped;
        public static long StoppedAtStart;
        public static long Fallbacks;
        public static long EmptyTier;

        public static long VerifyCalls;
        public static long VerifyMismatches;
        public static long VerifyPredictedStops;
        public static long VerifyPredictedCannotLaunch;
        public static long VerifyFallbacks;

        /// <summary>
        /// Snapshot VerifyBefore takes for the one pass in flight; vStation null means there is
        /// nothing to compare.
        /// </summary>
        private static StationComponent vStation;
        private static int vTier;
        private static int vStart;
        private static int vN;
        private static int vResult;
        private static int vIter;
        private static int vIdle;
        private static int vWork;
        private static int vCursorBefore;
        private static long vEnergy;
        private static bool vCannot;

        public static void ResetCounters()
        {
            // Chained assignment zeroes every tier and verify counter; Fingerprint and the option
            // flags keep their values.
            EmptyTier = Fallbacks = StoppedAtStart = Jumped =
                SkippedNoStop = SkippedCannotLaunch = Calls = 0;
            VerifyFallbacks = VerifyPredictedCannotLaunch = VerifyPredictedStops =
                VerifyMismatches = VerifyCalls = 0;
            ResetRouteCounters();
        }

        /// <summary>Bytes of the three methods versus the ones written against; on failure the
        /// scan defers to the game.</summary>
        public static bool CheckIl(out string detail)
        {
            // Any exception while hashing becomes a false result carrying its message, so the
            // check never throws to its caller.
            try
            {
                // Checked first, so the fingerprint is only ever computed over three resolved
                // methods.
                if (DetermineDispatch == null || SetPriorityLock == null || CalcTripEnergyCost == null)
                {
                    detail = "a game method is missing (DetermineDispatch / SetPriorityLock / CalcTripEnergyCost)";
                    return false;
                }

                // Stored even when it does not match, so the public value and the log show what
                // the running game has.
                Fingerprint = IlFingerprint.Of(DetermineDispatch, SetPriorityLock, CalcTripEnergyCost);
                if (Fingerprint != ExpectedFingerprint)
                {
                    detail =
                        $"the game's dispatch code changed (fingerprint {Fingerprint:X16}, written against {ExpectedFingerprint:X16})";
                    return false;
                }

                detail = $"fingerprint {Fingerprint:X16} ok";
                return true;
            }
            catch (Exception e)
            {
                detail = "fingerprint could not be computed: " + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Joined owner list of the previous check; it starts empty, which equals the string of a
        /// clean check, so a first clean check logs nothing.
        /// </summary>
        private static string lastForeign = "";

        /// <summary>A mod that patches any of the three game methods writes behind the scan's
        /// back; while one does, the game's own scanning is used. The change is logged once.</summary>
        /// <param name="allowedOwners">Harmony owner ids whose patches are accepted.</param>
        public static void CheckForeignPatches(params string[] allowedOwners)
        {
            // Each entry is an owner and method name, added once however many patches that owner
            // has there.
            var foreign = new List<string>();
            foreach (var m in new[] { DetermineDispatch, SetPriorityLock, CalcTripEnergyCost })
            {
                // An unresolved method has nothing to inspect; CheckIl already fails for it.
                if (m == null) continue;
                // Harmony returns no patch info for a method nobody patches.
                var info = Harmony.GetPatchInfo(m);
                if (info == null) continue;
                Collect(info.Prefixes, allowedOwners, foreign, m.Name);
                Collect(info.Transpilers, allowedOwners, foreign, m.Name);
                Collect(info.Finalizers, allowedOwners, foreign, m.Name);
                // On DetermineDispatch postfixes are not counted as foreign; on the other two
                // methods prefixes, transpilers, finalizers and postfixes all count.
                if (m != DetermineDispatch) Collect(info.Postfixes, allowedOwners, foreign, m.Name);
            }
            // Compared as a joined string, so only a change in the found set or its order logs;
            // repeated calls with the same result stay silent.
            string now = string.Join(", ", foreign.ToArray());
            // Updated on every call, even when the log line below is suppressed.
            NoForeignPatches = foreign.Count == 0;
            if (now == lastForeign) return;
            lastForeign = now;
            if (foreign.Count > 0)
                Plugin.Log?.LogWarning(
                    "FastDispatchScan off: other mods patch the dispatch code (" + now
                    + "); the game's own scanning is used.");
            else
                Plugin.Log?.LogInfo(
                    "FastDispatchScan: no other mod patches the dispatch code any more.");
        }

        private static void Collect(IEnumerable<Patch> patches, string[] allowed,
            List<string> owners, string method)
        {
            if (patches == null) return;
            foreach (var p in patches)
            {
                // An owner not in allowedOwners is foreign; with no allowed owners every patch
                // counts.
                if (Array.IndexOf(allowed, p.owner) < 0)
                {
                    string s = p.owner + " (" + method + ")";
                    if (!owners.Contains(s)) owners.Add(s);
                }
            }
        }

        /// <summary>The pass body, readable and testable on its own. Returns the pair it stops at
        /// (-1 for none, -2 to fall back to the game, -3 for an empty tier) and any launch refusal.</summary>
        internal static int Decide(
            StationComponent st,
            float shipSailSpeed, float shipWarpSpeed, int shipCarries,
            int priorityIndex,
            StationComponent[] gStationPool, FactoryProductionStat[] factoryStatPool,
            PlanetFactory[] factories, GalaxyData galaxy,
            out int start, out int n, out bool cannotLaunch)
        {
            // Outs are set first so every early return leaves them defined; start -1 and n 0 mean
            // no cursor was read.
            start = -1; n = 0; cannotLaunch = false;
            var off = st.remotePairOffsets;
            var proc = st.remotePairProcesses;
            // Without pair tables the station is left to the game's own code (-2).
            if (off == null || proc == null) return -2;
            // off[6] not positive, or an empty range for this tier, gives -3, and Prefix then lets
            // the game run.
            if (off[6] <= 0) return -3;
            // The tier's pairs sit at remotePairs[off[t] .. off[t+1]-1]; e.g. off[2] 5 and off[3]
            // 9 give n 4 pairs at 5 to 8 for tier 2.
            n = off[priorityIndex + 1] - off[priorityIndex];
            if (n <= 0) return -3;
            // The stored cursor is taken modulo n; a negative cursor leaves a negative remainder
            // in C#, and that case goes to the game.
            start = proc[priorityIndex] % n;
            if (start < 0) return -2;

            try
            {
                // Threshold the supply checks compare counts against, with integer division; e.g.
                // shipCarries 100 and deliveryShips 50 give 99*50/100 = 49.
                int reserve = (shipCarries - 1) * st.deliveryShips / 100;
                var astrosData = galaxy.astrosData;
                // Any exception from these lookups, such as a missing planet, factory or power
                // consumer, ends in the catch and returns -2, so the game's own pass runs.
                int factoryIndex = galaxy.PlanetById(st.planetId).factoryIndex;
                var factoryStat = factoryStatPool[factoryIndex];
                var consumeRegister = factoryStat.consumeRegister;   // read, as the game does
                var powerSystem = factories[factoryIndex].powerSystem;
                // networkServes is the served share of the power network this station's consumer is
                // on; SupplyTripStops lets a trip pass when it is above 0.1 even if stored energy
                // is short.
                float networkServes = powerSystem.networkServes[powerSystem.consumerPool[st.pcId].networkId];
                // Warp counts as available only when the warp speed beats the sail speed by more
                // than 1.
                var canWarp = shipWarpSpeed > shipSailSpeed + 1f;
                // Tested after the reads above, so a station whose reads throw still falls back
                // rather than being skipped; with no idle ship or energy at or below 6000000 no
                // pair can stop, and -1 with cannotLaunch set makes Prefix skip the pass.
                if (st.idleShipCount == 0 || st.energy <= 6000000L) { cannotLaunch = true; return -1; }

                return Scan(st, priorityIndex, off[priorityIndex], n, start, reserve, networkServes, canWarp,
                    shipSailSpeed, gStationPool, astrosData);
            }
            catch (Exception)
            {
                // -2 hands the pass back to the game whenever the prediction itself fails.
                return -2;
            }
        }

        /// <summary>The pair scan of the tier pass.</summary>
        private static int Scan(
            StationComponent st, int priorityIndex, int from, int n, int start,
            int reserve, float networkServes, bool canWarp, float shipSailSpeed,
            StationComponent[] gStationPool, AstroData[] astrosData)
        {
            var storage = st.storage;
            var locks = st.priorityLocks;
            var pairs = st.remotePairs;
            int count = storage.Length;
            // The caches only grow; when they are longer than count, the tail past count is never
            // cleared, and the slot bound checks below keep it from being read.
            if (supState.Length < count) { supState = new sbyte[count]; demState = new sbyte[count]; }
            Array.Clear(supState, 0, count);
            Array.Clear(demState, 0, count);
            int selfId = st.gid;
            var ctx = new StopCtx(st, priorityIndex, reserve, networkServes, canWarp, shipSailSpeed, astrosData);

            // Visits all n pairs exactly once in the game's order, from start round to start-1,
            // and returns the first pair that stops as its offset within the tier.
            int k = start;
            do
            {
                ref var p = ref pairs[k + from];
                // supplyId equal to this station's gid means this station supplies on this pair;
                // otherwise it demands.
                if (p.supplyId == selfId)
                {
                    int s = p.supplyIndex;
                    // An out-of-range slot goes to the game (-2) instead of being indexed.
                    if ((uint)s >= (uint)count) return -2;
                    sbyte c = supState[s];
                    // The own-side verdict depends only on this station's slot, which the scan
                    // never changes, so it is computed once per slot and reused by every later
                    // pair on that slot.
                    if (c == 0) { c = OwnSupplyOk(storage, locks, s, priorityIndex, reserve) ? (sbyte)1 : (sbyte)2; supState[s] = c; }
                    if (c == 1 && SupplyPairStops(ref ctx, gStationPool[p.demandId], p.demandIndex)) return k;
                }
                else
                {
                    int d = p.demandIndex;
                    if ((uint)d >= (uint)count) return -2;
                    sbyte c = demState[d];
                    if (c == 0) { c = OwnDemandOk(storage, locks, d, priorityIndex) ? (sbyte)1 : (sbyte)2; demState[d] = c; }
                    if (c == 1 && DemandPairStops(ref ctx, gStationPool[p.supplyId], p.supplyIndex)) return k;
                }
                k++;
                // Wraparound: n 4 and start 2 visit 2, 3, 0, 1 and end back at 2.
                if (k == n) k = 0;
            } while (k != start);
            return -1;
        }

        /// <summary>The checks of this station as supplier, everything that runs before the
        /// partner's station reference: this station's own fields and the index alone.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool OwnSupplyOk(StationStore[] storage, StationPriorityLock[] priorityLocks, int s, int priorityIndex, int reserve)
        {
            // A lock from a higher tier (numerically lower priorityIndex) with ticks left excludes
            // the slot.
            if (priorityLocks[s].priorityIndex < priorityIndex && priorityLocks[s].lockTick > 0) return false;
            int need = reserve;
            int max = storage[s].max;
            // When max is at most reserve the threshold drops to max-1, floored at 0; e.g. max 20
            // and reserve 49 give 19, so a slot holding 20 can still ship, and max 0 gives 0.
            if (max <= need) { need = max - 1; if (need < 0) need = 0; }
            // Stock, remote supply and total supply must all exceed the threshold.
            return storage[s].count > need && storage[s].remoteSupplyCount > need && storage[s].totalSupplyCount > need;
        }

        /// <summary>The two checks of this station as demander, everything that precedes the
        /// partner's reference.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool OwnDemandOk(StationStore[] storage, StationPriorityLock[] priorityLocks, int s, int priorityIndex)
        {
            if (priorityLocks[s].priorityIndex < priorityIndex && priorityLocks[s].lockTick > 0) return false;
            // Both demand counts must be positive; zero or negative fails.
            return storage[s].remoteDemandCount > 0 && storage[s].totalDemandCount > 0;
        }

        /// <summary>This station supplies, the partner demands. False where the predicate fails;
        /// the trip half is kept apart.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool SupplyPairStops(ref StopCtx c, StationComponent partner, int demandIndex)
        {
            // A pool entry that is null never stops the pass.
            if (partner == null) return false;
            if (partner.priorityLocks[demandIndex].priorityIndex < c.priorityIndex
                && partner.priorityLocks[demandIndex].lockTick > 0) return false;
            int remoteDemandCount = partner.storage[demandIndex].remoteDemandCount;
            int totalDemandCount = partner.storage[demandIndex].totalDemandCount;
            if (remoteDemandCount <= 0 || totalDemandCount <= 0) return false;
            // The trip test runs only after the partner's lock and demand checks pass.
            if (!SupplyTripStops(ref c, partner, out double distance)) return false;
            // With NearerSupplier active, HoldBack is also asked, using the distance just
            // computed; true counts as no stop at this pair.
            if (NearerSupplier.Active && NearerSupplier.HoldBack(ref c, partner, demandIndex, distance)) return false;
            return true;
        }

        /// <summary>The trip half of the supply predicate, shared with the route pass: range and
        /// energy as the game computes them, and the distance for callers that need it.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool SupplyTripStops(ref StopCtx c, StationComponent partner, out double distance)
        {
            var astrosData = c.astrosData;
            int planetId = c.planetId;
            int planetId2 = partner.planetId;
            // The distance is centre to centre of the two planets plus both radii; it is set even
            // when the result is false.
            distance = (astrosData[planetId].uPos - astrosData[planetId2].uPos).magnitude
                     + astrosData[planetId].uRadius + astrosData[planetId2].uRadius;
            // In range only when strictly shorter than tripRangeShips.
            bool inRange = distance < c.tripRangeShips;
            bool far = distance >= c.warpEnableDist;
            // & binds tighter than &&, so this reads (warperNecessary & far) && (...): a trip at
            // or beyond warpEnableDist with warperNecessary set needs at least 2 warpers and warp
            // available.
            if (c.warperNecessary & far && (c.warperCount < 2 || !c.canWarp)) inRange = false;
            if (!inRange) return false;
            // Stops when stored energy covers CalcTripEnergyCost, or when networkServes is above
            // 0.1 whatever the cost.
            long energyCost = c.st.CalcTripEnergyCost(distance, c.shipSailSpeed, c.canWarp);
            return c.energy >= energyCost || c.networkServes > 0.1f;
        }

        /// <summary>The partner's supplier checks and range in the game's own order; each
        /// continue in the game's loop is the false of its function.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool DemandPairStops(ref StopCtx c, StationComponent partner, int supplyIndex)
        {
            if (partner == null) return false;
            if (partner.priorityLocks[supplyIndex].priorityIndex < c.priorityIndex
                && partner.priorityLocks[supplyIndex].lockTick > 0) return false;
            if (!PartnerSupplyOk(partner.storage, supplyIndex, c.reserve)) return false;
            return DemandTripStops(ref c, partner);
        }

        /// <summary>The partner's supply checks, continue for continue.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool PartnerSupplyOk(StationStore[] storage, int supplyIndex, int reserve)
        {
            int need = reserve;
            int max = storage[supplyIndex].max;
            int count = storage[supplyIndex].count;
            int remoteSupplyCount = storage[supplyIndex].remoteSupplyCount;
            int totalSupplyCount = storage[supplyIndex].totalSupplyCount;
            // Same clamp as OwnSupplyOk, on the partner's slot; ScanRoute also uses it for this
            // station's own supply slot.
            if (max <= need)
            {
                need = max - 1;
                if (need < 0) need = 0;
            }
            return count > need && remoteSupplyCount > need && totalSupplyCount > need;
        }

        /// <summary>The partner's range, the orbital-collector gate and the warp gate.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool DemandTripStops(ref StopCtx c, StationComponent partner)
        {
            var astrosData = c.astrosData;
            int planetId = c.planetId;
            int planetId2 = partner.planetId;
            double distance = (astrosData[planetId].uPos - astrosData[planetId2].uPos).magnitude
                            + astrosData[planetId].uRadius + astrosData[planetId2].uRadius;
            bool inRange = distance < c.tripRangeShips;
            // Collector stations are refused as partners unless includeOrbitCollector is set.
            if (inRange && !c.includeOrbitCollector && partner.isCollector) inRange = false;
            bool far = distance >= c.warpEnableDist;
            // Same warper rule as SupplyTripStops; unlike there, this side has no energy test.
            if (c.warperNecessary & far && (c.warperCount < 2 || !c.canWarp)) inRange = false;
            return inRange;
        }

        /// <summary>True: the game runs its pass, with the cursor set on the predicted stop where
        /// there is one. False: no pair can stop; the cursor and _tmp_iter_remote are advanced
        /// as the game would and its pass is skipped.</summary>
        internal static bool Prefix(
            StationComponent st,
            float shipSailSpeed, float shipWarpSpeed, int shipCarries,
            int priorityIndex,
            StationComponent[] gStationPool, FactoryProductionStat[] factoryStatPool,
            PlanetFactory[] factories, GalaxyData galaxy)
        {
            Calls++;
            var scan = Decide(st, shipSailSpeed, shipWarpSpeed, shipCarries, priorityIndex,
                gStationPool, factoryStatPool, factories, galaxy, out int start, out int n, out bool cannot);
            // An empty tier and a fallback both leave the game's pass to run unchanged.
            if (scan == -3) { EmptyTier++; return true; }
            if (scan == -2) { Fallbacks++; return true; }
            if (scan >= 0)
            {
                // The cursor is set onto the predicted pair so the game's pass runs from there;
                // VerifyAfter expects the game to leave it one past this pair.
                st.remotePairProcesses[priorityIndex] = scan;
                if (scan == start) StoppedAtStart++;
                else Jumped++;
                return true;
            }

            // Not a predicted stop: the game's increment of its iteration counter and cursor.
            IterRef(st)++;
            st.remotePairProcesses[priorityIndex] = (start + 1 == n) ? 0 : start + 1;
            if (cannot) SkippedCannotLaunch++;
            else SkippedNoStop++;
            // False tells the caller the game's pass is not to run.
            return false;
        }

        /// <summary>While verifying: compute the prediction now, before the game decides.
        /// Compared after it, together with what the game did to the station.</summary>
        internal static void VerifyBefore(
            StationComponent st,
            float shipSailSpeed, float shipWarpSpeed, int shipCarries,
            int priorityIndex,
            StationComponent[] gStationPool, FactoryProductionStat[] factoryStatPool,
            PlanetFactory[] factories, GalaxyData galaxy)
        {
            // Cleared first, so a fallback leaves VerifyAfter nothing to compare.
            vStation = null;
            var scan = Decide(st, shipSailSpeed, shipWarpSpeed, shipCarries, priorityIndex,
                gStationPool, factoryStatPool, factories, galaxy, out int start, out int n, out bool cannot);
            if (scan < -1)
            {
                // -1 is the scan completing without a stop and is compared; -2/-3 leave the
                // game running unchecked.
                VerifyFallbacks++;
                return;
            }

            // The snapshot is taken before the game runs; VerifyAfter compares against it.
            vStation = st; vTier = priorityIndex; vStart = start; vN = n; vResult = scan; vCannot = cannot;
            vCursorBefore = st.remotePairProcesses[priorityIndex];
            vIter = IterRef(st);
            vEnergy = st.energy;
            vIdle = st.idleShipCount;
            vWork = st.workShipCount;
            if (scan >= 0) VerifyPredictedStops++;
            if (cannot) VerifyPredictedCannotLaunch++;
        }

        internal static void VerifyAfter(StationComponent st, int priorityIndex)
        {
            // Only the pass VerifyBefore snapshotted is compared, and only once, since vStation is
            // cleared at once.
            if (vStation == null || vStation != st || vTier != priorityIndex) return;
            vStation = null;
            VerifyCalls++;

            // The game leaves the cursor one past where it stopped or, without a stop, one past
            // start; e.g. vN 5 and vResult 4 expect 0.
            int expected = vResult >= 0 ? (vResult + 1) % vN : (vStart + 1) % vN;
            int cursor = st.remotePairProcesses[priorityIndex];
            int iter = IterRef(st);
            // The game's pass must have bumped _tmp_iter_remote exactly once.
            bool ok = cursor == expected && iter == vIter + 1;
            // Without a predicted stop nothing may launch, so energy and both ship counts must be
            // unchanged.
            if (vResult < 0)
                ok = ok && st.energy == vEnergy
                     && st.idleShipCount == vIdle && st.workShipCount == vWork;
            if (ok) return;

            VerifyMismatches++;
            // Only the first 20 mismatches are logged in full and the 21st notes the cut-off;
            // counting continues.
            if (VerifyMismatches <= 20)
                Plugin.Log?.LogWarning(
                    $"VerifyFastDispatchScan MISMATCH #{VerifyMismatches}: station {st.gid} tier {priorityIndex} pairs {vN} "
                    + $"start {vStart} (cursor before {vCursorBefore}); scan said {(vResult >= 0 ? "stop at " + vResult : vCannot ? "cannot launch" : "no stop")}, "
                    + $"expected cursor {expected}, game left {cursor}; _tmp_iter_remote {vIter} -> {iter}; "
                    + $"energy {vEnergy} -> {st.energy}, idle vessels {vIdle} -> {st.idleShipCount}, working {vWork} -> {st.workShipCount}");
            else if (VerifyMismatches == 21)
                Plugin.Log?.LogWarning("VerifyFastDispatchScan: more mismatches, only counted from now on.");
        }

        /// <summary>The station's values the pair predicates read, fixed for the whole scan.</summary>
        internal struct StopCtx
        {
            /// <summary>
            /// Station fields are copied when the context is built, so a change during the scan is
            /// not seen; st is kept for the CalcTripEnergyCost call.
            /// </summary>
            internal readonly StationComponent st;
            internal readonly int priorityIndex;
            internal readonly int planetId;
            internal readonly int warperCount;
            internal readonly int reserve;
            internal readonly long energy;
            internal readonly double tripRangeShips;
            internal readonly double warpEnableDist;
            internal readonly bool warperNecessary;
            internal readonly bool includeOrbitCollector;
            internal readonly bool canWarp;
            internal readonly float networkServes;
            internal readonly float shipSailSpeed;
            internal readonly AstroData[] astrosData;

            internal StopCtx(StationComponent st, int priorityIndex, int reserve, float networkServes, bool canWarp,
                float shipSailSpeed, AstroData[] astrosData)
            {
                this.st = st;
                this.priorityIndex = priorityIndex;
                planetId = st.planetId;
                warperCount = st.warperCount;
                this.reserve = reserve;
                energy = st.energy;
                tripRangeShips = st.tripRangeShips;
                warpEnableDist = st.warpEnableDist;
                warperNecessary = st.warperNecessary;
                includeOrbitCollector = st.includeOrbitCollector;
                this.canWarp = canWarp;
                this.networkServes = networkServes;
                this.shipSailSpeed = shipSailSpeed;
                this.astrosData = astrosData;
            }
        }
    }

    /// <summary>
    /// Hands each pass of DetermineDispatch to the tier scan (tiers 0 and 5) or the route scan
    /// (tiers 1 to 4), or brackets it for verification; a dispatching pass then has its cursor moved
    /// to the next own-slot group.
    /// </summary>
    [HarmonyPatch]
    internal static class FastDispatchPatches
    {
        // A false from Prefix or RoutePrefix skips the game's pass, whose result stays false.
        [HarmonyPrefix, HarmonyPatch(typeof(StationComponent), nameof(StationComponent.DetermineDispatch))]
        static bool Before(StationComponent __instance, float shipSailSpeed, float shipWarpSpeed, int shipCarries,
            int priorityIndex, StationComponent[] gStationPool, FactoryProductionStat[] factoryStatPool,
            PlanetFactory[] factories, GalaxyData galaxy)
        {
            NearerSupplier.Carries = shipCarries;
            if (priorityIndex >= 1 && priorityIndex <= 4)
            {
                if (FastDispatch.RouteVerifying)
                    FastDispatch.RouteVerifyBefore(__instance, shipSailSpeed, shipWarpSpeed, shipCarries, priorityIndex, gStationPool, factoryStatPool, factories, galaxy);
                else if (FastDispatch.RouteActive)
                    return FastDispatch.RoutePrefix(__instance, shipSailSpeed, shipWarpSpeed, shipCarries, priorityIndex, gStationPool, factoryStatPool, factories, galaxy);
            }
            else if (FastDispatch.Verifying)
                FastDispatch.VerifyBefore(__instance, shipSailSpeed, shipWarpSpeed, shipCarries, priorityIndex, gStationPool, factoryStatPool, factories, galaxy);
            else if (FastDispatch.Active)
                return FastDispatch.Prefix(__instance, shipSailSpeed, shipWarpSpeed, shipCarries, priorityIndex, gStationPool, factoryStatPool, factories, galaxy);
            return true;
        }

        // The game left the cursor one past the dispatched pair; it moves on to the first pair of the
        // next own slot, from the index's slot blocks where the tier was laid out by the index.
        [HarmonyPostfix, HarmonyPatch(typeof(StationComponent), nameof(StationComponent.DetermineDispatch))]
        static void After(StationComponent __instance, int priorityIndex, bool __result)
        {
            FastDispatch.VerifyAfter(__instance, priorityIndex);
            FastDispatch.RouteVerifyAfter(__instance, priorityIndex);
            if (!__result || !Plugin.Enabled) return;
            int t = priorityIndex;
            var off = __instance.remotePairOffsets;
            var proc = __instance.remotePairProcesses;
            var index = PlanetPairing.Index;
            var xi = (t == 0 || t == 5) && index != null && index.planetLayout ? index.X(__instance) : null;
            proc[t] = xi != null ? xi.NextStart(t, proc[t])
                : PairSorter.NextStart(__instance.remotePairs, off[t], off[t + 1] - off[t], __instance.gid, proc[t]);
        }

        // Other mods may patch the dispatch code at any time, so the check runs again every 3600 ticks.
        [HarmonyPrefix, HarmonyPatch(typeof(GalacticTransport), nameof(GalacticTransport.GameTick))]
        static void Tick(long time)
        {
            if (time % 3600 == 0) FastDispatch.CheckForeignPatches(Plugin.GUID);
        }
    }
}
