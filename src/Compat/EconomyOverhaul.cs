/*
 * Wraps EconomyOverhaul's rentals, bottomry, loans, office fleet and office wharves behind
 * delegates that are bound by reflection on the first query. Resolve runs once and leaves a
 * delegate null when the mod or its method is absent, and each public query then returns a fixed
 * fallback instead of calling. Calls go through Ask or a try block, so an exception from the other
 * mod becomes that fallback plus one warning. Separately, PatchOwnShips filters stored boats out
 * of Pledges.OwnShips, and HandBackIfSeized returns a seized copy to its lender after a load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport.Compat
{
    // Asks EconomyOverhaul, when it is installed, about the ships it counts as its own:
    // rented, pledged, seized and financed ones, its trade fleet and its office wharves.
    internal static class EconomyOverhaul
    {
        static bool resolved;
        /// <summary>
        /// Shared by every query: once one call has thrown, later failures are not logged again.
        /// </summary>
        static bool failed;
        static Func<int, bool> isRented;
        static Func<int, bool> isPledged;
        static Func<int, bool> isFinanced;
        static Func<int, object> seized;
        static Action<PurchasableBoat> showSale;

        /// <summary>
        /// The three wharf calls are all or nothing: if any of the three delegates is missing, none
        /// of them is used.
        /// </summary>
        static bool WharvesKnown => wharfHouses != null && wharfPort != null
            && wharfDocuments != null;

        static Func<int[]> wharfHouses;
        static Func<int, int> wharfPort;
        static Func<int, GameObject> wharfDocuments;

        // Null when it is not there to ask.
        internal static int[] WharfHouses()
        {
            Resolve();
            if (!WharvesKnown) return null;
            try { return wharfHouses(); } catch (Exception e) { Failed(e); return null; }
        }

        internal static int WharfPort(int house)
        {
            Resolve();
            // -1 stands for no port, both when wharves are unknown and when the call throws.
            if (!WharvesKnown) return -1;
            try { return wharfPort(house); } catch (Exception e) { Failed(e); return -1; }
        }

        internal static GameObject WharfDocuments(int house)
        {
            Resolve();
            if (!WharvesKnown) return null;
            try { return wharfDocuments(house); } catch (Exception e) { Failed(e); return null; }
        }

        internal static bool IsRented(int saveIndex) { Resolve(); return Ask(isRented, saveIndex); }
        internal static bool IsPledged(int saveIndex) { Resolve(); return Ask(isPledged, saveIndex); }
        internal static bool IsFinanced(int itemId) { Resolve(); return Ask(isFinanced, itemId); }

        // False when EconomyOverhaul or its trade fleet is not there, so there is no button then.
        internal static bool FleetKnown { get { Resolve(); return FleetKnownResolved; } }

        /// <summary>
        /// Refusal, rig and add must all be bound for the fleet to count; sail refusal and the kept
        /// pair are not part of this test.
        /// </summary>
        static bool FleetKnownResolved => fleetRefusal != null && fleetRig != null
            && fleetAdd != null;

        internal static string FleetRefusal(int region, int hull)
        {
            Resolve();
            // "Not available" is the refusal both when the fleet is unbound and when the call
            // throws, so a caller sees a refusal either way.
            return fleetRefusal == null ? "Not available"
                : Ask(() => fleetRefusal(region, hull), "Not available");
        }

        internal static string FleetRig(GameObject boat)
        {
            Resolve();
            return fleetRig == null ? null : Ask(() => fleetRig(boat), null);
        }

        internal static int FleetAdd(int region, int hull, string name, string rig)
        {
            Resolve();
            // -1 is the result both when the fleet is unbound and when the call throws.
            return fleetAdd == null ? -1 : Ask(() => fleetAdd(region, hull, name, rig), -1);
        }

        static Func<int, int, string> fleetRefusal;
        static Func<GameObject, string> fleetRig;
        static Func<int, int, string, string, int> fleetAdd;

        // Null when there is no fleet to ask.
        static Func<GameObject, string> fleetSailRefusal;

        internal static string FleetSailRefusal(GameObject boat)
        {
            Resolve();
            return fleetSailRefusal == null ? null : Ask(() => fleetSailRefusal(boat), null);
        }

        // The fleet can also hold the boat itself rather than a copy of it. These two are null
        // when the installed fleet is an older one without it, and then only copies join.
        static Func<int, int, string, string, int, int> fleetAddKept;
        static Func<int, int> fleetKept;

        /// <summary>
        /// Also needs the basic fleet, so kept boats are only offered where plain copies could be
        /// added too.
        /// </summary>
        internal static bool KeptKnown { get { Resolve(); return FleetKnownResolved && fleetAddKept != null && fleetKept != null; } }

        internal static int FleetAddKept(int region, int hull, string name, string rig, int saveIndex)
        {
            Resolve();
            return fleetAddKept == null
                ? -1 : Ask(() => fleetAddKept(region, hull, name, rig, saveIndex), -1);
        }

        internal static int FleetKept(int saveIndex)
        {
            Resolve();
            // Returns 0 when the delegate is unbound but -1 when the call throws.
            return fleetKept == null ? 0 : Ask(() => fleetKept(saveIndex), -1);
        }

        static void Resolve()
        {
            // resolved is set before anything is looked up, so a partial or failed lookup is kept
            // as it is and not retried.
            if (resolved) return;
            resolved = true;
            if (!Mods.Installed(Mods.EconomyOverhaulGuid)) return;
            // Any delegate left null here is reported as not recognised in the log below and
            // answered by its fallback.
            isRented = Mods.StaticBool("EconomyOverhaul.Rentals", "IsIndex");
            isPledged = Mods.StaticBool("EconomyOverhaul.Bottomry", "Pledged");
            isFinanced = Mods.StaticBool("EconomyOverhaul.Loans", "Financed");
            seized = SeizedQuery(Mods.TypeNamed("EconomyOverhaul.Bottomry"));
            showSale = ShowSaleAction(Mods.TypeNamed("EconomyOverhaul.Pledges"));
            var fleet = Mods.TypeNamed("EconomyOverhaul.OfficeFleetApi");
            fleetRefusal = Mods.Static<Func<int, int, string>>(fleet, "Refusal", new[] { typeof(int), typeof(int) });
            fleetRig = Mods.Static<Func<GameObject, string>>(fleet, "RigOf", new[] { typeof(GameObject) });
            fleetAdd = Mods.Static<Func<int, int, string, string, int>>(fleet, "Add", new[] { typeof(int), typeof(int), typeof(string), typeof(string) });
            fleetSailRefusal = Mods.Static<Func<GameObject, string>>(fleet, "SailRefusal", new[] { typeof(GameObject) });
            fleetAddKept = Mods.Static<Func<int, int, string, string, int, int>>(fleet, "AddKept", new[] { typeof(int), typeof(int), typeof(string), typeof(string), typeof(int) });
            fleetKept = Mods.Static<Func<int, int>>(fleet, "Kept", new[] { typeof(int) });
            var wharf = Mods.TypeNamed("EconomyOverhaul.OfficeWharfApi");
            wharfHouses = Mods.Static<Func<int[]>>(wharf, "Standing", Type.EmptyTypes);
            wharfPort = Mods.Static<Func<int, int>>(wharf, "Port", new[] { typeof(int) });
            wharfDocuments = Mods.Static<Func<int, GameObject>>(wharf, "Documents", new[] { typeof(int) });
            // Logged once, naming for each feature what the player loses while its delegate is
            // null.
            Log.Info("EconomyOverhaul found. Rented ships: " + (isRented != null ? "recognised" : "NOT recognised, so they count as owned")
                + ". Bottomry pledges: " + (isPledged != null ? "recognised" : "NOT recognised")
                + ". Seized ships: " + (seized != null && showSale != null ? "recognised" : "NOT recognised, so a copy it seized is yours again after a load")
                + ". Financed cargo: " + (isFinanced != null ? "recognised" : "NOT recognised, so a sale can't refuse it and its loan stays open")
                + ". Trade fleet: " + (FleetKnownResolved ? "recognised" : "NOT recognised, so no Add to trade fleet button")
                + ". Originals in the fleet: " + (FleetKnownResolved && fleetAddKept != null && fleetKept != null ? "recognised" : "NOT recognised, so only copies join")
                + ". Office wharves: " + (WharvesKnown ? "recognised" : "NOT recognised (an EconomyOverhaul from before its wharves), so none is served") + ".");
        }

        // A postfix on the result of EconomyOverhaul's Pledges.OwnShips covers every caller at once.
        internal static void PatchOwnShips(Harmony harmony)
        {
            // Returns silently without the mod; a missing method or a different return type only
            // logs a warning.
            if (!Mods.Installed(Mods.EconomyOverhaulGuid)) return;
            var pledges = Mods.TypeNamed("EconomyOverhaul.Pledges");
            var ownShips = pledges != null
                ? AccessTools.Method(pledges, "OwnShips", Type.EmptyTypes) : null;
            // The return type must be exactly IEnumerable<PurchasableBoat>, since the postfix
            // takes __result by ref as that type.
            if (ownShips == null || ownShips.ReturnType != typeof(IEnumerable<PurchasableBoat>))
            {
                Log.Warn("EconomyOverhaul's Pledges.OwnShips was not found; its forced moves may pick a stored ship.");
                return;
            }
            try
            {
                harmony.Patch(ownShips, postfix: new HarmonyMethod(typeof(EconomyOverhaul),
                    nameof(OwnShipsPostfix)));
            }
            catch (Exception e) { Log.Warn("Patching EconomyOverhaul's Pledges.OwnShips failed: " + e.Message); }
        }

        // Leaves out the boats that are stored away.
        static void OwnShipsPostfix(ref IEnumerable<PurchasableBoat> __result)
        {
            if (__result == null) return;
            // Null boats are dropped too, and ToList evaluates the filter once here, so later
            // enumeration of the result does not call Storage.IsAway again.
            __result = __result.Where(b => b && !Storage.IsAway(b.transform)).ToList();
        }

        internal static Func<int, object> SeizedQuery(Type bottomry)
        {
            var seized = bottomry != null ? AccessTools.Method(bottomry, "Seized",
                new[] { typeof(int) }) : null;
            // Only a static method with a reference return type is accepted, because a null result
            // is what marks a ship as not seized in HandBackIfSeized.
            if (seized == null || !seized.IsStatic || seized.ReturnType == typeof(void)
                || seized.ReturnType.IsValueType) return null;
            // Invoke wraps the target's exceptions in TargetInvocationException, which
            // HandBackIfSeized unwraps for its log.
            return index => seized.Invoke(null, new object[] { index });
        }

        internal static Action<PurchasableBoat> ShowSaleAction(Type pledges)
        {
            var showSale = pledges != null ? AccessTools.Method(pledges, "ShowSale",
                new[] { typeof(PurchasableBoat) }) : null;
            // Accepted only when it is static and returns void, matching Action<PurchasableBoat>.
            if (showSale == null || !showSale.IsStatic || showSale.ReturnType != typeof(void)) return null;
            return boat => showSale.Invoke(null, new object[] { boat });
        }

        // A copy EconomyOverhaul has seized is handed back to its lender after a load: its
        // ownership flag is cleared, it is no longer the last owned boat, and its offer is
        // shown again through EconomyOverhaul's own ShowSale.
        internal static bool HandBackIfSeized(PurchasableBoat boat)
        {
            Resolve();
            var saved = boat ? boat.GetComponent<SaveableObject>() : null;
            // Only a boat whose extraSetting is true is checked; no SaveableObject, no seized
            // query or a false flag all leave the boat alone.
            if (seized == null || !saved || !saved.extraSetting) return false;
            try
            {
                if (seized(saved.sceneIndex) == null) return false;
                saved.extraSetting = false;
                // Cleared only when this boat was the last owned one, so another boat's entry is
                // left untouched.
                if (GameState.lastOwnedBoat == boat.transform) GameState.lastOwnedBoat = null;
                // showSale may be null when only Seized was found; the boat is still handed back,
                // just without its offer.
                showSale?.Invoke(boat);
                Log.Info(Ships.NameOf(saved.sceneIndex) + " was seized by EconomyOverhaul's bottomry: after the load it is not yours (handed back as EconomyOverhaul hands back its seized ships).");
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("Handing a seized copy back to EconomyOverhaul's lender failed: "
                    + (e is TargetInvocationException te && te.InnerException != null ? te.InnerException.Message : e.Message));
                return false;
            }
        }

        // Declining whenever nothing was recognised or asking failed.
        static bool Ask(Func<int, bool> query, int id)
            => query != null && Ask(() => query(id), false);

        static T Ask<T>(Func<T> call, T fallback)
        {
            // An exception of any type becomes the fallback.
            try { return call(); } catch (Exception e) { Failed(e); return fallback; }
        }

        static void Failed(Exception e)
        {
            // Warns only for the first failure while the class is loaded; later ones are not
            // logged.
            if (failed) return;
            failed = true;
            Log.Warn("Asking EconomyOverhaul failed: " + e.Message);
        }
    }
}
