/*
 * Checks the order of each station's remote pairs and the cursor moves that depend on it. With
 * PlanetPairing off, the game's own RefreshTraffic output must already be sorted nearest first.
 * With it on, the plug-in must produce the same tier ranges while the game's rebuild body is
 * skipped, and its verify mode must catch a pair moved afterwards. Smaller tests pin PairSorter's
 * cursor wrap and distance key and the pair and slot counts PlanetIndex reports.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NearestStationFirst;
using Xunit;

public class PairOrderTests
{
    const string TwoSlots = @"star 1 0 0 0
star 2 12000000 0 0
planet 101 1 1.0 200
planet 102 1 1.5 200
planet 201 2 1.0 200
station 1 101 Forbid_Supply
slot 1 1101 demand 0 1000
slot 1 1102 demand 0 1000
station 2 102 Normal
slot 2 1101 supply 500 1000
slot 2 1102 supply 500 1000
station 3 201 Normal
slot 3 1101 supply 500 1000
slot 3 1102 supply 500 1000
";

    static bool rebuilt;
    /// <summary>
    /// This postfix on RefreshTraffic stores whether the game's own body ran on the last call.
    /// </summary>
    static void Rebuilt(bool __runOriginal) => rebuilt = __runOriginal;
    // Swaps the two of station 8's tier-0 pairs whose suppliers share a planet, before the mod sorts.
    static void Swap()
    {
        var st = Harness.St(8);
        (st.remotePairs[0], st.remotePairs[2]) = (st.remotePairs[2], st.remotePairs[0]);
    }

    // The tiers in each station's range, as text.
    static Dictionary<int, string> Ranges(GalacticTransport gt)
    {
        // Entries are keyed gid * 10 + tier, so station 3's tier 0 is key 30. Each tier in the
        // station's route range is written as supplier.slot->demander.slot pairs.
        var d = new Dictionary<int, string>();
        for (int g = 1; g < gt.stationCursor; g++)
        {
            var st = gt.stationPool[g];
            if (st == null) continue;
            for (int t = PairSorter.FirstTier(st.routePriority); t <= PairSorter.LastTier(st.routePriority); t++)
                d[g * 10 + t] = Harness.Text(Harness.Tier(st, t));
        }
        return d;
    }

    [Fact]
    public void GamePairsAreSortedNearestFirst()
    {
        var gt = Harness.Start(DispatchTests.Varied, "[PlanetPairing]\nPlanetPairing = false\n");
        gt.RefreshTraffic();
        // Station 11 is the route scenario's station 1, renamed by Varied.
        Assert.Equal("2.0->3.0 11.0->3.0 1.0->3.0", Harness.Text(Harness.Tier(Harness.St(3), 0)));
        var galaxy = GameMain.data.galaxy;
        for (int g = 1; g < gt.stationCursor; g++)
        {
            var st = gt.stationPool[g];
            if (st == null) continue;
            for (int t = PairSorter.FirstTier(st.routePriority); t <= PairSorter.LastTier(st.routePriority); t++)
            {
                var keys = Harness.Tier(st, t).Select(p =>
                {
                    bool own = p.supplyId == g;
                    int other = own ? p.demandId : p.supplyId;
                    // Each pair is keyed by this station's slot, the PlanetKey distance to the
                    // partner with 10000 as its last argument, and then the partner's gid and
                    // slot.
                    return (slot: own ? p.supplyIndex : p.demandIndex, dist: PairSorter.PlanetKey(galaxy, st.planetId, gt.stationPool[other].planetId, 10000),
                        other, otherSlot: own ? p.demandIndex : p.supplyIndex);
                }).ToList();
                // The tier must equal itself sorted by those four keys in turn.
                Assert.Equal(keys.OrderBy(k => k.slot).ThenBy(k => k.dist).ThenBy(k => k.other).ThenBy(k => k.otherSlot), keys);
            }
        }
    }

    [Fact]
    public void PlanetPairingLaysOutTheGamesSortedPairs()
    {
        var gt = Harness.Start(DispatchTests.Varied, "[PlanetPairing]\nPlanetPairing = false\n");
        gt.RefreshTraffic();
        var game = Ranges(gt);

        var watch = new Harmony("test.watch");
        watch.Patch(AccessTools.Method(typeof(GalacticTransport), nameof(GalacticTransport.RefreshTraffic)), postfix: new HarmonyMethod(typeof(PairOrderTests), nameof(Rebuilt)));
        try
        {
            // The config is default here, so PlanetPairing is on for this rebuild.
            gt = Harness.Start(DispatchTests.Varied);
            gt.RefreshTraffic();
        }
        finally { watch.UnpatchAll("test.watch"); }
        // The game's RefreshTraffic body was skipped, yet every tier range matches the game's own
        // from the first start.
        Assert.False(rebuilt);
        Assert.Equal(game, Ranges(gt));
        Assert.Contains($"PlanetPairing: generation {PlanetPairing.Generation}, 18 slots, ", Harness.Log.ToString());
    }

    [Fact]
    public void VerifyCountsAPairMovedAfterTheGamesRebuild()
    {
        var gt = Harness.Start(DispatchTests.Varied, "[PlanetPairing]\nVerifyPlanetPairing = true\n");
        gt.RefreshTraffic();
        // A clean rebuild checks blocks and finds no mismatch.
        Assert.True(PlanetPairing.VerifyBlocks > 0);
        Assert.Equal(0, PlanetPairing.VerifyMismatches);

        var swap = new Harmony("test.swap");
        // Priority.First runs this postfix ahead of lower-priority postfixes on RefreshTraffic.
        swap.Patch(AccessTools.Method(typeof(GalacticTransport), nameof(GalacticTransport.RefreshTraffic)), postfix: new HarmonyMethod(typeof(PairOrderTests).GetMethod(nameof(Swap), AccessTools.all), Priority.First));
        try { gt.RefreshTraffic(); }
        finally { swap.UnpatchAll("test.swap"); }
        // The single swap is reported once, at position 2 of station 8's tier 0.
        Assert.Equal(1, PlanetPairing.VerifyMismatches);
        Assert.Contains("VerifyPlanetPairing MISMATCH #1: station 8 tier 0: position 2 holds 5.0->8.0, the index puts 13.1->8.0 there", Harness.Log.ToString());
    }

    [Theory]
    [InlineData("", 2, 0)]
    [InlineData("[PlanetPairing]\nPlanetPairing = false\n", 2, 0)]
    [InlineData("[General]\nEnabled = false\n", 1, 2)]
    public void DispatchMovesTheCursorToTheNextSlot(string config, int afterFirst, int afterSecond)
    {
        var gt = Harness.Start(TwoSlots, config);
        gt.RefreshTraffic();
        var one = Harness.St(1);
        // Slot 0's two suppliers come first, then slot 1's, nearest first within each slot.
        Assert.Equal("2.0->1.0 3.0->1.0 2.1->1.1 3.1->1.1", Harness.Text(Harness.Tier(one, 0)));
        gt.GameTick(1);
        // With the plug-in on, a stop in slot 0's block moves the cursor to 2, the start of slot
        // 1's block, and the next stop sends it back to 0. Disabled, the game's rule of one past
        // the stop gives 1 and then 2.
        Assert.Equal(afterFirst, one.remotePairProcesses[0]);
        gt.GameTick(2);
        Assert.Equal(afterSecond, one.remotePairProcesses[0]);
    }

    [Fact]
    public void NextStartWrapsAndTakesNegativeCursors()
    {
        var pairs = new[] { 1, 1, 2, 2, 3 }.Select(s => new SupplyDemandPair(7, s, 9, 0)).ToArray();
        // All five pairs have supplier 7, with slots 1, 1, 2, 2, 3. A cursor at a block start (2,
        // 4 or 0) stays, one inside a block (3) moves to the next block's start, 5 wraps to 0, and
        // -3 is taken as 2.
        Assert.Equal(new[] { 2, 4, 4, 0, 0, 2 }, new[] { 2, 3, 4, 5, 0, -3 }.Select(c => PairSorter.NextStart(pairs, 0, 5, 7, c)));
        // With a single pair, a cursor of 1 wraps to 0.
        Assert.Equal(0, PairSorter.NextStart(pairs, 0, 1, 7, 1));
        var xi = new PlanetIndex.XInfo { m = 3, bp0 = new[] { 0, 3, 3, 7 } };
        // For this XInfo, 2 goes to 3, both 4 and 5 give 0, and -5 gives 3, as 2 does.
        Assert.Equal(new[] { 3, 0, 0, 3 }, new[] { 2, 4, 5, -5 }.Select(c => xi.NextStart(0, c)));
    }

    [Fact]
    public void IndexCountsLeaveOutBansAndDesignatedStations()
    {
        string scenario = TwoSlots.Replace("station 1 101 Forbid_Supply\nslot 1 1101 demand 0 1000\nslot 1 1102 demand 0 1000\n", "") + @"
planet 202 2 2.0 200
station 4 101 Normal
slot 4 1103 supply 9 10
slot 4 1103 supply 9 10
slot 4 1103 demand 0 10
station 5 102 Normal
slot 5 1103 supply 9 10
station 6 201 Normal
slot 6 1103 demand 0 10
slot 6 1103 demand 0 10
slot 6 1103 demand 0 10
station 7 202 Designated
slot 7 1103 demand 0 10
";
        var gt = Harness.Start(scenario);
        var index = new PlanetIndex(gt, 1, planetLayout: false);
        // Only item 1103 has both sides. Station 4's two supplies and station 5's one, against
        // station 6's three demands, make 9 cross-star pairs, and 5 to station 4's demand is the
        // tenth; station 4's slots never pair with each other, and Designated station 7 gets no
        // pair. The 12 slots are every slot of stations 2 to 7.
        Assert.Equal((10L, 9L), (index.tier0Pairs, index.crossStarPairs));
        Assert.Equal(12, index.slotCount);
        gt.astro2astroBans.Add(GalacticTransport.AstroKey(102, 201, 1103));
        index = new PlanetIndex(gt, 2, planetLayout: false);
        // Banning 1103 between 102 and 201 removes station 5's three pairs to station 6.
        Assert.Equal((7L, 6L), (index.tier0Pairs, index.crossStarPairs));
        gt.astro2astroBans.Add(GalacticTransport.AstroKey(100, 200, 1103));
        index = new PlanetIndex(gt, 3, planetLayout: false);
        // The ban keyed 100 and 200 removes the six remaining cross-star pairs, leaving only 5 to
        // 4.
        Assert.Equal((1L, 0L), (index.tier0Pairs, index.crossStarPairs));
    }

    [Fact]
    public void DistanceKeyAcrossAndWithinStars()
    {
        Harness.Start(TwoSlots);
        var galaxy = GameMain.data.galaxy;
        // Within star 1 the key is 200, and across to star 2 it is 120000.
        Assert.Equal(200, PairSorter.PlanetKey(galaxy, 101, 102, 400));
        Assert.Equal(120000, PairSorter.PlanetKey(galaxy, 101, 201, 400));
        // Ids 301 and 401, which name no planet in the scenario, give 4294967295, the largest
        // uint, while 103, also absent, gives 0.
        Assert.Equal(4294967295L, PairSorter.PlanetKey(galaxy, 101, 301, 400));
        Assert.Equal(4294967295L, PairSorter.PlanetKey(galaxy, 101, 401, 400));
        Assert.Equal(0, PairSorter.PlanetKey(galaxy, 101, 103, 400));
    }
}
