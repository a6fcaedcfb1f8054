/*
 * Decides whether a dispatch over a long trip should wait because a closer planet could fill the
 * same demand. HoldBack receives the trip length and gets, through Get, a State kept per
 * GalacticTransport that groups supply slots by item and planet. It scans those suppliers nearest
 * first through Near, or in collection order, and asks whether the demander's or the supplier's
 * ships could make the shorter trip now. A yes opens or continues a Stretch keyed by demander and
 * slot; HoldBack releases it after HoldTicks, and Served removes it when a patched dispatch
 * reports success. All tick arithmetic uses Now, which the GameTick prefix sets.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace NearestStationFirst
{
    // Holds back a dispatch for a shortage while a nearer planet has a station that could serve
    // the same demand, for at most HoldTicks game ticks. A dispatch that serves the demand ends
    // the hold; a hold nobody has looked at for 3600 ticks is dropped.
    public static class NearerSupplier
    {
        internal static bool Option = true;
        internal static int HoldTicks = 300;
        /// <summary>
        /// Multiplied by MarginLy to give a margin in the same units as the trip lengths it is
        /// subtracted from.
        /// </summary>
        internal const double LY = 2.4e6;
        internal static double MarginLy = 2.0;
        // Walk the suppliers of an item nearest first instead of in the order they were collected.
        public static bool SortedSearch = true;

        /// <summary>
        /// Weakly keyed, so the State goes away once its GalacticTransport is collected.
        /// </summary>
        static readonly ConditionalWeakTable<GalacticTransport, State> states
            = new ConditionalWeakTable<GalacticTransport, State>();

        // The current game tick, set by the GameTick prefix.
        internal static long Now;
        /// <summary>
        /// HoldBack does nothing while this is zero or less. It also scales the reserve a slot must
        /// keep: with 3 here and 50 delivery ships, the reserve is (3-1)*50/100 = 1.
        /// </summary>
        internal static int Carries;
        /// <summary>
        /// A one-entry cache in front of the weak table for repeated lookups of the same transport.
        /// </summary>
        private static GalacticTransport lastGt;
        private static State lastState;

        /// <summary>
        /// Off whenever either verification option named here is on, as well as when Option or
        /// Plugin.Enabled is off.
        /// </summary>
        public static bool Active =>
            Option && Plugin.Enabled && !FastDispatch.VerifyOption && !PlanetPairing.VerifyOption;

        /// <summary>
        /// Statistics only. They are incremented in this class and reset together.
        /// </summary>
        public static long Checks, Held, HeldTimeout, StretchReset, CandidatesTested, NearListsBuilt, PlanetsVisited;
        public static void ResetCounters() { Held = HeldTimeout = StretchReset = CandidatesTested = NearListsBuilt = PlanetsVisited = Checks = 0; }

        private static State Get(GalacticTransport gt)
        {
            State s;
            if (ReferenceEquals(gt, lastGt) && lastState != null)
            {
                s = lastState;
            }
            else
            {
                s = states.GetValue(gt, _ => new State());
                lastGt = gt;
                lastState = s;
            }
            // The groups are rebuilt when the station cursor has changed, when they are over 600
            // ticks old, or when Now has gone below the build tick.
            if (s.cursor != gt.stationCursor || Now - s.builtTick > 600 || Now < s.builtTick) Rebuild(gt, s);
            // A stretch is normally cleared the moment its demand is served. The time bound is
            // for records for a product nobody supplies any more, which nothing else removes.
            if (Now - s.cleanedTick > 3600 || Now < s.cleanedTick) { s.cleanedTick = Now; var clean = new List<long>(); foreach (var kv in s.stretches) if (Now - kv.Value.last > 3600 || Now < kv.Value.last) clean.Add(kv.Key); foreach (var k in clean) s.stretches.Remove(k); }
            return s;
        }

        // Groups every interstellar supply slot by item and planet.
        private static void Rebuild(GalacticTransport gt, State s)
        {
            s.byItem.Clear(); s.near.Clear();
            s.cursor = gt.stationCursor; s.builtTick = Now;
            var pool = gt.stationPool;
            var grouped = new Dictionary<long, SupplierPlanet>();
            // gid 0 is never read; pool entries that are null, whose gid does not match their
            // index, that are not stellar or that have no storage are skipped.
            for (int gid = 1; gid < gt.stationCursor && gid < pool.Length; gid++)
            {
                var st = pool[gid];
                if (st == null || st.gid != gid || !st.isStellar || st.storage == null) continue;
                for (int si = 0; si < st.storage.Length; si++)
                {
                    if (st.storage[si].remoteLogic != ELogisticStorage.Supply) continue;
                    int item = st.storage[si].itemId;
                    if (item <= 0) continue;
                    // The item goes in the high 32 bits and the planet in the low 32 bits; item
                    // 1120 on planet 301 gives (1120 << 32) | 301.
                    long key = ((long)item << 32) | (uint)st.planetId;
                    SupplierPlanet sp;
                    // The first supply slot of an item on a planet creates the group and appends
                    // it to that item's list, so each list names each planet once.
                    if (!grouped.TryGetValue(key, out sp)) { sp = new SupplierPlanet { planet = st.planetId }; grouped[key] = sp; List<SupplierPlanet> all; if (!s.byItem.TryGetValue(item, out all)) s.byItem[item] = all = new List<SupplierPlanet>(); all.Add(sp); }
                    // Stations are added in gid order.
                    sp.st.Add(st); sp.slot.Add(si);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Trip(AstroData[] a, int p0, int p1) => (a[p0].uPos - a[p1].uPos).magnitude + a[p0].uRadius + a[p1].uRadius;

        // True while a planet at least MarginLy light-years nearer has a supplier that either the
        // demander's ships or the supplier's own ships could use for the trip right now, and the
        // hold for this demand has not run out.
        internal static bool HoldBack(ref FastDispatch.StopCtx c, StationComponent dem, int demandIndex, double distance)
        {
            var gt = GameMain.data?.galacticTransport;
            if (gt == null) return false;
            Checks++;
            // A supplier counts only if its trip is shorter than this cap. With MarginLy 2, a 6e6
            // trip gives a cap of 6e6 - 4.8e6 = 1.2e6, and any trip up to 4.8e6 never holds.
            double cap = distance - MarginLy * LY;
            if (cap <= 0) return false;

            int item = dem.storage[demandIndex].itemId;
            var s = Get(gt);
            List<SupplierPlanet> planets;
            if (!s.byItem.TryGetValue(item, out planets)) return false;

            var ast = c.astrosData;
            int dp = dem.planetId;
            int n = Carries;
            if (n <= 0) return false;
            // Whether the demander could fetch the item itself: it has idle ships and more than
            // 6000000 energy, and it is not stopped or barred from demanding. Its lock on this
            // slot must also be inactive or at least the caller's priority.
            bool dIdle = dem.idleShipCount > 0 && dem.energy > 6000000L && dem.routePriority != ERemoteRoutePriority.Stop && dem.routePriority != ERemoteRoutePriority.Forbid_Demand
                         && (dem.priorityLocks[demandIndex].priorityIndex >= c.priorityIndex || dem.priorityLocks[demandIndex].lockTick <= 0);
            int reserve = (n - 1) * dem.deliveryShips / 100;
            var own = c.st;
            bool nearer = false;
            // Near is sorted, which allows the early break; the unsorted path has to check every
            // planet.
            var near = SortedSearch ? Near(gt, s, item, dp, planets, ast) : null;
            int total = near != null ? near.n : planets.Count;
            for (int i = 0; i < total; i++)
            {
                SupplierPlanet sp;
                double trip;
                if (near != null)
                {
                    trip = near.d[i];
                    if (trip >= cap) break;                            // the rest are farther
                    sp = near.sp[i];
                }
                else
                {
                    sp = planets[i];
                    int planet = sp.planet;
                    if (planet == dp) continue;
                    trip = (ast[planet].uPos - ast[dp].uPos).magnitude + ast[planet].uRadius + ast[dp].uRadius;
                    // The ban is checked between the two planets and again between their ids
                    // rounded down to a multiple of 100.
                    if (trip >= cap || gt.IsAstro2AstroBanExist(planet, dp, item) || gt.IsAstro2AstroBanExist(planet / 100 * 100, dp / 100 * 100, item)) continue;
                }
                PlanetsVisited++;
                for (int k = 0; k < sp.st.Count; k++)
                {
                    var supplier = sp.st[k]; int slot = sp.slot[k];
                    // The groups can be up to 600 ticks old, so each entry is checked again: the
                    // station must still exist, must not be the caller's station, and must still
                    // supply this item in that slot.
                    if (supplier == null || ReferenceEquals(supplier, own) || supplier.storage == null || slot >= supplier.storage.Length
                        || supplier.storage[slot].itemId != item || supplier.storage[slot].remoteLogic != ELogisticStorage.Supply
                        || supplier.routePriority == ERemoteRoutePriority.Forbid_Supply) continue;
                    // The same lock rule as the demander's: an active lock of lower priority than
                    // the caller's excludes the slot.
                    if (supplier.priorityLocks[slot].priorityIndex < c.priorityIndex && supplier.priorityLocks[slot].lockTick > 0) continue;
                    CandidatesTested++;

                    int cnt = supplier.storage[slot].count, remoteSupply = supplier.storage[slot].remoteSupplyCount, totalSupply = supplier.storage[slot].totalSupplyCount, max = supplier.storage[slot].max;

                    if (dIdle && (!supplier.isCollector || dem.includeOrbitCollector))
                    {
                        // A reserve at or above the slot's max drops to max - 1, but not below 0,
                        // so a small slot can still qualify; max 1 with reserve 2 gives a need of
                        // 0.
                        int need = reserve; if (max <= need) { need = max - 1; if (need < 0) need = 0; }
                        if (cnt > need && remoteSupply > need && totalSupply > need && trip < dem.tripRangeShips)
                        {
                            bool far = trip >= dem.warpEnableDist;
                            // Warpers matter only at or beyond warpEnableDist. There, a station
                            // that requires them needs at least two, and c.canWarp must be set.
                            if ((!dem.warperNecessary || !far) || (dem.warperCount >= 2 && c.canWarp))          // the warper test
                                if (dem.energy >= dem.CalcTripEnergyCost(trip, c.shipSailSpeed, c.canWarp)) { nearer = true; break; }
                        }
                    }
                    // The supplier's own ships. Unlike the demander branch, there is no collector
                    // condition here.
                    if (supplier.idleShipCount > 0 && supplier.energy > 6000000L && supplier.routePriority != ERemoteRoutePriority.Stop)
                    {
                        int reserve2 = (n - 1) * supplier.deliveryShips / 100;
                        if (max <= reserve2) { reserve2 = max - 1; if (reserve2 < 0) reserve2 = 0; }
                        if (cnt > reserve2 && remoteSupply > reserve2 && totalSupply > reserve2 && trip < supplier.tripRangeShips)
                        {
                            bool far = trip >= supplier.warpEnableDist;
                            if ((!supplier.warperNecessary || !far) || (supplier.warperCount >= 2 && c.canWarp))
                                if (supplier.energy >= supplier.CalcTripEnergyCost(trip, c.shipSailSpeed, c.canWarp)) { nearer = true; break; }
                        }
                    }
                }
                if (nearer) break;
            }
            if (!nearer) return false;
            // The key is the demander's gid shifted left 8 bits with the slot in the low bits, the
            // same key Served builds; gid 5 and slot 2 give 1282. A stretch untouched for over
            // 3600 ticks, or one stamped later than Now, starts over.
            long key = ((long)dem.gid << 8) | (uint)demandIndex; Stretch stretch; if (!s.stretches.TryGetValue(key, out stretch) || Now - stretch.last > 3600 || Now < stretch.last) stretch = new Stretch { first = Now, minHeld = double.MaxValue }; stretch.last = Now;
            // Once HoldTicks have passed since first, the stretch is kept but the dispatch goes
            // ahead. With HoldTicks 300, a stretch first held at tick 1000 releases from tick 1300
            // until it is served or expires.
            if (Now - stretch.first >= HoldTicks) { s.stretches[key] = stretch; HeldTimeout++; return false; }      // give up and forward
            // Records the shortest trip held during this stretch.
            if (distance < stretch.minHeld) stretch.minHeld = distance; s.stretches[key] = stretch;
            Held++;
            return true;
        }


        // The suppliers of `item` on planets other than the demander's and not banned from it,
        // nearest first; built at most once per tick.
        private static NearList Near(GalacticTransport gt, State s, int item, int dp, List<SupplierPlanet> planets, AstroData[] ast)
        {
            // The same layout as the Rebuild key, but with the demander's planet in the low bits.
            long qk = ((long)item << 32) | (uint)dp;
            NearList near;
            if (!s.near.TryGetValue(qk, out near)) s.near[qk] = near = new NearList();
            // The list is built at most once per tick for each item and planet; later calls in the
            // same tick reuse it.
            if (near.tick == Now) return near;
            near.tick = Now;
            // The arrays only grow, sized to the number of supplier planets.
            if (near.d.Length < planets.Count) { near.d = new double[planets.Count]; near.sp = new SupplierPlanet[planets.Count]; }
            int n = 0;
            foreach (var sp0 in planets)
            {
                int p = sp0.planet;
                if (p == dp || gt.IsAstro2AstroBanExist(p, dp, item) || gt.IsAstro2AstroBanExist(p / 100 * 100, dp / 100 * 100, item)) continue;
                near.d[n] = Trip(ast, p, dp); near.sp[n] = sp0; n++;
            }
            // Drop references left over from a longer previous list.
            for (int i = n; i < near.n; i++) near.sp[i] = null;
            near.n = n;
            // Sorting the distances as keys moves the matching groups along with them.
            Array.Sort(near.d, near.sp, 0, n);
            NearListsBuilt++;
            return near;
        }

        // Ends the hold of a demand once a ship has been dispatched for it.
        internal static void Served(StationComponent supplier, StationComponent demander, int demandIndex)
        {
            if (supplier == null || demander == null) return;
            var gt = GameMain.data?.galacticTransport;
            State s;
            // Without a State nothing was ever held, so there is nothing to end.
            if (gt == null || !states.TryGetValue(gt, out s)) return;
            long key = ((long)demander.gid << 8) | (uint)demandIndex;
            if (s.stretches.Remove(key)) StretchReset++;
        }

        private sealed class SupplierPlanet { internal int planet; internal readonly List<StationComponent> st = new List<StationComponent>(); internal readonly List<int> slot = new List<int>(); }
        /// <summary>
        /// tick starts at long.MinValue, so the first query always builds the list.
        /// </summary>
        private sealed class NearList { internal int n; internal long tick = long.MinValue; internal double[] d = new double[8]; internal SupplierPlanet[] sp = new SupplierPlanet[8]; }
        /// <summary>
        /// cursor -1 and builtTick long.MinValue make the first Get rebuild.
        /// </summary>
        private sealed class State { internal long cleanedTick; internal int cursor = -1; internal long builtTick = long.MinValue; internal readonly Dictionary<int, List<SupplierPlanet>> byItem = new Dictionary<int, List<SupplierPlanet>>(); internal readonly Dictionary<long, Stretch> stretches = new Dictionary<long, Stretch>(); internal readonly Dictionary<long, NearList> near = new Dictionary<long, NearList>(); }
        /// <summary>
        /// first is the tick a hold began, last the most recent tick it was checked.
        /// </summary>
        struct Stretch { internal long first, last; internal double minHeld; }
    }

    /// <summary>
    /// Supplies Now and reports successful dispatches to Served.
    /// </summary>
    [HarmonyPatch]
    internal static class NearerSupplierPatches
    {
        // Records the game tick.
        [HarmonyPrefix, HarmonyPatch(typeof(GalacticTransport), nameof(GalacticTransport.GameTick))]
        static void Tick(long time) { NearerSupplier.Now = time; }

        // A successful dispatch from either side ends the demander's hold.
        [HarmonyPostfix, HarmonyPatch(typeof(StationComponent), nameof(StationComponent.DispatchSupplyShip))]
        static void SupplySent(StationComponent __instance, StationComponent other, ref SupplyDemandPair pair, bool __result)
        { if (__result) NearerSupplier.Served(__instance, other, pair.demandIndex); }

        /// <summary>
        /// For a demand ship the patched station is the demander, so the arguments to Served are
        /// swapped.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(StationComponent), nameof(StationComponent.DispatchDemandShip))]
        static void DemandSent(StationComponent __instance, StationComponent other, ref SupplyDemandPair pair, bool __result)
        { if (__result) NearerSupplier.Served(other, __instance, pair.demandIndex); }
    }
}
