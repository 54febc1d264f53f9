/*
 * Loads the mod under BepInEx. Awake binds the settings, starts logging, applies every Harmony
 * patch class in the assembly and subscribes to scene loads. Update and FixedUpdate then drive the
 * mod's periodic ticks, and each tick is isolated so that a failure is only logged. Loads of the
 * save manager's scene capture hull templates and, on the first such load, patch other mods. A
 * finalizer on Unity's scene-load dispatch makes sure that handler still runs when another mod's
 * handler throws before it.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ShipwrightAndTransport.Compat;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ShipwrightAndTransport
{
    [BepInPlugin(Guid, PluginName, Version)]
    [BepInIncompatibility(StorageGuid)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "BriviLin.ShipwrightTransport";
        public const string PluginName = "Shipwright and Transport";
        public const string Version = "0.2.2";

        internal const string StorageGuid = "BriviLin.ShipwrightandStorage";

        internal static Plugin Instance;
        internal static ConfigEntry<KeyboardShortcut> StatusKey;
        internal static ConfigEntry<bool> InstantShips;
        internal static ConfigEntry<bool> UnlockVisitedPlates;
        internal static ConfigEntry<float> CargoFeePercent;

        private static Harmony harmony;
        private static bool latePatched;
        /// <summary>
        /// Counts runs of OnSceneLoaded; SceneLoadedGuard compares it before and after a dispatch
        /// to tell whether the handler was reached.
        /// </summary>
        internal static int ScenesHandled;

        private void Awake()
        {
            Instance = this;

            var debugLog = Config.Bind("Debug", "Log", false, "Also log Shipwright's saving steps and the scenes the game loads.");
            StatusKey = Config.Bind("Debug", "Status key", new KeyboardShortcut(KeyCode.F6, KeyCode.LeftControl),
                "Writes Shipwright's view of your ships, the shipyards and their fees to the BepInEx log.");
            InstantShips = Config.Bind("Building", "Instant ships", false,
                "On: ordering a ship finishes it at once, with no materials and no building time, and it goes straight into storage at that shipyard. "
                + "The building fee is still paid. An order already open finishes at the next clock check.");
            UnlockVisitedPlates = Config.Bind("Plates", "Unlock visited regions", false,
                "Off: each shipyard sells only its own region's two name plates. "
                + "On: once you have visited one of a region's shipyards (used or looked at its documents), that region's two plates are sold at every shipyard too. "
                + "Visits count whether this is on or off.");
            CargoFeePercent = Config.Bind("Storage", "Cargo fee percent", 1f,
                new ConfigDescription(
                    "The daily storage fee's cargo part: this percent of the value of the cargo stored with the ship, on top of the shipyard fee. "
                    + "1, 0.75, 0.5, 0.25 or 0. A change counts at once, for every day a ship has already been stored too.",
                    new AcceptableValueList<float>(Fees.CargoDailyPercents)));

            // Log must be set up before Patch, whose failures are reported through it.
            Log.Init(Logger, debugLog);
            PlateBundle.Load(System.IO.Path.GetDirectoryName(Info.Location));
            Patch();
            // Runs after Patch because it is handed the Harmony instance that Patch creates.
            Sailing.Voyages.Init(Config, harmony);
            SceneManager.sceneLoaded += OnSceneLoaded;
            Log.Info(PluginName + " " + Version + " loaded");
        }

        private static void Patch()
        {
            harmony = new Harmony(Guid);
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Only classes with a HarmonyPatch attribute are processed, and each is patched on
                // its own, so one failing class is logged and the rest still apply.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.Error("Patch " + type.Name + " failed: " + e.Message); }
            }
        }

        private void Update()
        {
            // The status key and the plate and notice ticks run before the play check, so they
            // keep working while loading, outside play, or when State.Off is set.
            if (StatusKey.Value.IsDown()) Status.Write();
            Step(PlateFaces.Tick);
            Step(Notify.Tick);
            if (State.Off || !GameState.playing || GameState.currentlyLoading) return;
            Step(Parking.Tick);
            Step(() => Transport.Tick());
            Step(Wharves.Tick);
            Step(FleetKeeping.Tick);
            Step(Sailing.Voyages.Update);
            Step(() => Orders.Tick());
            Step(DropAreas.Tick);
        }

        private void FixedUpdate()
        {
            if (State.Off || !GameState.playing || GameState.currentlyLoading) return;
            Step(Sailing.Voyages.FixedUpdate);
        }

        /// <summary>
        /// Each tick goes through Step so that an exception in one is logged and the ticks after it
        /// in Update still run.
        /// </summary>
        private static void Step(Action tick)
        {
            try { tick(); }
            catch (Exception e) { Log.Error("Tick failed: " + e); }
        }

        // Runs only for the scene that holds the SaveLoadManager.
        internal static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Counted before the scene check, so any run of this handler, for any scene, tells the
            // guard it was reached.
            ScenesHandled++;
            Log.Debug("scene loaded: " + scene.name + " (build index " + scene.buildIndex + ", " + mode + ")");
            if (!SaveLoadManager.instance || SaveLoadManager.instance.gameObject.scene != scene) return;
            try { CopyEngine.CaptureTemplates(); }
            catch (Exception e) { Log.Error("Capturing the hull templates failed: " + e); }
            // Templates are captured on every load of that scene, but other mods are patched only
            // on the first such load.
            if (latePatched) return;
            latePatched = true;
            try { Mods.ApplyLatePatches(harmony); }
            catch (Exception e) { Log.Error("Patching other mods failed: " + e); }
        }
    }

    // When another mod's sceneLoaded handler throws before Shipwright's has run, this finalizer
    // runs Shipwright's handler itself and passes the exception on.
    [HarmonyPatch(typeof(SceneManager), "Internal_SceneLoaded")]
    internal static class SceneLoadedGuard
    {
        private static bool reported;

        private static void Prefix(out int __state) { __state = Plugin.ScenesHandled; }

        private static Exception Finalizer(Exception __exception, int __state, Scene __0, LoadSceneMode __1)
        {
            // An unchanged count means the dispatch threw before reaching this handler, so it is
            // run here. For example, the count is 4 before the dispatch, an exception is thrown
            // and the count is still 4, so OnSceneLoaded runs now.
            if (__exception != null && Plugin.ScenesHandled == __state)
            {
                if (!reported)
                {
                    reported = true;
                    Log.Warn("Another mod's sceneLoaded handler threw before Shipwright's (" + __exception.GetType().Name
                        + ": " + __exception.Message + "); Shipwright's runs after it, on this and every later scene load.");
                }
                Plugin.OnSceneLoaded(__0, __1);
            }
            // Returning the exception keeps it thrown to the caller, which is how a Harmony
            // finalizer passes an exception on.
            return __exception;
        }
    }
}
