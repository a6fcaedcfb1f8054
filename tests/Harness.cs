using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using NearestStationFirst;
using Xunit;

// The plug-in's state is static and the console is captured, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Harness
{
    public static StringWriter Log = new StringWriter();

    // Loads the scenario and lets the loader stand-in start the plug-in with this config text,
    // as the example does; the console is captured from here on.
    public static GalacticTransport Start(string scenario, string config = "")
    {
        new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
        FastDispatch.ResetCounters();
        NearerSupplier.ResetCounters();
        PlanetPairing.VerifyBlocks = PlanetPairing.VerifyMismatches = 0;
        Scenario.Read(scenario);
        var cfg = Path.GetTempFileName();
        File.WriteAllText(cfg, config);
        Log = new StringWriter();
        Console.SetOut(Log);
        Chainloader.Load(typeof(Plugin), cfg);
        return GameMain.data.galacticTransport;
    }

    public static StationComponent St(int gid) => GameMain.data.galacticTransport.stationPool[gid];

    public static SupplyDemandPair[] Tier(StationComponent st, int t)
        => st.remotePairs.Skip(st.remotePairOffsets[t]).Take(st.remotePairOffsets[t + 1] - st.remotePairOffsets[t]).ToArray();

    public static string Text(SupplyDemandPair[] pairs)
        => string.Join(" ", pairs.Select(p => $"{p.supplyId}.{p.supplyIndex}->{p.demandId}.{p.demandIndex}"));

    // Every station's cursors, _tmp_iter_remote, locks, ships and energy, after each tick, with the
    // dispatch lines of that tick.
    public static string Run(GalacticTransport gt, int ticks, int first = 1)
    {
        var sb = new StringBuilder();
        for (int tick = first; tick < first + ticks; tick++)
        {
            int mark = Log.GetStringBuilder().Length;
            gt.GameTick(tick);
            sb.Append(Log.ToString().Substring(mark).Split('\n').Where(l => l.StartsWith("dispatch")).Aggregate("", (a, l) => a + l + "\n"));
            for (int g = 1; g < gt.stationCursor; g++)
            {
                var st = gt.stationPool[g];
                if (st == null) continue;
                sb.Append($"{tick} {g}: {string.Join(",", st.remotePairProcesses)} iter {FastDispatch.Iter(st)} locks "
                    + string.Join(",", st.priorityLocks.Select(l => $"{l.priorityIndex}/{l.lockTick}"))
                    + $" ships {st.idleShipCount}/{st.workShipCount} energy {st.energy}\n");
            }
        }
        return sb.ToString();
    }
}
