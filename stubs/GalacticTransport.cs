/*
 * Stand-in for the game's interstellar transport, which cannot be had here. RefreshTraffic builds
 * every station's remote pairs in six tiers: 0 every cross-planet pair, 1 station links, 2 planet
 * routes, 3 star routes, 4 shared group masks, 5 the pairs of tier 0 that none of those name; banned
 * pairs are in none and Designated stations only in 1 to 4. Each tier is ordered by own slot, then
 * partner gid, then partner slot, and the cursors start at 0. GameTick brings the ships back, counts
 * the locks down and runs each tier's pass for the stations whose priority covers it.
 * Key layouts: astro pairs lo | hi << 22 | item << 44, station pairs lo | hi << 32.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class GalacticTransport
{
    public GameData gameData;
    public StationComponent[] stationPool = new StationComponent[1];
    public int stationCursor = 1;
    public HashSet<long> astro2astroBans = new HashSet<long>();
    public Dictionary<long, LogisticShipRoute> astro2astroRoutes = new Dictionary<long, LogisticShipRoute>();
    public HashSet<long> station2stationRoutes = new HashSet<long>();
    public float shipSailSpeed = 400f;
    public float shipWarpSpeed = 400f;
    public int shipCarries = 100;
    public long tick;

    public static long AstroKey(int astroA, int astroB, int itemId)
        => (long)Math.Min(astroA, astroB) | ((long)Math.Max(astroA, astroB) << 22) | ((long)itemId << 44);

    public static long StationKey(int gidA, int gidB)
        => (long)Math.Min(gidA, gidB) | ((long)Math.Max(gidA, gidB) << 32);

    public bool IsAstro2AstroBanExist(int astroA, int astroB, int itemId)
        => astro2astroBans.Contains(AstroKey(astroA, astroB, itemId));

    bool Banned(int planetA, int planetB, int item)
        => IsAstro2AstroBanExist(planetA, planetB, item) || IsAstro2AstroBanExist(planetA / 100 * 100, planetB / 100 * 100, item);

    bool Routed(int astroA, int astroB, int item)
        => astro2astroRoutes.TryGetValue(AstroKey(astroA, astroB, item), out var route) && route != null && route.enable;

    // The tiers a station's passes run: none for Stop.
    static bool Runs(ERemoteRoutePriority priority, int t)
    {
        switch (priority)
        {
            case ERemoteRoutePriority.Stop: return false;
            case ERemoteRoutePriority.Forbid_Supply: return t == 0;
            case ERemoteRoutePriority.Designated: return t >= 1 && t <= 5;
            default: return t >= 1 && t <= 4;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTraffic()
    {
        var tiers = new List<SupplyDemandPair>[6];
        for (int t = 0; t < 6; t++) tiers[t] = new List<SupplyDemandPair>();
        for (int g = 1; g < stationCursor; g++)
        {
            var a = stationPool[g];
            if (a == null || a.gid != g) continue;
            for (int t = 0; t < 6; t++) tiers[t].Clear();
            for (int s = 0; s < a.storage.Length; s++)
            {
                var own = a.storage[s];
                if (own.remoteLogic == ELogisticStorage.None) continue;
                for (int h = 1; h < stationCursor; h++)
                {
                    var b = stationPool[h];
                    if (b == null || b.gid != h || b.planetId == a.planetId) continue;
                    bool designated = a.routePriority == ERemoteRoutePriority.Designated || b.routePriority == ERemoteRoutePriority.Designated;
                    bool linked = station2stationRoutes.Contains(StationKey(g, h));
                    bool masked = (a.remoteGroupMask & b.remoteGroupMask) != 0;
                    for (int s2 = 0; s2 < b.storage.Length; s2++)
                    {
                        var other = b.storage[s2];
                        if (other.itemId != own.itemId || other.remoteLogic == ELogisticStorage.None || other.remoteLogic == own.remoteLogic) continue;
                        int item = own.itemId;
                        if (Banned(a.planetId, b.planetId, item)) continue;
                        var pair = own.remoteLogic == ELogisticStorage.Supply ? new SupplyDemandPair(g, s, h, s2) : new SupplyDemandPair(h, s2, g, s);
                        bool planetRoute = Routed(a.planetId, b.planetId, item);
                        bool starRoute = Routed(a.planetId / 100 * 100, b.planetId / 100 * 100, item);
                        if (!designated) tiers[0].Add(pair);
                        if (linked) tiers[1].Add(pair);
                        if (planetRoute) tiers[2].Add(pair);
                        if (starRoute) tiers[3].Add(pair);
                        if (masked) tiers[4].Add(pair);
                        if (!designated && !linked && !planetRoute && !starRoute && !masked) tiers[5].Add(pair);
                    }
                }
            }
            var all = new List<SupplyDemandPair>();
            a.remotePairOffsets = new int[7];
            for (int t = 0; t < 6; t++) { all.AddRange(tiers[t]); a.remotePairOffsets[t + 1] = all.Count; }
            a.remotePairs = all.ToArray();
            a.remotePairProcesses = new int[6];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time)
    {
        tick = time;
        for (int g = 1; g < stationCursor; g++)
        {
            var st = stationPool[g];
            if (st == null) continue;
            st.idleShipCount += st.workShipCount; st.workShipCount = 0;
            for (int i = 0; i < st.priorityLocks.Length; i++) if (st.priorityLocks[i].lockTick > 0) st.priorityLocks[i].lockTick--;
        }
        for (int t = 0; t < 6; t++)
            for (int g = 1; g < stationCursor; g++)
            {
                var st = stationPool[g];
                if (st == null || !Runs(st.routePriority, t)) continue;
                st.DetermineDispatch(shipSailSpeed, shipWarpSpeed, shipCarries, t, stationPool,
                    gameData.factoryStatPool, gameData.factories, gameData.galaxy);
            }
    }
}
