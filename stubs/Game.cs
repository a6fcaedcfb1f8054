/*
 * Stand-in for the game's data types, which cannot be had here: the galaxy, its stars, planets and
 * astro table, the factories' power and statistics, and the plain records of a station (storage
 * slots, priority locks, supply/demand pairs). Only the members the plug-in and the other
 * stand-ins use. Astro ids: star s is s * 100, its planets s * 100 + 1 and up.
 */
using System;
using System.Collections.Generic;

public struct VectorLF3
{
    public double x, y, z;

    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
}

public struct AstroData
{
    public VectorLF3 uPos;
    public float uRadius;
}

public class StarData
{
    public int id;
    public VectorLF3 uPosition;
}

public class PlanetData
{
    public int id;
    public double sunDistance;
    public int factoryIndex;
}

public class GalaxyData
{
    public int starCount;
    public StarData[] stars;
    // Indexed by astro id.
    public AstroData[] astrosData;
    public readonly Dictionary<int, PlanetData> planets = new Dictionary<int, PlanetData>();

    public StarData StarById(int starId) => starId >= 1 && starId <= starCount ? stars[starId - 1] : null;
    public PlanetData PlanetById(int planetId) => planets.TryGetValue(planetId, out var p) ? p : null;
}

public static class GameMain
{
    public static GameData data;
}

public class GameData
{
    public GalaxyData galaxy;
    public GalacticTransport galacticTransport;
    // One factory per planet with stations, at PlanetData.factoryIndex.
    public PlanetFactory[] factories;
    public FactoryProductionStat[] factoryStatPool;
}

public class PlanetFactory
{
    public PowerSystem powerSystem;
}

public class PowerSystem
{
    // How well each power network is served, 0 to 1, indexed by network id.
    public float[] networkServes;
    public PowerConsumerComponent[] consumerPool;
}

public struct PowerConsumerComponent
{
    public int networkId;
}

public class FactoryProductionStat
{
    public int[] consumeRegister = new int[0];
}

public class LogisticShipRoute
{
    public bool enable;
}

public enum ELogisticStorage
{
    None,
    Supply,
    Demand
}

public enum ERemoteRoutePriority
{
    Normal,
    Forbid_Supply,
    Forbid_Demand,
    Designated,
    Stop
}

public struct StationStore
{
    public int itemId;
    public int count;
    public int max;
    public int remoteSupplyCount;
    public int totalSupplyCount;
    public int remoteDemandCount;
    public int totalDemandCount;
    public ELogisticStorage remoteLogic;
}

public struct StationPriorityLock
{
    public byte priorityIndex;
    public byte lockTick;
}

public struct SupplyDemandPair
{
    public int supplyId;
    public int supplyIndex;
    public int demandId;
    public int demandIndex;

    public SupplyDemandPair(int supplyId, int supplyIndex, int demandId, int demandIndex)
    {
        this.supplyId = supplyId; this.supplyIndex = supplyIndex; this.demandId = demandId; this.demandIndex = demandIndex;
    }
}
