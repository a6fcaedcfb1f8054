/*
 * Stand-in for loading a saved game, which cannot be had here: reads a plain text scenario into
 * GameMain.data. One record a line, words separated by blanks, '#' starts a comment:
 *   star ID X Y Z
 *   planet ID STAR SUNDISTANCE RADIUS [SERVED]
 *   station GID PLANET PRIORITY [key=value ...]
 *       keys: idle energy delivery range warpdist warpers warpernecessary collector orbitcollector mask
 *   slot GID ITEM supply|demand|none COUNT MAX
 *   route ASTRO ASTRO ITEM [off]     ban ASTRO ASTRO ITEM     link GID GID
 *   ships SAILSPEED WARPSPEED CARRIES     ticks N
 * A planet's position is its star's plus SUNDISTANCE * 40000 along x; SERVED is how well its power
 * network is served (0 to 1). A supply slot offers its count, a demand slot asks for MAX - COUNT.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

public static class Scenario
{
    public static int Load(string path) => Read(File.ReadAllText(path));

    // Builds GameMain.data from the text; returns the scenario's tick count.
    public static int Read(string text)
    {
        var stars = new List<StarData>();
        var planets = new List<(PlanetData planet, int star, float radius, float served)>();
        var stations = new List<(StationComponent st, List<StationStore> slots)>();
        var gt = new GalacticTransport();
        int ticks = 0;
        foreach (var raw in text.Split('\n'))
        {
            int hash = raw.IndexOf('#');
            var w = (hash >= 0 ? raw.Substring(0, hash) : raw).Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            switch (w[0])
            {
                case "star":
                    stars.Add(new StarData { id = I(w[1]), uPosition = new VectorLF3(D(w[2]), D(w[3]), D(w[4])) });
                    break;
                case "planet":
                    planets.Add((new PlanetData { id = I(w[1]), sunDistance = D(w[3]) }, I(w[2]), (float)D(w[4]), w.Length > 5 ? (float)D(w[5]) : 0f));
                    break;
                case "station":
                    var st = new StationComponent
                    {
                        gid = I(w[1]), planetId = I(w[2]), isStellar = true,
                        routePriority = (ERemoteRoutePriority)Enum.Parse(typeof(ERemoteRoutePriority), w[3]),
                        idleShipCount = 10, energy = 1000000000L, deliveryShips = 1, tripRangeShips = 1e12, warpEnableDist = 1e7
                    };
                    for (int i = 4; i < w.Length; i++)
                    {
                        var kv = w[i].Split('=');
                        switch (kv[0])
                        {
                            case "idle": st.idleShipCount = I(kv[1]); break;
                            case "energy": st.energy = long.Parse(kv[1], CultureInfo.InvariantCulture); break;
                            case "delivery": st.deliveryShips = I(kv[1]); break;
                            case "range": st.tripRangeShips = D(kv[1]); break;
                            case "warpdist": st.warpEnableDist = D(kv[1]); break;
                            case "warpers": st.warperCount = I(kv[1]); break;
                            case "warpernecessary": st.warperNecessary = bool.Parse(kv[1]); break;
                            case "collector": st.isCollector = bool.Parse(kv[1]); break;
                            case "orbitcollector": st.includeOrbitCollector = bool.Parse(kv[1]); break;
                            case "mask": st.remoteGroupMask = long.Parse(kv[1], CultureInfo.InvariantCulture); break;
                            default: throw new FormatException("unknown station key " + kv[0]);
                        }
                    }
                    stations.Add((st, new List<StationStore>()));
                    break;
                case "slot":
                    var logic = w[3] == "supply" ? ELogisticStorage.Supply : w[3] == "demand" ? ELogisticStorage.Demand : ELogisticStorage.None;
                    int count = I(w[4]), max = I(w[5]);
                    var store = new StationStore { itemId = I(w[2]), count = count, max = max, remoteLogic = logic };
                    if (logic == ELogisticStorage.Supply) store.remoteSupplyCount = store.totalSupplyCount = count;
                    if (logic == ELogisticStorage.Demand) store.remoteDemandCount = store.totalDemandCount = max - count;
                    stations.Find(x => x.st.gid == I(w[1])).slots.Add(store);
                    break;
                case "route":
                    gt.astro2astroRoutes[GalacticTransport.AstroKey(I(w[1]), I(w[2]), I(w[3]))] = new LogisticShipRoute { enable = w.Length < 5 || w[4] != "off" };
                    break;
                case "ban":
                    gt.astro2astroBans.Add(GalacticTransport.AstroKey(I(w[1]), I(w[2]), I(w[3])));
                    break;
                case "link":
                    gt.station2stationRoutes.Add(GalacticTransport.StationKey(I(w[1]), I(w[2])));
                    break;
                case "ships":
                    gt.shipSailSpeed = (float)D(w[1]); gt.shipWarpSpeed = (float)D(w[2]); gt.shipCarries = I(w[3]);
                    break;
                case "ticks":
                    ticks = I(w[1]);
                    break;
                default:
                    throw new FormatException("unknown scenario line: " + raw);
            }
        }

        var galaxy = new GalaxyData { starCount = stars.Count, stars = stars.ToArray(), astrosData = new AstroData[(stars.Count + 1) * 100] };
        foreach (var s in stars) galaxy.astrosData[s.id * 100].uPos = s.uPosition;
        var factories = new PlanetFactory[planets.Count];
        var stats = new FactoryProductionStat[planets.Count];
        for (int i = 0; i < planets.Count; i++)
        {
            var (p, star, radius, served) = planets[i];
            p.factoryIndex = i;
            galaxy.planets[p.id] = p;
            galaxy.astrosData[p.id].uPos = stars.Find(s => s.id == star).uPosition + new VectorLF3(p.sunDistance * 40000.0, 0, 0);
            galaxy.astrosData[p.id].uRadius = radius;
            factories[i] = new PlanetFactory { powerSystem = new PowerSystem { networkServes = new[] { 0f, served }, consumerPool = new PowerConsumerComponent[1] } };
            stats[i] = new FactoryProductionStat();
        }

        int cursor = 1;
        foreach (var (st, _) in stations) cursor = Math.Max(cursor, st.gid + 1);
        gt.stationPool = new StationComponent[cursor];
        gt.stationCursor = cursor;
        foreach (var (st, slots) in stations)
        {
            st.storage = slots.ToArray();
            st.priorityLocks = new StationPriorityLock[slots.Count];
            // Each station is one consumer of its planet's power network 1.
            var power = factories[galaxy.PlanetById(st.planetId).factoryIndex].powerSystem;
            st.pcId = power.consumerPool.Length;
            Array.Resize(ref power.consumerPool, st.pcId + 1);
            power.consumerPool[st.pcId].networkId = 1;
            gt.stationPool[st.gid] = st;
        }
        var data = new GameData { galaxy = galaxy, galacticTransport = gt, factories = factories, factoryStatPool = stats };
        gt.gameData = data;
        GameMain.data = data;
        return ticks;
    }

    static int I(string s) => int.Parse(s, CultureInfo.InvariantCulture);
    static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
}
