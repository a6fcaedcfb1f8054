/*
 * Indexes the station pool's remote supply and demand slots by item, role and planet, then counts,
 * ranks and lists cross-planet slot pairs nearest first. The constructor copies the stations,
 * bans, enabled routes and station links once. Distance orders, partner lists and per-station
 * prefix tables are built lazily and published by compare-and-swap, so racing callers share one
 * copy. BuildX's counts and the walk in Materialise, Position and FillClass must follow one order
 * (slot, then distance class, then ascending packed gid and slot) so that positions agree.
 * RouteTiers separately collects the pairs named by links, routes and shared group masks.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NearestStationFirst
{
    public sealed class PlanetIndex
    {
        /// <summary>
        /// Flag bits stored per partner unit in PartnerList.flags; together they equal 3, which
        /// BuildX tests as one mask.
        /// </summary>
        internal const byte Banned = 1;
        internal const byte Routed = 2;

        public readonly GalacticTransport gt;
        public readonly GalaxyData galaxy;
        // The upper bound of gids for the per-gid tables and loops.
        public readonly int cursor;
        /// <summary>
        /// Length of the planet-indexed tables: (starCount + 2) * 100, so with 10 stars planet ids
        /// 1 to 1199 fit; any unit planet outside that range turns the dense tables off.
        /// </summary>
        public readonly int planetSlots;
        public readonly int generation;
        public bool planetLayout;

        /// <summary>
        /// Every unit keyed by UnitKey, so each (item, role, planet) has exactly one Unit.
        /// </summary>
        internal readonly Dictionary<long, Unit> units = new Dictionary<long, Unit>();
        /// <summary>
        /// The same units bucketed by ItemRole: even keys hold supply units and odd keys hold
        /// demand units.
        /// </summary>
        internal readonly Dictionary<int, List<Unit>> byItemRole = new Dictionary<int, List<Unit>>();
        /// <summary>
        /// Gids of stations with a nonzero remote group mask, in ascending order; RouteTiers pairs
        /// them up.
        /// </summary>
        internal readonly List<int> masked = new List<int>();
        /// <summary>
        /// Per ItemRole, an array indexed by dense planet position that holds that planet's unit or
        /// null; filled only when denseOk.
        /// </summary>
        readonly Dictionary<int, Unit[]> unitsByDense = new Dictionary<int, Unit[]>();
        /// <summary>
        /// Per-gid arrays filled in the constructor; entries stay null or zero for gids that were
        /// skipped.
        /// </summary>
        internal readonly StationComponent[] stObj;
        internal readonly int[] stPlanet;
        internal readonly ERemoteRoutePriority[] stPrio;
        internal readonly long[] stMask;
        internal readonly bool[] stS2S;
        /// <summary>
        /// Station g's slots lie from slotStart[g] to slotStart[g + 1] in slotIdx and slotUnit;
        /// skipped stations get an empty range, and slotStart[cursor] is the total slot count.
        /// </summary>
        internal readonly int[] slotStart;
        internal readonly int[] slotIdx;
        internal readonly Unit[] slotUnit;
        internal readonly HashSet<long> bans;
        internal readonly HashSet<long> routes;
        internal readonly HashSet<long> s2s;
        /// <summary>
        /// Per-station XInfo, built lazily by X and published with compare-and-swap.
        /// </summary>
        internal readonly XInfo[] xinfo;
        internal readonly Dictionary<int, LiveSet> liveSets = new Dictionary<int, LiveSet>();
        /// <summary>
        /// planetDense maps a planet id to its position among the planets that have any unit, or to
        /// -1; densePlanet is the inverse.
        /// </summary>
        internal readonly int[] planetDense;
        internal readonly int[] densePlanet;
        /// <summary>
        /// Per dense planet, the other dense planets sorted by PlanetKey; built lazily by Order.
        /// </summary>
        readonly PlanetOrder[] orders;
        /// <summary>
        /// Totals set by CountTier0: tier0Pairs counts supply-demand slot pairs on different
        /// planets and crossStarPairs those on different stars, both without Designated stations
        /// and after subtracting star-star and planet-planet bans.
        /// </summary>
        public long tier0Pairs;
        public long crossStarPairs;
        public int slotCount;
        public int unitCount;
        /// <summary>
        /// Incremented only by the caller whose object won the compare-and-swap, so these count
        /// published objects.
        /// </summary>
        public int partnerListsBuilt;
        public int stationInfosBuilt;
        readonly bool denseOk;
        readonly Dictionary<int, HashSet<int>> banAstros, routeAstros;
        /// <summary>
        /// Per-thread scratch buffers reused by FillClass; their contents hold only until the same
        /// thread calls FillClass again.
        /// </summary>
        [ThreadStatic] static int[] mPacked, mUnit, mHead;

        internal List<Unit> UnitsOf(int item, int role)
        {
            List<Unit> l;
            // Returns null when no slot carries this item in this role.
            return byItemRole.TryGetValue(ItemRole(item, role), out l) ? l : null;
        }

        internal LiveSet LiveOf(int item, int role)
        {
            int ix = ItemRole(item, role);
            // Creates the set on first request and returns the same instance afterwards.
            LiveSet ls; if (!liveSets.TryGetValue(ix, out ls)) liveSets[ix] = ls = new LiveSet();
            return ls;
        }

        /// <summary>
        /// With dense tables, reads the key cached in the own planet's order, building that order
        /// if needed; otherwise computes PlanetKey directly, which gives the same value.
        /// </summary>
        internal long KeyFor(int own, int other)
            => denseOk ? Order(own).keyByDense[planetDense[other]] : PairSorter.PlanetKey(galaxy, own, other, planetSlots);

        public static long AstroKey(int astroId0, int astroId1, int itemId)
        {
            // Sorting the two ids makes the key symmetric. The lower astro id goes in bits 0-21,
            // the higher in bits 22-43 and the item from bit 44; Astros, CountTier0 and RouteTiers
            // decode with the same shifts and the 0x3FFFFF mask.
            int lo = Math.Min(astroId0, astroId1), hi = Math.Max(astroId0, astroId1);
            return (long)lo | ((long)hi << 22) | ((long)itemId << 44);
        }

        public static long StationKey(int gid0, int gid1)
        {
            // Also symmetric: the lower gid goes in the low 32 bits and the higher gid in the high
            // 32 bits, matching how the constructor and RouteTiers split s2s keys.
            int lo = Math.Min(gid0, gid1), hi = Math.Max(gid0, gid1);
            return (long)lo | ((long)hi << 32);
        }

        /// <summary>
        /// Planet in the low 32 bits, role at bit 32 and item from bit 33, so role must be 0 or 1.
        /// </summary>
        static long UnitKey(int item, int role, int planet)
            => ((long)item << 33) | ((long)role << 32) | (uint)planet;
        /// <summary>
        /// Even for supply and odd for demand; ItemRole &gt;&gt; 1 recovers the item, as CountTier0
        /// does.
        /// </summary>
        static int ItemRole(int item, int role) => item * 2 + role;

        /// <summary>
        /// All remote supply or demand slots for one item on one planet.
        /// </summary>
        internal sealed class Unit
        {
            internal int item, role, planet, star;
            internal int[] e = NoInts;                 // packed gid<<8 | slot
            internal int n;
            /// <summary>
            /// Number of entries in e that belong to Designated stations; counts use n -
            /// designated.
            /// </summary>
            internal int designated;
            internal int[] special = NoInts;           // indices in e of slots at masked or linked stations
            int specialN;
            internal PartnerList partners;             // the opposite side, broken down fully
            internal int bStamp = int.MinValue; internal long bA, bB, bD; internal bool bIrregular;
            internal int cN, cFree5, cMaxMin3, cMaxMin3NC;
            internal bool cAnyFull, cAnyFullNC;
            internal int[] cE, cMin3;
            internal byte[] cF;
            /// <summary>
            /// Appends a slot, doubling capacity from 4. The constructor calls this in ascending
            /// gid and then slot order, so e stays sorted ascending, which FillClass relies on when
            /// merging.
            /// </summary>
            internal void Add(int packed, bool designatedStation, bool specialStation)
            {
                if (n == e.Length) Array.Resize(ref e, Math.Max(4, n * 2));
                if (specialStation)
                {
                    if (specialN == special.Length) Array.Resize(ref special, Math.Max(2, specialN * 2));
                    // Records the index in e that the slot is about to take, before n advances.
                    special[specialN++] = n;
                }
                e[n++] = packed;
                if (designatedStation) designated++;
            }
            /// <summary>
            /// Shrinks both arrays to their used lengths, so later code can treat e.Length and
            /// special.Length as counts.
            /// </summary>
            internal void Trim()
            {
                if (e.Length != n) Array.Resize(ref e, n);
                if (special.Length != specialN) Array.Resize(ref special, specialN);
            }
        }

        /// <summary>
        /// Opposite-role units of the same item on other planets, sorted nearest first and grouped
        /// into distance classes of equal key.
        /// </summary>
        internal sealed class PartnerList
        {
            internal Unit[] units;
            internal byte[] flags;          // Banned | Routed, in the order of units
            internal long[] key;            // PlanetKey; dropped at the end of the build
            internal int classes;
            /// <summary>
            /// Class c spans from cls[c] to cls[c + 1]; the extra last entry equals the unit count.
            /// </summary>
            internal int[] cls;             // classes+1
            internal long[] clsKey;         // strictly increasing
            internal int[] cnt0, cnt5;      // sums of n - designated
            internal int[] pre0, pre5;      // prefix sums of cnt0 and cnt5 (length classes+1)
            internal int liveN;
            internal int[] liveCls;
            internal int liveStamp = int.MinValue;
        }

        /// <summary>
        /// dense and key hold the other planets' dense positions and keys in ascending key order;
        /// keyByDense holds the same keys indexed by dense position.
        /// </summary>
        internal sealed class PlanetOrder { internal int[] dense; internal long[] key; internal long[] keyByDense; }

        /// <summary>
        /// Per-station tables: first and m locate the station's slots in the flat arrays, and bp0
        /// and bp5 give each slot's start among the station's enumerated pairs per tier. cls5 and
        /// pre5 hold per-slot class counts only where group masks or station links remove pairs.
        /// </summary>
        internal sealed class XInfo
        {
            internal int gid, m, first;
            internal bool designated, s2s;
            internal long mask;
            internal int[] bp0, bp5;
            internal int[][] cls5, pre5;
            /// <summary>
            /// Tier 0 uses bp0; any other tier uses bp5.
            /// </summary>
            internal int Total(int tier) => tier == 0 ? bp0[m] : bp5[m];
            internal int[] Bp(int tier) => tier == 0 ? bp0 : bp5;
            /// <summary>
            /// Returns the start of the slot block after the one holding position cursor - 1,
            /// wrapping to 0. For example, with bp = {0, 3, 3, 7}, cursor 2 puts last at 1 in slot
            /// 0 and returns 3, while cursor 5 puts last at 4 in slot 2 and wraps to 0.
            /// </summary>
            internal int NextStart(int tier, int cursor)
            {
                int[] bpv = Bp(tier); int totalC = bpv[m];
                // With zero or one pair there is nothing to advance past.
                if (totalC <= 1) return 0;
                // Brings negative cursors into the range 0 to total - 1.
                int cm = cursor % totalC; if (cm < 0) cm += totalC;
                int last = cm == 0 ? totalC - 1 : cm - 1;
                int idx = Block(bpv, last);
                int t0 = bpv[idx + 1];
                return t0 < totalC ? t0 : 0;
            }
            /// <summary>
            /// Binary search for the largest slot index whose prefix is at most pos; when empty
            /// slots repeat a prefix, it lands on the last of them, which is the slot that actually
            /// holds pos.
            /// </summary>
            internal int Block(int[] bp, int pos)
            {
                int lo = 0, hi = m - 1;
                while (lo < hi) { int mid = (lo + hi + 1) >> 1; if (bp[mid] <= pos) lo = mid; else hi = mid - 1; }
                return lo;
            }
        }

        /// <summary>
        /// Takes one snapshot of the transport state: the ban and link sets are copied, and the
        /// enabled route keys are gathered into a new set.
        /// </summary>
        internal PlanetIndex(GalacticTransport gt, int generation, bool planetLayout)
        {
            this.gt = gt; this.generation = generation; this.planetLayout = planetLayout;
            galaxy = gt.gameData != null ? gt.gameData.galaxy : null;
            if (galaxy == null) throw new InvalidOperationException("no galaxy");
            planetSlots = (galaxy.starCount + 2) * 100;

            StationComponent[] stationPool = gt.stationPool;
            // Clamps the cursor to the pool length and to at least 1, so loops over gids 1 to
            // cursor - 1 stay in bounds.
            int sc = gt.stationCursor; if (sc > stationPool.Length) sc = stationPool.Length; if (sc < 1) sc = 1;
            cursor = sc;
            bans = gt.astro2astroBans != null ? new HashSet<long>(gt.astro2astroBans) : new HashSet<long>();
            routes = new HashSet<long>(); s2s = gt.station2stationRoutes != null ? new HashSet<long>(gt.station2stationRoutes) : new HashSet<long>();
            // Only non-null, enabled routes count as routed.
            if (gt.astro2astroRoutes != null) foreach (KeyValuePair<long, LogisticShipRoute> kv in gt.astro2astroRoutes) if (kv.Value != null && kv.Value.enable) routes.Add(kv.Key);
            // Per-item astro id sets that Names uses as a quick filter before the pair lookups.
            banAstros = Astros(bans); routeAstros = Astros(routes);

            stObj = new StationComponent[sc]; stPlanet = new int[sc]; stPrio = new ERemoteRoutePriority[sc];
            stMask = new long[sc]; stS2S = new bool[sc]; slotStart = new int[sc + 1];
            xinfo = new XInfo[sc];
            // Marks both ends of every station link that falls inside the cursor range.
            foreach (long k in s2s) { long lo = k & 0xFFFFFFFFL, hi = k >> 32; if (lo > 0 && lo < sc) stS2S[lo] = true; if (hi > 0 && hi < sc) stS2S[hi] = true; }

            List<int> sSlot = new List<int>(sc * 5); List<Unit> sUnit = new List<Unit>(sc * 5);
            for (int g = 1; g < sc; g++)
            {
                // Set before the skip checks, so a missing or mismatched station still gets an
                // empty slot range.
                slotStart[g] = sSlot.Count;
                StationComponent st = stationPool[g];
                // Skips empty pool entries and entries whose gid disagrees with their index.
                if (st == null || st.gid != g) continue;
                stObj[g] = st; int p = st.planetId; stPlanet[g] = p; stPrio[g] = st.routePriority; long mk = st.remoteGroupMask; stMask[g] = mk;
                if (mk != 0) masked.Add(g);
                StationStore[] store = st.storage; if (store == null) continue;
                bool designatedStation = st.routePriority == ERemoteRoutePriority.Designated;
                bool specialStation = mk != 0 || stS2S[g];
                // The slot index is packed into 8 bits, so at most 256 slots per station are
                // indexed.
                int max = store.Length; if (max > 256) max = 256;
                for (int slot = 0; slot < max; slot++)
                {
                    // Role 0 is supply and 1 is demand; slots with any other remote logic are left
                    // out of every table.
                    int role = store[slot].remoteLogic == ELogisticStorage.Supply ? 0 : store[slot].remoteLogic == ELogisticStorage.Demand ? 1 : -1;
                    if (role < 0) continue;
                    Unit u = GetUnit(store[slot].itemId, role, p);
                    u.Add((g << 8) | slot, designatedStation, specialStation);
                    sSlot.Add(slot); sUnit.Add(u);
                }
            }
            slotStart[sc] = sSlot.Count; slotIdx = sSlot.ToArray(); slotUnit = sUnit.ToArray(); slotCount = slotIdx.Length;
            foreach (Unit u in units.Values) u.Trim();
            unitCount = units.Count;

            planetDense = new int[planetSlots];
            for (int i = 0; i < planetDense.Length; i++) planetDense[i] = -1;
            List<int> dense = new List<int>();
            // Dense positions follow the order units are enumerated and are given only to in-range
            // planets.
            foreach (Unit u in units.Values) if (u.planet > 0 && u.planet < planetSlots && planetDense[u.planet] < 0) { planetDense[u.planet] = dense.Count; dense.Add(u.planet); }
            densePlanet = dense.ToArray();
            orders = new PlanetOrder[densePlanet.Length];
            // No dense tables when any unit's planet id is out of range (bad input).
            bool outOfRange = false;
            foreach (Unit u in units.Values) if (u.planet <= 0 || u.planet >= planetSlots) outOfRange = true;
            denseOk = !outOfRange;
            if (denseOk) foreach (KeyValuePair<int, List<Unit>> kv in byItemRole)
            {
                Unit[] byPos = new Unit[densePlanet.Length];
                // An item-role has at most one unit per planet, so no entry is overwritten.
                foreach (Unit u in kv.Value) byPos[planetDense[u.planet]] = u;
                unitsByDense[kv.Key] = byPos;
            }
            CountTier0();
        }

        // Per planet, the other planets' dense positions in sorted order (only when denseOk).
        PlanetOrder Order(int planet)
        {
            // Needs denseOk and a planet with a dense position. If two threads race,
            // CompareExchange keeps the first stored order and both return it.
            int self = planetDense[planet];
            PlanetOrder order = Volatile.Read(ref orders[self]);
            if (order != null) return order;
            int n = densePlanet.Length - 1;
            long[] kk = new long[n]; int[] dd = new int[n]; int p = 0;
            for (int j = 0; j < densePlanet.Length; j++) if (j != self) { kk[p] = PairSorter.PlanetKey(galaxy, planet, densePlanet[j], planetSlots); dd[p] = j; p++; }
            // keyByDense holds the same keys by dense position, for KeyFor to read.
            long[] byDense = new long[densePlanet.Length];
            for (int i = 0; i < n; i++) byDense[dd[i]] = kk[i];
            // Sorts the keys together with their dense positions; the self entry is absent, so n
            // is one less than the dense count.
            Array.Sort(kk, dd);
            PlanetOrder fresh = new PlanetOrder { dense = dd, key = kk, keyByDense = byDense };
            return Interlocked.CompareExchange(ref orders[self], fresh, null) ?? fresh;
        }

        /// <summary>
        /// Creates a unit on first sight and appends it to its item-role bucket, so bucket order is
        /// first-seen order.
        /// </summary>
        Unit GetUnit(int item, int role, int planet)
        {
            long key = UnitKey(item, role, planet);
            Unit u;
            if (units.TryGetValue(key, out u)) return u;
            // The star number is planet / 100, so planet 205 is on star 2, matching the planet /
            // 100 * 100 star astro id used in ban and route keys.
            u = new Unit { item = item, role = role, planet = planet, star = planet / 100 };
            units[key] = u;
            int ix = ItemRole(item, role);
            List<Unit> bucket; if (!byItemRole.TryGetValue(ix, out bucket)) byItemRole[ix] = bucket = new List<Unit>();
            bucket.Add(u);
            return u;
        }
        internal Unit UnitOf(int item, int role, int planet)
        {
            Unit u; return units.TryGetValue(UnitKey(item, role, planet), out u) ? u : null;
        }

        /// <summary>
        /// Collects, per item, every astro id named on either side of any key.
        /// </summary>
        static Dictionary<int, HashSet<int>> Astros(HashSet<long> keys)
        {
            Dictionary<int, HashSet<int>> d = new Dictionary<int, HashSet<int>>();
            foreach (long k in keys)
            {
                int a = (int)(k & 0x3FFFFF), b = (int)((k >> 22) & 0x3FFFFF), item = (int)(k >> 44);
                HashSet<int> s; if (!d.TryGetValue(item, out s)) d[item] = s = new HashSet<int>();
                s.Add(a); s.Add(b);
            }
            return d;
        }
        /// <summary>
        /// True when planetA or its star's astro id appears in some key for the item; any matching
        /// pair key must name one of them, so false lets callers skip the set lookups.
        /// </summary>
        static bool Names(Dictionary<int, HashSet<int>> d, int planetA, int item)
        {
            HashSet<int> s; return d.TryGetValue(item, out s) && (s.Contains(planetA) || s.Contains(planetA / 100 * 100));
        }

        /// <summary>
        /// A pair is banned when the exact planet pair or the pair of their star astro ids is in
        /// the ban set; for example, planets 101 and 205 check the keys for 101-205 and for
        /// 100-200.
        /// </summary>
        internal bool IsBanned(int planetA, int planetB, int item)
        {
            return bans.Count > 0 && Names(banAstros, planetA, item)
                && (bans.Contains(AstroKey(planetA, planetB, item))
                    || bans.Contains(AstroKey(planetA / 100 * 100, planetB / 100 * 100, item)));
        }
        /// <summary>
        /// Same rule as IsBanned, checked against enabled routes.
        /// </summary>
        internal bool IsRouted(int planetA, int planetB, int item)
        {
            return routes.Count > 0 && Names(routeAstros, planetA, item)
                && (routes.Contains(AstroKey(planetA, planetB, item))
                    || routes.Contains(AstroKey(planetA / 100 * 100, planetB / 100 * 100, item)));
        }

        /// <summary>
        /// Example for one item: supply of 2 slots on planet 101 and 1 on 102, demand of 1 on 101
        /// and 3 on 205. Then S = 3 and D = 4, same-planet pairs are 2 and same-star pairs are 3 *
        /// 1, so tier0 gains 10 and cross0 gains 9.
        /// </summary>
        void CountTier0()
        {
            long tier0 = 0, cross0 = 0;

            Dictionary<int, long> d = new Dictionary<int, long>(), s = new Dictionary<int, long>(), sStar = new Dictionary<int, long>(), dStar = new Dictionary<int, long>();
            foreach (KeyValuePair<int, List<Unit>> kv in byItemRole)
            {
                // Visits each item once through its supply bucket; items without demand add
                // nothing.
                if ((kv.Key & 1) != 0) continue;
                int item = kv.Key >> 1;
                List<Unit> dems;
                if (!byItemRole.TryGetValue(ItemRole(item, 1), out dems)) continue;
                d.Clear(); s.Clear(); sStar.Clear(); dStar.Clear();
                long S = 0, D = 0;
                // Slots at Designated stations are left out of every count.
                foreach (Unit u in kv.Value) { long du = u.n - u.designated; s[u.planet] = du; long prev; sStar.TryGetValue(u.star, out prev); sStar[u.star] = prev + du; S += du; }
                foreach (Unit u in dems) { long du = u.n - u.designated; d[u.planet] = du; long prev; dStar.TryGetValue(u.star, out prev); dStar[u.star] = prev + du; D += du; }
                long subtrahend = 0, subtrahendCross = 0;
                foreach (KeyValuePair<int, long> x in d) { long dv; if (s.TryGetValue(x.Key, out dv)) subtrahend += x.Value * dv; }
                foreach (KeyValuePair<int, long> x in sStar) { long dv; if (dStar.TryGetValue(x.Key, out dv)) subtrahendCross += x.Value * dv; }
                tier0 += S * D - subtrahend; cross0 += S * D - subtrahendCross;
            }

            // Subtracts banned pairs; only keys that name two stars or two planets are handled
            // here.
            foreach (long k in bans)
            {
                int pa = (int)(k & 0x3FFFFF), pb = (int)((k >> 22) & 0x3FFFFF), item = (int)(k >> 44);
                if (pa <= 0 || pb <= 0) continue;
                // An astro id divisible by 100 is a star.
                bool sa = pa % 100 == 0, sb = pb % 100 == 0;
                if (sa && sb)
                {
                    int xa = pa / 100, xb = pb / 100;
                    // A ban between a star and itself removes all its within-star pairs except the
                    // same-planet ones, which were never counted; none of these were in cross0.
                    if (xa != xb)
                    {
                        // Both directions: supply on either star paired with demand on the other.
                        long remove = StarCount(item, 0, xa) * StarCount(item, 1, xb) + StarCount(item, 0, xb) * StarCount(item, 1, xa);
                        tier0 -= remove; cross0 -= remove;
                    }
                    else tier0 -= StarCount(item, 0, xa) * StarCount(item, 1, xa) - SamePlanetInStar(item, xa);
                }
                else if (!sa && !sb)
                {
                    // Skips planet pairs whose star pair is also banned, because that ban already
                    // removed them.
                    if (pa == pb || bans.Contains(AstroKey(pa / 100 * 100, pb / 100 * 100, item))) continue;
                    long remove = PlanetCount(item, 0, pa) * PlanetCount(item, 1, pb) + PlanetCount(item, 0, pb) * PlanetCount(item, 1, pa);
                    tier0 -= remove;
                    // Same-star planet pairs were never in crossStarPairs.
                    if (pa / 100 != pb / 100) cross0 -= remove;
                }
            }
            tier0Pairs = tier0; crossStarPairs = cross0;
        }
        long PlanetCount(int item, int role, int planet) { Unit u = UnitOf(item, role, planet); return u == null ? 0 : u.n - u.designated; }
        long StarCount(int item, int role, int star)
        {
            List<Unit> us; if (!byItemRole.TryGetValue(ItemRole(item, role), out us)) return 0;
            long v = 0; foreach (Unit u in us) if (u.star == star) v += u.n - u.designated; return v;
        }
        /// <summary>
        /// Same-planet supply-demand pairs inside one star, subtracted because tier0 never included
        /// them.
        /// </summary>
        long SamePlanetInStar(int item, int star)
        {
            List<Unit> sup; if (!byItemRole.TryGetValue(ItemRole(item, 0), out sup)) return 0;
            long v = 0; foreach (Unit u in sup) if (u.star == star) v += (u.n - u.designated) * PlanetCount(item, 1, u.planet);
            return v;
        }

        /// <summary>
        /// Lazy and shared: a caller that loses the race discards its own build and returns the
        /// published list.
        /// </summary>
        internal PartnerList Partners(Unit u)
        {
            PartnerList pl = Volatile.Read(ref u.partners);
            if (pl != null) return pl;
            pl = BuildPartners(u);
            PartnerList live = Interlocked.CompareExchange(ref u.partners, pl, null);
            if (live != null) return live;
            Interlocked.Increment(ref partnerListsBuilt);
            return pl;
        }

        // The partner keys are PlanetKey values as they are.
        PartnerList BuildPartners(Unit u)
        {
            // Collects the opposite-role units of the same item on other planets ordered by
            // PlanetKey, then flags them, groups equal keys into classes and prefix-sums the class
            // counts.
            PartnerList pl = new PartnerList();
            List<Unit> dl;
            byItemRole.TryGetValue(ItemRole(u.item, 1 - u.role), out dl);
            int count = 0;
            // The count leaves out the own planet, matching the Order table, which omits self.
            if (dl != null) foreach (Unit d in dl) if (d.planet != u.planet) count++;
            Unit[] units = new Unit[count]; long[] key = new long[count];
            if (denseOk && count > 0)
            {
                PlanetOrder order = Order(u.planet);
                Unit[] byPos = unitsByDense[ItemRole(u.item, 1 - u.role)];
                // Walks the dense planets nearest first and keeps those with a partner unit, so
                // units come out already sorted.
                for (int k = 0, p = 0; p < order.dense.Length && k < count; p++)
                {
                    Unit d = byPos[order.dense[p]];
                    if (d != null) { units[k] = d; key[k] = order.key[p]; k++; }
                }
            }
            else if (count > 0)
            {
                int k = 0;
                foreach (Unit d in dl) if (d.planet != u.planet) { units[k] = d; key[k] = PairSorter.PlanetKey(galaxy, u.planet, d.planet, planetSlots); k++; }
                // Fallback when the dense tables are off: compute the keys and sort them together
                // with the units.
                Array.Sort(key, units);
            }
            pl.units = units; pl.key = key; pl.flags = new byte[count];
            for (int i = 0; i < count; i++)
            {
                Unit other = units[i];
                byte f = 0;
                if (IsBanned(u.planet, other.planet, u.item)) f |= Banned;
                if (IsRouted(u.planet, other.planet, u.item)) f |= Routed;
                pl.flags[i] = f;
            }
            int classes = 0;
            // A class is a run of equal keys; keys 5, 5, 9 give two classes starting at 0 and 2,
            // and cls becomes {0, 2, 3}.
            for (int i = 0; i < count; i++) if (i == 0 || key[i] != key[i - 1]) classes++;
            pl.classes = classes;
            pl.cls = new int[classes + 1]; pl.clsKey = new long[classes]; pl.cnt0 = new int[classes]; pl.cnt5 = new int[classes]; pl.pre0 = new int[classes + 1]; pl.pre5 = new int[classes + 1];
            int class_ = -1;
            for (int i = 0; i < count; i++)
            {
                if (i == 0 || key[i] != key[i - 1]) { class_++; pl.cls[class_] = i; pl.clsKey[class_] = key[i]; }
                Unit ou = units[i];
                int n = ou.n - ou.designated;
                // Banned units add nothing; routed units count for tier 0 only.
                if ((pl.flags[i] & Banned) == 0) { pl.cnt0[class_] += n; if ((pl.flags[i] & Routed) == 0) pl.cnt5[class_] += n; }
            }
            pl.cls[classes] = count;
            for (int i = 0; i < classes; i++) { pl.pre0[i + 1] = pl.pre0[i] + pl.cnt0[i]; pl.pre5[i + 1] = pl.pre5[i] + pl.cnt5[i]; }
            pl.key = null;                      // the keys are used only here and dropped after the build
            return pl;
        }

        /// <summary>
        /// Returns null for gids outside the index or for a station object other than the one
        /// captured at construction.
        /// </summary>
        internal XInfo X(StationComponent st)
        {
            int g = st.gid;
            if (g <= 0 || g >= cursor || stObj[g] != st) return null;
            XInfo x = Volatile.Read(ref xinfo[g]);
            if (x != null) return x;
            x = BuildX(g);
            XInfo result = Interlocked.CompareExchange(ref xinfo[g], x, null);
            if (result != null) return result;
            Interlocked.Increment(ref stationInfosBuilt);
            return x;
        }
        internal XInfo XByGid(int gid)
        {
            // Looks up the stored station object for gid and defers to X.
            return gid > 0 && gid < cursor && stObj[gid] != null ? X(stObj[gid]) : null;
        }
        /// <summary>
        /// For each of the station's slots, bp adds the number of partner slots that slot pairs
        /// with; a Designated station gets all zeros.
        /// </summary>
        XInfo BuildX(int g)
        {
            XInfo x = new XInfo { gid = g, first = slotStart[g], m = slotStart[g + 1] - slotStart[g] };
            x.designated = stPrio[g] == ERemoteRoutePriority.Designated; x.mask = stMask[g]; x.s2s = stS2S[g];
            x.bp0 = new int[x.m + 1]; x.bp5 = new int[x.m + 1];   // prefix sums, length m+1
            // Group masks and station links change only the non-zero tier, and only when this
            // station has one of them.
            bool needS = !x.designated && (x.mask != 0 || x.s2s);
            if (needS) { x.cls5 = new int[x.m][]; x.pre5 = new int[x.m][]; }
            for (int s = 0; s < x.m; s++)
            {
                int c0 = 0, c5 = 0;
                if (!x.designated)
                {
                    PartnerList pl = Partners(slotUnit[x.first + s]);
                    c0 = pl.pre0[pl.classes];
                    if (needS)
                    {
                        // Starts from the shared tier counts and subtracts, per class, the partner
                        // slots at special stations that share a mask bit or a link with this
                        // station.
                        int[] c5c = (int[])pl.cnt5.Clone(); bool hit = false;
                        for (int c = 0; c < pl.classes; c++)
                            for (int i = pl.cls[c]; i < pl.cls[c + 1]; i++)
                            {
                                // Banned or routed units are already absent from cnt5, so their
                                // slots must not be subtracted again.
                                if ((pl.flags[i] & 3) != 0) continue;
                                Unit o = pl.units[i];
                                for (int k = 0; k < o.special.Length; k++)
                                {
                                    int j = o.e[o.special[k]] >> 8;
                                    // Designated partner slots were never in cnt5.
                                    if (stPrio[j] == ERemoteRoutePriority.Designated) continue;
                                    bool sub = (x.mask & stMask[j]) != 0;
                                    if (!sub && x.s2s && stS2S[j]) sub = s2s.Contains(StationKey(g, j));
                                    if (!sub) continue;
                                    c5c[c]--; hit = true;
                                }
                            }
                        // The per-slot arrays are kept only when something was subtracted;
                        // otherwise ClassCount and ClassPrefix fall back to the shared list.
                        if (hit)
                        {
                            int[] p = new int[pl.classes + 1];
                            for (int i = 0; i < pl.classes; i++) p[i + 1] = p[i] + c5c[i];
                            x.cls5[s] = c5c; x.pre5[s] = p; c5 = p[pl.classes];
                        }
                        else c5 = pl.pre5[pl.classes];
                    }
                    else c5 = pl.pre5[pl.classes];
                }
                // Slot counts 3, 0, 4 give bp = {0, 3, 3, 7}.
                x.bp0[s + 1] = x.bp0[s] + c0; x.bp5[s + 1] = x.bp5[s] + c5;
            }
            return x;
        }

        /// <summary>
        /// Uses the per-slot override when BuildX stored one, else the shared partner count; zero
        /// for a Designated station.
        /// </summary>
        internal static int ClassCount(XInfo xi, int k, PartnerList pl, int tier, int c)
        {
            return xi.designated ? 0 : tier == 0 ? pl.cnt0[c] : xi.cls5 != null && xi.cls5[k] != null ? xi.cls5[k][c] : pl.cnt5[c];
        }
        internal static int ClassPrefix(XInfo xi, int k, PartnerList pl, int tier, int c)
        {
            return xi.designated ? 0 : tier == 0 ? pl.pre0[c] : xi.pre5 != null && xi.pre5[k] != null ? xi.pre5[k][c] : pl.pre5[c];
        }
        /// <summary>
        /// The unit-level part of Member: whether any slot of a unit with these flags can pair in
        /// this tier.
        /// </summary>
        internal static bool UnitCanHaveMembers(byte flags, int tier)
        {
            return (flags & Banned) == 0 && (tier == 0 || (flags & Routed) == 0);
        }
        /// <summary>
        /// Decides one pair for a tier. These rules must agree with what BuildX counted, or
        /// Materialise throws and Position ranks drift.
        /// </summary>
        internal bool Member(int tier, XInfo xi, byte flags, int g)
        {
            if ((flags & Banned) != 0) return false;
            if (xi.designated || stPrio[g] == ERemoteRoutePriority.Designated) return false;
            if (tier == 0) return true;
            if ((flags & Routed) != 0) return false;
            if ((xi.mask & stMask[g]) != 0) return false;
            if (xi.s2s && stS2S[g] && s2s.Contains(StationKey(xi.gid, g))) return false;
            return true;
        }

        /// <summary>
        /// Merges the sorted e arrays of the class's units into one ascending packed sequence and
        /// records which partner index each entry came from. The result lives in the thread's
        /// scratch buffers, which may be longer than the returned count. Entries include Designated
        /// slots, so callers filter them with Member.
        /// </summary>
        internal static int FillClass(PartnerList pl, int c, out int[] packed, out int[] unitIdx)
        {
            int u0 = pl.cls[c], u1 = pl.cls[c + 1], n = 0;
            for (int i = u0; i < u1; i++) n += pl.units[i].n;
            if (mPacked == null || mPacked.Length < n) { int m = Math.Max(64, n * 2); mPacked = new int[m]; mUnit = new int[m]; }
            packed = mPacked; unitIdx = mUnit;
            // One unit needs no merge.
            if (u1 - u0 == 1) { Array.Copy(pl.units[u0].e, packed, n); for (int i = 0; i < n; i++) unitIdx[i] = u0; return n; }
            int k = u1 - u0; if (mHead == null || mHead.Length < k) mHead = new int[Math.Max(8, k * 2)];
            int[] head = mHead; for (int i = 0; i < k; i++) head[i] = 0;
            // Each step scans the k heads for the smallest value; each packed value belongs to one
            // slot and so to one unit, so values never tie.
            for (int o = 0; o < n; o++)
            {
                int bs = -1, best = int.MaxValue;
                for (int i = 0; i < k; i++) { Unit u = pl.units[u0 + i]; if (head[i] < u.n && u.e[head[i]] < best) { best = u.e[head[i]]; bs = i; } }
                packed[o] = best; unitIdx[o] = u0 + bs; head[bs]++;
            }
            return n;
        }

        /// <summary>
        /// Binary search on the strictly increasing class keys, then a scan of that class for v;
        /// returns -1 when the key or the unit is absent.
        /// </summary>
        internal static int ClassOf(PartnerList pl, Unit v, long key)
        {
            int lo = 0, hi = pl.classes - 1;
            while (lo <= hi)
            {
                int m = (lo + hi) >> 1;
                long t = pl.clsKey[m];
                if (t < key) lo = m + 1; else if (t > key) hi = m - 1;
                else { for (int i = pl.cls[m]; i < pl.cls[m + 1]; i++) if (pl.units[i] == v) return m; return -1; }
            }
            return -1;
        }
        internal static int UnitIndexIn(PartnerList pl, int c, Unit v)
        {
            for (int i = pl.cls[c]; i < pl.cls[c + 1]; i++) if (pl.units[i] == v) return i;
            return -1;
        }

        /// <summary>
        /// Rank of the pair (this station's slot k, partner slot packed of unit v) in Materialise's
        /// order: the slot's block start, plus earlier classes, plus member entries before it in
        /// the merged class. Returns -1 when the pair is not enumerated in this tier.
        /// </summary>
        internal int Position(XInfo xi, int k, int tier, Unit v, int packed)
        {
            Unit cu = slotUnit[xi.first + k];
            PartnerList pl = Partners(cu);
            if (v.planet == cu.planet) return -1;
            // Recomputes the same PlanetKey the partner list was sorted by, so the binary search
            // finds v's class.
            long key = PairSorter.PlanetKey(galaxy, cu.planet, v.planet, planetSlots);
            int c = ClassOf(pl, v, key);
            if (c < 0) return -1;
            int i = UnitIndexIn(pl, c, v);
            if (!Member(tier, xi, pl.flags[i], packed >> 8)) return -1;
            // A block start of 3 and a class prefix of 2 begin the scan at 5; two member entries
            // before the match give 7.
            int pos = xi.Bp(tier)[k] + ClassPrefix(xi, k, pl, tier, c);
            int k1 = FillClass(pl, c, out int[] pk, out int[] ui);
            for (int t = 0; t < k1; t++)
            {
                if (pk[t] == packed && ui[t] == i) return pos;
                if (Member(tier, xi, pl.flags[ui[t]], pk[t] >> 8)) pos++;
            }
            return -1;
        }

        internal SupplyDemandPair[] Materialise(XInfo xi, int tier)
        {
            // Lists every pair in ascending position: slots in station order, classes nearest
            // first, then ascending partner gid and slot. The supply side is passed first in each
            // pair.
            int total = xi.Total(tier);
            SupplyDemandPair[] s = new SupplyDemandPair[total]; int w = 0;
            for (int k = 0; k < xi.m && w < total; k++)
            {
                // Skips slots with no counted pairs.
                if (xi.Bp(tier)[k + 1] == xi.Bp(tier)[k]) continue;
                Unit cu = slotUnit[xi.first + k]; int slot = slotIdx[xi.first + k];
                PartnerList pl = Partners(cu);
                for (int c = 0; c < pl.classes; c++)
                {
                    // Skips classes with nothing counted, which avoids the merge.
                    if (ClassCount(xi, k, pl, tier, c) == 0) continue;
                    int k1 = FillClass(pl, c, out int[] pk, out int[] ui);
                    for (int t = 0; t < k1 && w < total; t++)
                    {
                        if (!Member(tier, xi, pl.flags[ui[t]], pk[t] >> 8)) continue;
                        s[w++] = cu.role == 0 ? new SupplyDemandPair(xi.gid, slot, pk[t] >> 8, pk[t] & 255)
                                              : new SupplyDemandPair(pk[t] >> 8, pk[t] & 255, xi.gid, slot);
                    }
                }
            }
            // Throws rather than return a partial array when the enumeration and the counts
            // disagree.
            if (w != total) throw new InvalidOperationException(string.Format(
                "station {0} tier {1}: {2} pairs enumerated, {3} counted", xi.gid, tier, w, total));
            return s;
        }
        /// <summary>
        /// Appends, with their positions, the pairs between this station's slots of ownRole and the
        /// opposite-role slots of the same item at station other; pairs that Position rejects are
        /// left out.
        /// </summary>
        internal void PairsWith(XInfo xi, int tier, int ownRole, int other, List<KeyValuePair<int, SupplyDemandPair>> list)
        {
            if (other <= 0 || other >= cursor || stObj[other] == null) return;
            int os = slotStart[other], oe = slotStart[other + 1];
            for (int i = 0; i < xi.m; i++)
            {
                Unit my = slotUnit[xi.first + i];
                if (my.role != ownRole) continue;
                int myslot = slotIdx[xi.first + i];
                for (int j = os; j < oe; j++)
                {
                    Unit ou = slotUnit[j];
                    if (ou.role == ownRole || ou.item != my.item) continue;
                    int packed = (other << 8) | slotIdx[j];
                    int pos = Position(xi, i, tier, ou, packed);
                    if (pos < 0) continue;
                    SupplyDemandPair p = ownRole == 0 ? new SupplyDemandPair(xi.gid, myslot, other, slotIdx[j])
                                                      : new SupplyDemandPair(other, slotIdx[j], xi.gid, myslot);
                    list.Add(new KeyValuePair<int, SupplyDemandPair>(pos, p));
                }
            }
        }

        // Station links, one link at a time.
        internal List<long>[][] RouteTiers()
        {
            // The result is indexed by gid and then by source 0 to 3: station links, planet
            // routes, star routes and shared group masks. Each packed pair is filed under both of
            // its stations, and every list is sorted at the end.
            List<long>[][] candidate = new List<long>[cursor][];
            foreach (long key in s2s)
            {
                int gid1 = (int)(key & 0xFFFFFFFFL), gid2 = (int)(key >> 32);
                // Drops malformed links, self links and ends outside the index.
                if (gid1 <= 0 || gid2 <= 0 || gid1 >= cursor || gid2 >= cursor || gid1 == gid2) continue;
                StationComponent st1 = stObj[gid1], st2 = stObj[gid2];
                if (st1 == null || st2 == null || stPlanet[gid1] == stPlanet[gid2]) continue;
                for (int i = slotStart[gid1]; i < slotStart[gid1 + 1]; i++)
                    for (int j = slotStart[gid2]; j < slotStart[gid2 + 1]; j++)
                    {
                        Unit a = slotUnit[i], b = slotUnit[j];
                        // Needs the same item with opposite roles and no ban between the two
                        // planets.
                        if (a.item != b.item || a.role == b.role || IsBanned(a.planet, b.planet, a.item)) continue;
                        AddRoutePair(candidate, 0, gid1, slotIdx[i], a.role, gid2, slotIdx[j]);
                    }
            }
            // Planet and star routes, one key at a time.
            foreach (long key in routes)
            {
                int pa = (int)(key & 0x3FFFFF), pb = (int)((key >> 22) & 0x3FFFFF), item = (int)(key >> 44);
                if (pa <= 0 || pb <= 0) continue;
                bool sa = pa % 100 == 0, sb = pb % 100 == 0;
                if (!sa && !sb)
                {
                    // Planet-to-planet route: both supply-demand directions between the two
                    // planets.
                    if (pa == pb || IsBanned(pa, pb, item)) continue;
                    UnitPairs(candidate, 1, UnitOf(item, 0, pa), UnitOf(item, 1, pb));
                    UnitPairs(candidate, 1, UnitOf(item, 0, pb), UnitOf(item, 1, pa));
                }
                else if (sa && sb)
                {
                    int starA = pa / 100, starB = pb / 100;
                    List<Unit> supplies, demands;
                    if (!byItemRole.TryGetValue(ItemRole(item, 0), out supplies) || !byItemRole.TryGetValue(ItemRole(item, 1), out demands)) continue;
                    foreach (Unit u in supplies)
                    {
                        if (u.star != starA && u.star != starB) continue;
                        foreach (Unit d in demands)
                        {
                            if (d.planet == u.planet) continue;
                            // A supply on either star pairs with demand on the other; when both
                            // ids name the same star, both flags hold and each pair is still added
                            // once.
                            bool forward = u.star == starA && d.star == starB;
                            bool backward = u.star == starB && d.star == starA;
                            if (!(forward || backward)) continue;
                            if (IsBanned(u.planet, d.planet, item)) continue;
                            UnitPairs(candidate, 2, u, d);
                        }
                    }
                }
            }
            // Group masks: the cross-planet supply-demand pairs of every two stations that share a group.
            for (int i = 0; i < masked.Count; i++) for (int j = i + 1; j < masked.Count; j++)
            {
                int gid1 = masked[i], gid2 = masked[j];
                // Needs a shared mask bit and different planets.
                if ((stMask[gid1] & stMask[gid2]) == 0 || stPlanet[gid1] == stPlanet[gid2]) continue;
                for (int u = slotStart[gid1]; u < slotStart[gid1 + 1]; u++)
                    for (int v = slotStart[gid2]; v < slotStart[gid2 + 1]; v++)
                    {
                        Unit a = slotUnit[u], b = slotUnit[v];
                        if (a.item != b.item || a.role == b.role || IsBanned(a.planet, b.planet, a.item)) continue;
                        AddRoutePair(candidate, 3, gid1, slotIdx[u], a.role, gid2, slotIdx[v]);
                    }
            }
            // Sorted packed values order by the lower gid, its slot and the direction flag, then
            // by the other gid and slot.
            for (int gid = 1; gid < cursor; gid++)
                if (candidate[gid] != null) foreach (List<long> l in candidate[gid]) l?.Sort();
            return candidate;
        }
        void UnitPairs(List<long>[][] r, int t, Unit sup, Unit dem)
        {
            if (sup == null || dem == null) return;
            for (int i = 0; i < sup.n; i++)
                for (int j = 0; j < dem.n; j++)
                    AddRoutePair(r, t, sup.e[i] >> 8, sup.e[i] & 255, 0, dem.e[j] >> 8, dem.e[j] & 255);
        }
        /// <summary>
        /// Stores a pair with the lower gid first and sets bit 24 when that lower station holds the
        /// demand side. Supply at gid 12 slot 3 with demand at gid 7 slot 1 stores 7, 1, flag 1,
        /// 12, 3, and Unpack turns it back into supply 12.
        /// </summary>
        static void AddRoutePair(List<long>[][] r, int t, int a, int sa, int ra, int b, int sb)
        {
            int g1, s1, g2, s2; bool sup1;
            if (a < b) { g1 = a; s1 = sa; g2 = b; s2 = sb; sup1 = ra == 1; }
            else { g1 = b; s1 = sb; g2 = a; s2 = sa; sup1 = ra == 0; }
            // Layout: the lower gid from bit 40, its slot in bits 32-39, the flag at bit 24, the
            // other gid in bits 8-23 and its slot in bits 0-7.
            long p = ((long)g1 << 40) | ((long)s1 << 32) | (sup1 ? 1L << 24 : 0) | ((long)g2 << 8) | (uint)s2;
            Add(r, g1, t, p); Add(r, g2, t, p);
        }
        static void Add(List<long>[][] r, int gid, int t, long p)
        {
            var a = r[gid] ?? (r[gid] = new List<long>[4]);
            (a[t] ?? (a[t] = new List<long>())).Add(p);
        }
        internal static SupplyDemandPair Unpack(long p)
        {
            // Reads both gids back through 16-bit masks.
            int g1 = (int)(p >> 40) & 0xFFFF, s1 = (int)(p >> 32) & 0xFF, g2 = (int)(p >> 8) & 0xFFFF, s2 = (int)p & 0xFF;
            return ((p >> 24) & 1) == 0
                ? new SupplyDemandPair(g1, s1, g2, s2)
                : new SupplyDemandPair(g2, s2, g1, s1);
        }

        internal static readonly int[] NoInts = new int[0];

        // A rough count of the bytes the index takes.
        public long ApproxBytes()
        {
            // Sums rough per-object sizes and per-element sizes for the fixed arrays and for
            // whatever lazy lists, infos and orders exist so far, so the figure grows as those are
            // built.
            long b = cursor * 37L + slotIdx.Length * 12;
            foreach (Unit u in units.Values)
            {
                b += 96 + u.e.Length * 4 + u.special.Length * 4;
                PartnerList pl = u.partners;
                if (pl != null) b += 216 + (long)pl.units.Length * 9 + (long)pl.classes * 28 + 8;
            }
            foreach (XInfo x in xinfo)
                if (x != null) b += 64 + (long)(x.m + 1) * 8 + (x.cls5 != null ? (long)x.m * 64 : 0);
            b += planetDense.Length * 4L + unitsByDense.Count * (24L + (long)densePlanet.Length * 8);
            foreach (PlanetOrder o in orders)
                if (o != null) b += 48 + (long)o.dense.Length * 20;
            return b;
        }

        internal sealed class LiveSet { internal int n; internal int stamp = int.MinValue; internal Unit[] units = new Unit[0]; }
    }
}
