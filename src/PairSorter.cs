/*
 * Reorders each tier block of a station's remote supply/demand pairs, and finds where the next
 * dispatch should resume. For every pair, SortStation packs three things into one long: this
 * station's slot, a distance key for the other station's planet from PlanetKey and Distance, and
 * the pair's position in the block. It then sorts the block by those keys with Array.Sort, which
 * moves the pairs along. Distance keys are cached per planet in thread-static arrays, which a
 * stamp marks as belonging to the current call. NextStart relies on a block being grouped by this
 * station's slot when it binary-searches for the next group.
 */
using System;

namespace NearestStationFirst
{
    // Reorders the tier blocks of a station's remote supply/demand pairs: by this station's
    // storage slot in the pair, then by the distance to the planet of the station at the other
    // end, keeping the original order between equal keys.
    public static class PairSorter
    {
        /// <summary>
        /// With 22 bits, a block must hold fewer than 4,194,304 pairs; longer blocks are skipped.
        /// </summary>
        private const int IndexBits = 22;       // the low bits of a key: the position in the block
        private const int DistBits = 32;
        // Planet keys are distances in units of Unit, capped at Farthest.
        private const double Unit = 100.0, AU = 40000.0;
        private const long Farthest = (1L << DistBits) - 1;   // 4,294,967,295

        /// <summary>
        /// Grown to at least 256 entries and never shrunk.
        /// </summary>
        [ThreadStatic] private static long[] keyBuf;
        // Planet keys cached per sort; the stamp marks which entries belong to the current one.
        [ThreadStatic] private static long[] planetKey;
        [ThreadStatic] private static int[] planetStamp;
        [ThreadStatic] private static int stamp;

        // Between stars, the distance of the star positions; within a star, the difference of
        // the planets' orbit radii scaled by AU.
        public static double Distance(GalaxyData galaxy, int planetA, int planetB)
        {
            // Planet ids divided by 100 give the star ids passed to StarById.
            int sa = planetA / 100, sb = planetB / 100;
            if (sa != sb)
            {
                var s1 = galaxy.StarById(sa); var s2 = galaxy.StarById(sb);
                // An unknown star becomes Farthest * Unit, which PlanetKey turns back into
                // Farthest.
                if (s1 == null || s2 == null) return Farthest * Unit;
                return (s1.uPosition - s2.uPosition).magnitude;
            }
            var p1 = galaxy.PlanetById(planetA); var p2 = galaxy.PlanetById(planetB);
            // An unknown planet counts as distance 0 and so sorts as nearest.
            if (p1 == null || p2 == null) return 0;
            // sunDistance 1.0 and 1.5 give 0.5 * 40000 = 20000, which is key 200.
            return Math.Abs(p1.sunDistance - p2.sunDistance) * AU;
        }

        // The distance key of planet `pid` seen from `ownPlanet`; planets outside the table and
        // distances too large for the key are Farthest.
        public static long PlanetKey(GalaxyData galaxy, int ownPlanet, int pid, int planetSlots)
        {
            if (pid <= 0 || pid >= planetSlots) return Farthest;
            double fkey = Distance(galaxy, ownPlanet, pid) / Unit;
            // Keys are truncated toward zero, and capped: a distance of 1e12 gives 1e10, which is
            // above the cap, so the key is Farthest.
            return fkey >= Farthest ? Farthest : (long)fkey;
        }

        // This station's storage slot in the pair.
        public static int OwnSlot(ref SupplyDemandPair p, int gid)
            => p.supplyId != gid ? p.demandIndex : p.supplyIndex;

        // The tiers to sort: Forbid_Supply sorts only tier 0, Designated tiers 1-5, the rest 1-4.
        public static int FirstTier(ERemoteRoutePriority routePriority)
            => routePriority == ERemoteRoutePriority.Forbid_Supply ? 0 : 1;
        public static int LastTier(ERemoteRoutePriority routePriority)
            => routePriority == ERemoteRoutePriority.Designated ? 5 : routePriority == ERemoteRoutePriority.Forbid_Supply ? 0 : 4;

        // Sorts the chosen tier blocks of one station's remote pairs. Blocks of fewer than two
        // entries and blocks already in order are left alone. Returns the number of blocks reordered.
        public static int SortStation(StationComponent st, StationComponent[] pool, GalaxyData galaxy)
        {
            if (st == null || pool == null || galaxy == null) return 0;
            var all = st.remotePairs; var off = st.remotePairOffsets;
            // Block t runs from off[t] to off[t + 1], so tiers 0 to 5 need seven offsets; off[6]
            // is the end of the last block.
            if (all == null || off == null || off.Length < 7) return 0;
            int top = off[6];
            if (top < 2 || top > all.Length) return 0;
            if (keyBuf == null || keyBuf.Length < top) keyBuf = new long[Math.Max(top, 256)];
            // The size of the planet tables; a planet id at or beyond it gets Farthest without
            // being cached.
            int planetSlots = (galaxy.starCount + 2) * 100;
            if (planetKey == null || planetKey.Length < planetSlots)
            {
                planetKey = new long[planetSlots]; planetStamp = new int[planetSlots]; stamp = 0;
            }
            // Bumping the stamp invalidates every cached key at once. A fresh table has stamps of
            // 0, which never match because the counter starts at 1, and at int.MaxValue the stamps
            // are cleared before reuse.
            if (++stamp == int.MaxValue) { Array.Clear(planetStamp, 0, planetStamp.Length); stamp = 1; }
            int gid = st.gid;
            int tierFirst = FirstTier(st.routePriority), tierLast = LastTier(st.routePriority);
            int permuted = 0;
            for (int t = tierFirst; t <= tierLast; t++)
            {
                int start = off[t], end = off[t + 1];
                int len = end - start;
                // Blocks outside the used range, with fewer than two pairs, or too long for the
                // position bits are skipped.
                if (start < 0 || end > top || len < 2 || len >= (1 << IndexBits)) continue;
                bool sorted = true;
                // Keys are never negative, so -1 is below every first key.
                long prev = -1;
                for (int i = start; i < end; i++)
                {
                    bool own = all[i].supplyId == gid;
                    int otherGid = own ? all[i].demandId : all[i].supplyId;
                    // This station's own slot. Masked to 8 bits, it keeps 8 + 32 + 22 = 62 bits,
                    // so every packed key stays positive.
                    long ownSlot = (own ? all[i].supplyIndex : all[i].demandIndex) & 0xFF;
                    long pkey = Farthest;
                    var other = otherGid > 0 && otherGid < pool.Length ? pool[otherGid] : null;
                    if (other != null && other.planetId > 0 && other.planetId < planetSlots)
                    {
                        if (planetStamp[other.planetId] != stamp)
                        { planetKey[other.planetId] = PlanetKey(galaxy, st.planetId, other.planetId, planetSlots); planetStamp[other.planetId] = stamp; }
                        pkey = planetKey[other.planetId];
                    }
                    long key = ownSlot << DistBits | pkey;
                    if (key < prev) sorted = false;
                    prev = key;
                    // Slot 3, distance key 200 and position 5 give (((3 << 32) | 200) << 22) | 5.
                    keyBuf[i] = key << IndexBits | (i - start);
                }
                if (sorted) continue;
                Array.Sort(keyBuf, all, start, len);            // the position in the low bits keeps equal keys in order
                permuted++;
            }
            return permuted;
        }

        // The position after the last dispatched pair's group: the first pair past it whose own
        // slot is higher, or 0 when there is none.
        public static int NextStart(SupplyDemandPair[] pairs, int from, int n, int gid, int cursor)
        {
            // Blocks of zero or one pair always restart at 0.
            if (n <= 1) return 0;
            // Wraps cursor - 1 into 0..n-1, even for a negative cursor. With n = 5, a cursor of 0
            // gives 4, and -2 gives 2.
            int prev = (((cursor % n) + n) % n + n - 1) % n;    // the last dispatch's pair
            int idx = OwnSlot(ref pairs[from + prev], gid);
            // The search covers only the positions after prev. It assumes own slots do not
            // decrease from there on, as SortStation leaves them.
            int lo = prev + 1, hi = n;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (OwnSlot(ref pairs[from + mid], gid) > idx) hi = mid;
                else lo = mid + 1;
            }
            // For own slots [1,1,2,2,3] and cursor 2, prev is 1 with slot 1, and the result is 2.
            // When no later pair has a higher slot, it wraps to 0.
            return lo < n ? lo : 0;
        }
    }
}
