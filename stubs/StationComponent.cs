/*
 * Stand-in for the game's interstellar logistics station, which cannot be had here. DetermineDispatch
 * is one pass over one priority tier's pairs, as the plug-in's comments describe the game's: the walk
 * from the tier's cursor, this station's checks then the partner's, the launch refusal, one step of
 * _tmp_iter_remote, and the cursor left one past the stop or one past the start. On the route tiers
 * 1 to 4 a partner whose side fails gets the tier's lock as the walk meets it; a stop locks both
 * slots and dispatches one ship, which moves the cargo at once and writes one console line.
 */
using System;
using System.Runtime.CompilerServices;

public class StationComponent
{
    public int gid;
    public int planetId;
    public int pcId;
    public bool isStellar;
    public bool isCollector;
    public bool includeOrbitCollector;
    public bool warperNecessary;
    public int warperCount;
    public int idleShipCount;
    public int workShipCount;
    public long energy;
    // The share of a ship's load a supply slot must keep beyond, in percent.
    public int deliveryShips;
    public double tripRangeShips;
    public double warpEnableDist;
    public long remoteGroupMask;
    public ERemoteRoutePriority routePriority;
    public StationStore[] storage;
    public StationPriorityLock[] priorityLocks;
    // Tier t's pairs lie at remotePairOffsets[t] to remotePairOffsets[t + 1]; one cursor a tier.
    public SupplyDemandPair[] remotePairs;
    public int[] remotePairOffsets;
    public int[] remotePairProcesses;

    private int _tmp_iter_remote;

    // A plain cost growing with the trip.
    public long CalcTripEnergyCost(double trip, float maxSpeed, bool canWarp)
        => 1000000L + (long)(trip * 0.05);

    // The lock lands where the slot's lock is tier 0 or at least this tier, whatever its ticks.
    public void SetPriorityLock(int storageIdx, int priorityIndex)
    {
        if (priorityLocks[storageIdx].priorityIndex != 0 && priorityLocks[storageIdx].priorityIndex < priorityIndex) return;
        priorityLocks[storageIdx].priorityIndex = (byte)priorityIndex;
        priorityLocks[storageIdx].lockTick = (byte)(priorityIndex == 1 ? 10 : priorityIndex == 2 || priorityIndex == 3 ? 30 : 60);
    }

    bool Locked(int storageIdx, int priorityIndex)
        => priorityLocks[storageIdx].priorityIndex < priorityIndex && priorityLocks[storageIdx].lockTick > 0;

    static bool SupplyEnough(StationStore[] store, int idx, int keep)
    {
        if (store[idx].max <= keep) { keep = store[idx].max - 1; if (keep < 0) keep = 0; }
        return store[idx].count > keep && store[idx].remoteSupplyCount > keep && store[idx].totalSupplyCount > keep;
    }

    static double Trip(AstroData[] astrosData, int planetA, int planetB)
        => (astrosData[planetA].uPos - astrosData[planetB].uPos).magnitude + astrosData[planetA].uRadius + astrosData[planetB].uRadius;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DetermineDispatch(float shipSailSpeed, float shipWarpSpeed, int shipCarries, int priorityIndex,
        StationComponent[] gStationPool, FactoryProductionStat[] factoryStatPool, PlanetFactory[] factories, GalaxyData galaxy)
    {
        _tmp_iter_remote++;
        int t = priorityIndex;
        int from = remotePairOffsets[t];
        int n = remotePairOffsets[t + 1] - from;
        if (remotePairOffsets[6] <= 0 || n <= 0) return false;
        int start = remotePairProcesses[t] % n;
        bool route = t >= 1 && t <= 4;
        int keep = (shipCarries - 1) * deliveryShips / 100;
        AstroData[] astrosData = galaxy.astrosData;
        int factoryIndex = galaxy.PlanetById(planetId).factoryIndex;
        int[] consumeRegister = factoryStatPool[factoryIndex].consumeRegister;
        PowerSystem powerSystem = factories[factoryIndex].powerSystem;
        float served = powerSystem.networkServes[powerSystem.consumerPool[pcId].networkId];
        bool warp = shipWarpSpeed > shipSailSpeed + 1f;
        bool canLaunch = idleShipCount > 0 && energy > 6000000L;

        int k = start;
        do
        {
            ref SupplyDemandPair pair = ref remotePairs[from + k];
            // This station's slot under a higher lock passes the pair over. A partner under a higher
            // lock is passed over too, unless this station's side already failed: then only a
            // partner whose own side fails is checked, and on a route tier locked.
            if (pair.supplyId == gid)
            {
                int s = pair.supplyIndex;
                StationComponent other = Locked(s, t) ? null : gStationPool[pair.demandId];
                if (other != null)
                {
                    int d = pair.demandIndex;
                    bool ownOk = SupplyEnough(storage, s, keep);
                    bool otherOk = other.storage[d].remoteDemandCount > 0 && other.storage[d].totalDemandCount > 0;
                    if (!ownOk || !other.Locked(d, t))
                    {
                        if (!otherOk) { if (route) other.SetPriorityLock(d, t); }
                        else if (ownOk && canLaunch)
                        {
                            double trip = Trip(astrosData, planetId, other.planetId);
                            bool inRange = trip < tripRangeShips;
                            if (warperNecessary && trip >= warpEnableDist && (warperCount < 2 || !warp)) inRange = false;
                            if (inRange && (energy >= CalcTripEnergyCost(trip, shipSailSpeed, warp) || served > 0.1f))
                                return Stop(t, k, n, s, other, d) && DispatchSupplyShip(other, ref pair);
                        }
                    }
                }
            }
            else
            {
                int d = pair.demandIndex;
                StationComponent other = Locked(d, t) ? null : gStationPool[pair.supplyId];
                if (other != null)
                {
                    int s = pair.supplyIndex;
                    bool ownOk = storage[d].remoteDemandCount > 0 && storage[d].totalDemandCount > 0;
                    bool otherOk = SupplyEnough(other.storage, s, keep);
                    if (!ownOk || !other.Locked(s, t))
                    {
                        if (!otherOk) { if (route) other.SetPriorityLock(s, t); }
                        else if (ownOk && canLaunch)
                        {
                            double trip = Trip(astrosData, planetId, other.planetId);
                            bool inRange = trip < tripRangeShips;
                            if (inRange && !includeOrbitCollector && other.isCollector) inRange = false;
                            if (warperNecessary && trip >= warpEnableDist && (warperCount < 2 || !warp)) inRange = false;
                            if (inRange) return Stop(t, k, n, d, other, s) && DispatchDemandShip(other, ref pair);
                        }
                    }
                }
            }
            k = k + 1 == n ? 0 : k + 1;
        } while (k != start);
        remotePairProcesses[t] = start + 1 == n ? 0 : start + 1;
        return false;
    }

    // The cursor one past the stop, and the tier's lock on both slots.
    bool Stop(int t, int k, int n, int ownSlot, StationComponent other, int otherSlot)
    {
        remotePairProcesses[t] = k + 1 == n ? 0 : k + 1;
        SetPriorityLock(ownSlot, t);
        other.SetPriorityLock(otherSlot, t);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DispatchSupplyShip(StationComponent other, ref SupplyDemandPair pair) => Dispatch(this, other, ref pair, "supply");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DispatchDemandShip(StationComponent other, ref SupplyDemandPair pair) => Dispatch(other, this, ref pair, "demand");

    // One idle ship of this station leaves and pays its trip; the cargo moves at once.
    bool Dispatch(StationComponent supplier, StationComponent demander, ref SupplyDemandPair pair, string kind)
    {
        if (idleShipCount <= 0) return false;
        var data = GameMain.data;
        var gt = data.galacticTransport;
        double trip = Trip(data.galaxy.astrosData, supplier.planetId, demander.planetId);
        idleShipCount--; workShipCount++;
        energy -= CalcTripEnergyCost(trip, gt.shipSailSpeed, gt.shipWarpSpeed > gt.shipSailSpeed + 1f);
        ref StationStore from = ref supplier.storage[pair.supplyIndex];
        ref StationStore to = ref demander.storage[pair.demandIndex];
        int amount = Math.Min(gt.shipCarries, from.count);
        from.count -= amount; from.remoteSupplyCount -= amount; from.totalSupplyCount -= amount;
        to.count += amount; to.remoteDemandCount -= amount; to.totalDemandCount -= amount;
        Console.WriteLine($"dispatch {kind} ship: station {gid} (tick {gt.tick}) item {from.itemId} x{amount} "
            + $"from station {supplier.gid} slot {pair.supplyIndex} to station {demander.gid} slot {pair.demandIndex}");
        return true;
    }
}
