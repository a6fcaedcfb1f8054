/*
 * Plays the host's part: loads a scenario in place of a saved game, lets the loader stand-in start
 * the plug-in with a config file, has the game rebuild its pairs, prints each station's pairs per
 * tier, runs the scenario's ticks and prints the mod's public counters.
 *   dotnet run --project example -- SCENARIO [CONFIG]
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using NearestStationFirst;

if (args.Length < 1)
{
    Console.WriteLine("usage: dotnet run --project example -- SCENARIO [CONFIG]");
    return 1;
}
int ticks = Scenario.Load(args[0]);
Chainloader.Load(typeof(Plugin), args.Length > 1 ? args[1] : null);
var gt = GameMain.data.galacticTransport;
gt.RefreshTraffic();

for (int gid = 1; gid < gt.stationCursor; gid++)
{
    var st = gt.stationPool[gid];
    if (st == null) continue;
    Console.WriteLine($"station {gid} on planet {st.planetId}, {st.routePriority}");
    for (int t = 0; t < 6; t++)
    {
        var pairs = st.remotePairs.Skip(st.remotePairOffsets[t]).Take(st.remotePairOffsets[t + 1] - st.remotePairOffsets[t]);
        Console.WriteLine($"  tier {t}: " + string.Join(" ", pairs.Select(p => $"{p.supplyId}.{p.supplyIndex}->{p.demandId}.{p.demandIndex}")));
    }
}

for (long tick = 1; tick <= ticks; tick++) gt.GameTick(tick);

foreach (var type in new[] { typeof(FastDispatch), typeof(NearerSupplier), typeof(PlanetPairing) })
    Console.WriteLine(type.Name + ": " + string.Join(", ", type.GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.FieldType == typeof(long)).Select(f => $"{f.Name} {f.GetValue(null)}")));
return 0;
