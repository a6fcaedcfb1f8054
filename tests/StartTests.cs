using System.IO;
using System.Linq;
using HarmonyLib;
using NearestStationFirst;
using Xunit;

public class StartTests
{
    [Fact]
    public void LoaderStartsThePluginWithTheConfigFile()
    {
        Harness.Start(File.ReadAllText("sample.scenario"),
            "[NearerSupplier]\nHoldTicks = 120\n\n[FastDispatch]\nRouteTiers = false\n");

        Assert.Equal(120, NearerSupplier.HoldTicks);
        Assert.False(FastDispatch.RouteOption);
        Assert.True(FastDispatch.Option);
        Assert.Equal(2.0, NearerSupplier.MarginLy);
        // IlOk stays false here, which is why the other tests set it by hand.
        Assert.False(FastDispatch.IlOk);
        Assert.Contains("FastDispatchScan off: the game's dispatch code changed (fingerprint " + FastDispatch.Fingerprint.ToString("X16"), Harness.Log.ToString());
        Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(GalacticTransport), nameof(GalacticTransport.GameTick))).Prefixes.Select(p => p.owner));
        foreach (var method in new[] { nameof(StationComponent.DispatchSupplyShip), nameof(StationComponent.DispatchDemandShip) })
            Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(StationComponent), method)).Postfixes.Select(p => p.owner));
    }
}
