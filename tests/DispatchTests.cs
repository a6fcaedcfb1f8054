/*
 * Checks the plug-in's fast dispatch scan against the game's own DetermineDispatch on small text
 * scenarios. Both runs a scenario twice, once with FastDispatchScan off and once with IlOk forced
 * on, and compares the per-tick traces Harness.Run builds, so cursors, locks, ships, energy and
 * dispatch lines must all match. Other tests drive single helpers, such as Decide and the supply
 * and trip checks, or patch DetermineDispatch under their own Harmony ids to watch it, disturb it
 * or pose as another mod. The plug-in's counters are static and Harness.Start resets them, so each
 * test reads them only after its own start.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NearestStationFirst;
using Xunit;

public class DispatchTests
{
    /// <summary>
    /// Planets 101 and 102 lie on star 1, and 201 and 202 on star 2. Every scenario here starts
    /// from this text, and Varied strips it from the route scenario before appending that scenario.
    /// </summary>
    const string Space = "star 1 0 0 0\nstar 2 12000000 0 0\nplanet 101 1 1.0 200\nplanet 102 1 1.5 200\nplanet 201 2 1.0 200\nplanet 202 2 2.0 200\n";

    // Station 1 demands on tier 0: its nearest supplier is empty, so it stops at the far one; station 4 cannot launch.
    const string TierScenario = Space + @"
station 1 101 Forbid_Supply
slot 1 1101 demand 0 1000
slot 1 1102 demand 0 1000
station 2 102 Normal
slot 2 1101 supply 0 1000
slot 2 1102 supply 300 1000
station 3 201 Normal
slot 3 1101 supply 500 1000
station 4 102 Forbid_Supply idle=0
slot 4 1101 demand 0 100
";

    // The sample with the route scenario's stations as 11 to 13.
    public static readonly string Varied = System.IO.File.ReadAllText("sample.scenario")
        + RouteScenario.Replace(Space, "").Replace("station ", "station 1").Replace("slot ", "slot 1").Replace("link 1 2", "link 11 12");

    // Station 2 neither demands 1101 nor supplies 1102, so station 1's link pass locks both its slots.
    const string RouteScenario = Space + @"
station 1 101 Normal mask=1
slot 1 1101 supply 500 1000
slot 1 1102 demand 0 1000
station 2 102 Normal mask=1
slot 2 1101 demand 1000 1000
slot 2 1102 supply 0 1000
station 3 201 Normal mask=1
slot 3 1101 demand 0 1000
slot 3 1102 supply 400 1000
link 1 2
";

    /// <summary>
    /// The Watch postfix adds one entry per DetermineDispatch call. __runOriginal is Harmony's flag
    /// telling a postfix whether the original body ran, so entries with ran false are passes a
    /// prefix skipped. The list is static, so the test clears it in finally.
    /// </summary>
    static readonly List<(int gid, int tier, bool ran)> passes = new List<(int, int, bool)>();
    static void Watch(StationComponent __instance, int priorityIndex, bool __runOriginal) => passes.Add((__instance.gid, priorityIndex, __runOriginal));
    /// <summary>
    /// A prefix that bumps the counter FastDispatch.IterRef hands back by reference, before the
    /// game's pass runs, so the pass no longer starts from the value the scan expects.
    /// </summary>
    static void Behind(StationComponent __instance) => FastDispatch.IterRef(__instance)++;
    /// <summary>
    /// It does nothing; it exists only to be a patch owned by another Harmony id.
    /// </summary>
    static void Foreign() { }

    // The game's own passes against the scan's, tick by tick.
    static (string game, string scan) Both(string scenario, int ticks, System.Action<GalacticTransport> setup = null)
    {
        // This is the reference run: the config switches the scan off, so every pass runs
        // DetermineDispatch itself.
        var gt = Harness.Start(scenario, "[FastDispatch]\nFastDispatchScan = false\n");
        gt.RefreshTraffic();
        // setup runs after the pairs are built and runs the same way in both runs, so both runs
        // see alike any state it plants.
        setup?.Invoke(gt);
        string game = Harness.Run(gt, ticks);
        gt = Harness.Start(scenario);
        // It is forced on because the plug-in's start-up check turns it off against this stub's
        // DetermineDispatch, as StartTests shows with the fingerprint message. Without it the
        // second run would also be the game's.
        FastDispatch.IlOk = true;
        gt.RefreshTraffic();
        setup?.Invoke(gt);
        return (game, Harness.Run(gt, ticks));
    }

    [Fact]
    public void FastTierScanDispatchesAsTheGame()
    {
        // This records every DetermineDispatch call across both runs of Both, since the patch
        // stays on until finally.
        var watch = new Harmony("test.watch");
        watch.Patch(FastDispatch.DetermineDispatch, postfix: new HarmonyMethod(typeof(DispatchTests), nameof(Watch)));
        try
        {
            var (game, scan) = Both(TierScenario, 12);
            Assert.Equal(game, scan);
            // Station 2 holds none of item 1101, so station 1's tier-0 pass must reach station 3
            // on the other star to fill slot 0.
            Assert.Contains("from station 3 slot 0 to station 1 slot 0", scan);
            Assert.True(FastDispatch.Jumped > 0 && FastDispatch.StoppedAtStart > 0);
            Assert.True(FastDispatch.SkippedCannotLaunch > 0);
            // Station 4 has no idle ship and can never launch. In 12 ticks it gets 12 tier-0
            // passes per run, 24 in all, and only 12 of them, as many as one run's passes,
            // executed the original body.
            Assert.Equal((24, 12), (passes.Count(p => p.gid == 4 && p.tier == 0), passes.Count(p => p.gid == 4 && p.tier == 0 && p.ran)));
        }
        finally { watch.UnpatchAll("test.watch"); passes.Clear(); }
    }

    [Fact]
    public void FastRouteScanLocksAndDispatchesAsTheGame()
    {
        var (game, scan) = Both(RouteScenario, 15);
        Assert.Equal(game, scan);
        // This is a station 2 line: the cursors of tiers 1 and 4 stand at 1, and both slots carry
        // tier 1's lock with the 10 ticks SetPriorityLock gives tier 1.
        Assert.Contains("1 2: 0,1,0,0,1,0 iter 4 locks 1/10,1/10", scan);
        Assert.True(FastDispatch.RSkippedNoStop > 0 && FastDispatch.RWrites > 0 && FastDispatch.RJumped + FastDispatch.RStoppedAtStart > 0);
    }

    [Fact]
    public void VerifyFindsNoMismatchUntilAPassIsChangedBehindTheScan()
    {
        // Verify mode counts checked passes and disagreements, and keeps the R counters for the
        // route tiers.
        var gt = Harness.Start(Varied, "[FastDispatch]\nVerifyFastDispatchScan = true\n");
        FastDispatch.IlOk = true;
        gt.RefreshTraffic();
        // 400 undisturbed ticks on the mixed sample must check both kinds of tier and find no
        // mismatch.
        Harness.Run(gt, 400);
        Assert.True(FastDispatch.VerifyCalls > 0 && FastDispatch.RVerifyCalls > 0);
        Assert.Equal(0, FastDispatch.VerifyMismatches + FastDispatch.RVerifyMismatches);

        var behind = new Harmony("test.behind");
        behind.Patch(FastDispatch.DetermineDispatch, prefix: new HarmonyMethod(typeof(DispatchTests), nameof(Behind)));
        // In ticks 401 and 402 the counter is pushed one ahead before each game pass. Both
        // verifiers must then disagree, and the first report names station 3, tier 0.
        try { Harness.Run(gt, 2, 401); }
        finally { behind.UnpatchAll("test.behind"); }
        Assert.True(FastDispatch.VerifyMismatches > 0 && FastDispatch.RVerifyMismatches > 0);
        Assert.Contains("VerifyFastDispatchScan MISMATCH #1: station 3 tier 0", Harness.Log.ToString());
        Assert.Contains("VerifyFastDispatchScan (route tiers) MISMATCH #1", Harness.Log.ToString());
    }

    [Fact]
    public void FarSupplierHoldsWhileANearerOneCanServe()
    {
        // Station 1 is five light-years from the demand; station 2, on the demander's star, shares its group.
        string scenario = Space + @"
station 1 201 Forbid_Supply
slot 1 1101 supply 1000 1000
station 2 102 Normal mask=1
slot 2 1101 supply 200 1000
station 3 101 Normal idle=0 mask=1
slot 3 1101 demand 0 1000
";
        var gt = Harness.Start(scenario, "[NearerSupplier]\nHoldTicks = 50\n");
        FastDispatch.IlOk = true;
        gt.RefreshTraffic();
        string run = Harness.Run(gt, 5);
        // Station 2, on the demander's star, dispatches at ticks 1 and 2, and the far station 1
        // gets its turn only at tick 3, after being held at least twice.
        Assert.True(NearerSupplier.Held >= 2 && NearerSupplier.StretchReset >= 2);
        var lines = run.Split('\n').Where(l => l.StartsWith("dispatch")).ToArray();
        Assert.StartsWith("dispatch supply ship: station 2 (tick 1)", lines[0]);
        Assert.StartsWith("dispatch supply ship: station 2 (tick 2)", lines[1]);
        Assert.StartsWith("dispatch supply ship: station 1 (tick 3)", lines[2]);

        // A nearer supplier that could serve but runs no pass holds the far one for HoldTicks.
        gt = Harness.Start(scenario.Replace("station 2 102 Normal mask=1", "station 2 102 Normal"), "[NearerSupplier]\nHoldTicks = 50\n");
        FastDispatch.IlOk = true;
        gt.RefreshTraffic();
        // Without mask=1, station 2 no longer shares station 3's group, yet it still holds station
        // 1: nothing leaves for all 50 ticks, and Held counts each of them.
        Assert.DoesNotContain("dispatch", Harness.Run(gt, 50));
        Assert.Equal(50, NearerSupplier.Held);
        // Tick 51 is the first tick after the hold, and station 1 dispatches at once.
        Assert.StartsWith("dispatch supply ship: station 1 (tick 51)", Harness.Run(gt, 1, 51));
    }

    [Fact]
    public void ForeignPatchTurnsTheScanOffUntilRemoved()
    {
        var gt = Harness.Start(TierScenario);
        FastDispatch.IlOk = true;
        gt.RefreshTraffic();
        // With no foreign patch present, the scan is active after the refresh.
        Assert.True(FastDispatch.Active);
        var other = new Harmony("other.mod");
        other.Patch(FastDispatch.DetermineDispatch, prefix: new HarmonyMethod(typeof(DispatchTests), nameof(Foreign)));
        try
        {
            // A single tick numbered 3600 is enough for the plug-in to see the foreign prefix,
            // switch the scan off and log the other owner and the patched method.
            Harness.Run(gt, 1, 3600);
            Assert.False(FastDispatch.Active);
            Assert.Contains("FastDispatchScan off: other mods patch the dispatch code (other.mod (DetermineDispatch))", Harness.Log.ToString());
        }
        finally { other.UnpatchAll("other.mod"); }
        // After the unpatch, a tick numbered 7200 turns the scan back on and writes its own log
        // line.
        Harness.Run(gt, 1, 7200);
        Assert.True(FastDispatch.Active);
        Assert.Contains("FastDispatchScan: no other mod patches the dispatch code any more.", Harness.Log.ToString());
    }

    [Fact]
    public void DecideFallsBackOrFindsAnEmptyTier()
    {
        var gt = Harness.Start(TierScenario);
        gt.RefreshTraffic();
        var data = GameMain.data;
        // Sail and warp speed are fixed at 400 and ships carry 100. The out values are dropped,
        // because only the returned code is checked.
        int Decide(StationComponent st, int tier, GalaxyData galaxy) => FastDispatch.Decide(st, 400, 400, 100, tier,
            gt.stationPool, data.factoryStatPool, data.factories, galaxy, out _, out _, out _);
        var one = Harness.St(1);
        // Station 1's tier 0 has pairs and gives 1, while its tier 1 has none and gives -3, as
        // offsets that are all zero also do. A freshly made GalaxyData, a negative cursor or null
        // offsets give -2, the cases the test name calls falling back.
        Assert.Equal(1, Decide(one, 0, data.galaxy));
        Assert.Equal(-3, Decide(one, 1, data.galaxy));
        Assert.Equal(-2, Decide(one, 0, new GalaxyData()));
        one.remotePairProcesses[0] = -1;
        Assert.Equal(-2, Decide(one, 0, data.galaxy));
        one.remotePairOffsets = new int[7];
        Assert.Equal(-3, Decide(one, 0, data.galaxy));
        one.remotePairOffsets = null;
        Assert.Equal(-2, Decide(one, 0, data.galaxy));
    }

    [Fact]
    public void SupplyThresholdDropsBelowASmallSlotsMax()
    {
        var store = new[] { new StationStore { max = 20, count = 20, remoteSupplyCount = 20, totalSupplyCount = 20 } };
        var locks = new StationPriorityLock[1];
        // The keep of 49 exceeds max 20, so, as in SupplyEnough, it drops to max - 1 = 19 and
        // counts of 20 pass. A remote supply of 19 is not above 19, so it fails both the own and
        // the partner check.
        Assert.True(FastDispatch.OwnSupplyOk(store, locks, 0, 1, 49));
        store[0].remoteSupplyCount = 19;
        Assert.False(FastDispatch.OwnSupplyOk(store, locks, 0, 1, 49));
        Assert.False(FastDispatch.PartnerSupplyOk(store, 0, 49));
        // With max 0 the keep becomes -1 and is raised to 0, so counts of 1 pass.
        store[0] = new StationStore { max = 0, count = 1, remoteSupplyCount = 1, totalSupplyCount = 1 };
        Assert.True(FastDispatch.PartnerSupplyOk(store, 0, 49));
        // A tier-0 lock with 5 ticks left blocks a tier-1 check, because 0 < 1 and the ticks are
        // above zero, but it does not block a tier-0 check.
        locks[0] = new StationPriorityLock { priorityIndex = 0, lockTick = 5 };
        Assert.False(FastDispatch.OwnSupplyOk(store, locks, 0, 1, 49));
        Assert.True(FastDispatch.OwnSupplyOk(store, locks, 0, 0, 49));
    }

    [Fact]
    public void WarperAndCollectorGatesRefuseTheTrip()
    {
        Harness.Start(TierScenario);
        // Station 1 is on planet 101 and station 3 on star 2, so the trip crosses stars and, as
        // the refusals show, reaches warpEnableDist.
        var (near, far) = (Harness.St(1), Harness.St(3));
        near.warperNecessary = true;
        near.warperCount = 1;
        bool Supply(bool warp) { var c = new FastDispatch.StopCtx(near, 0, 0, 0f, warp, 400f, GameMain.data.galaxy.astrosData); return FastDispatch.SupplyTripStops(ref c, far, out _); }
        bool Demand(StationComponent other) { var c = new FastDispatch.StopCtx(near, 0, 0, 0f, true, 400f, GameMain.data.galaxy.astrosData); return FastDispatch.DemandTripStops(ref c, other); }
        // With warpers required, one warper is refused and two pass only while warp is on. A
        // collector partner refuses a demand trip unless this station takes orbit collectors. A
        // warpEnableDist of 1e12 puts the trip below it, so the warper rule no longer applies.
        Assert.False(Supply(true));
        near.warperCount = 2;
        Assert.True(Supply(true));
        Assert.False(Supply(false));
        Assert.True(Demand(far));
        far.isCollector = true;
        Assert.False(Demand(far));
        near.includeOrbitCollector = true;
        Assert.True(Demand(far));
        near.warpEnableDist = 1e12;
        Assert.True(Supply(false));
    }

    // Station 1's empty supply makes it lock every partner whose demand fails; station 6 passes
    // over partners under a higher lock.
    const string LockScenario = Space + @"
station 1 101 Normal mask=1
slot 1 1101 supply 0 1000
station 2 201 Normal mask=1
slot 2 1101 demand 1000 1000
station 3 201 Normal mask=1
slot 3 1101 demand 1000 1000
station 4 201 Normal mask=1
slot 4 1101 demand 1000 1000
station 5 201 Normal mask=1
slot 5 1101 demand 1000 1000
station 6 102 Normal mask=1
slot 6 1102 supply 500 1000
station 7 202 Normal mask=1
slot 7 1102 demand 0 1000
station 8 202 Normal mask=1
slot 8 1102 demand 0 1000
station 9 202 Normal mask=1
slot 9 1102 demand 0 1000
";

    [Fact]
    public void RouteLocksBlockHigherTiersAndLandByTheRule()
    {
        // Set one tick above what the pass sees, as GameTick counts the locks down first.
        void Locks(GalacticTransport gt)
        {
            // Each tuple gives gid, tier and ticks for the station's only slot.
            foreach (var (gid, tier, ticks) in new[] { (2, 2, 8), (3, 0, 10), (4, 5, 10), (5, 3, 0), (7, 3, 6), (8, 0, 6), (9, 5, 6) })
                Harness.St(gid).priorityLocks[0] = new StationPriorityLock { priorityIndex = (byte)tier, lockTick = (byte)ticks };
        }
        var (game, scan) = Both(LockScenario, 1, Locks);
        Assert.Equal(game, scan);
        string Lock(int gid) => $"{Harness.St(gid).priorityLocks[0].priorityIndex}/{Harness.St(gid).priorityLocks[0].lockTick}";
        // The 4/60 results show a tier-4 pass: stations 3 (tier 0) and 4 (tier 5) take tier 4's
        // lock with 60 ticks. Station 2 (tier 2) and station 5 (tier 3) hold lower, nonzero tiers
        // and keep their locks, 8 counting down to 7 and 0 staying 0. Stations 7 and 8 keep locks
        // counted down to 5 that block tier 4, so station 6 passes them over and dispatches to
        // station 9, whose tier-5 lock does not block it.
        Assert.Equal(new[] { "2/7", "4/60", "4/60", "3/0", "3/5", "0/5" }, new[] { 2, 3, 4, 5, 7, 8 }.Select(Lock));
        Assert.StartsWith("dispatch supply ship: station 6 (tick 1) item 1102 x100 from station 6 slot 0 to station 9 slot 0", scan);
        Assert.True(FastDispatch.RJumped > 0 && FastDispatch.RUnblocked > 0);
    }
}
