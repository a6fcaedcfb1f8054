/*
 * The plug-in's start. The loader creates Plugin and calls Awake, which binds one config entry per
 * option into the static field that holds it, checks the IL fingerprint of the game's dispatch code,
 * applies every Harmony patch of this assembly and then looks for other mods' patches on that code.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace NearestStationFirst
{
    [BepInPlugin(GUID, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = nameof(NearestStationFirst);
        public const string Name = nameof(NearestStationFirst);
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        // Gates the pair order, planet pairing, the next-group cursor and the nearer supplier.
        internal static bool Enabled = true;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Order each station's remote pairs nearest first.").Value;
            PlanetPairing.Option = Config.Bind("PlanetPairing", "PlanetPairing", true, "Lay out the pairs from a planet index instead of the game's rebuild.").Value;
            PlanetPairing.VerifyOption = Config.Bind("PlanetPairing", "VerifyPlanetPairing", false, "Let the game rebuild and compare the index's layout with it.").Value;
            FastDispatch.Option = Config.Bind("FastDispatch", "FastDispatchScan", true, "Scan the pairs ahead of the game's dispatch pass.").Value;
            FastDispatch.RouteOption = Config.Bind("FastDispatch", "RouteTiers", true, "Scan the route tiers 1 to 4 as well.").Value;
            FastDispatch.VerifyOption = Config.Bind("FastDispatch", "VerifyFastDispatchScan", false, "Let the game run every pass and compare the scan with it.").Value;
            NearerSupplier.Option = Config.Bind("NearerSupplier", "NearerSupplier", true, "Hold a far supply back while a nearer planet can serve.").Value;
            NearerSupplier.HoldTicks = Config.Bind("NearerSupplier", "HoldTicks", 300, "Game ticks a dispatch is held at most.").Value;
            NearerSupplier.MarginLy = Config.Bind("NearerSupplier", "MarginLy", 2.0, "How much nearer, in light-years, the other planet must be.").Value;
            NearerSupplier.SortedSearch = Config.Bind("NearerSupplier", "SortedSearch", true, "Walk the suppliers nearest first.").Value;

            FastDispatch.IlOk = FastDispatch.CheckIl(out string detail);
            if (FastDispatch.IlOk) Log.LogInfo("FastDispatchScan: " + detail);
            else Log.LogWarning("FastDispatchScan off: " + detail);

            new Harmony(GUID).PatchAll();
            FastDispatch.CheckForeignPatches(GUID);
        }
    }
}
