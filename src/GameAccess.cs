using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Private game members, looked up once. A changed game version renames or removes one:
    // the call then reports it once and fails softly, and the rest keeps working.
    internal static class GameAccess
    {
        /// <summary>
        /// Each member is reported once, and later failures of the same member stay quiet.
        /// </summary>
        private static void Report(string member, Exception e = null)
        {
            if (!reported.Add(member)) return;
            Log.Error("Game member not found or failed: " + member + (e == null ? "" : " (" + e + ")"));
        }

        private static readonly HashSet<string> reported = new HashSet<string>();
        /// <summary>
        /// A member the game lacks comes back null here. Calling it then throws inside its try and
        /// is reported.
        /// </summary>
        private static readonly MethodInfo CacheItems = AccessTools.Method(typeof(BoatLocalItems), "CacheItemsOnOutOfRange");
        private static readonly MethodInfo ItemExitBoat = AccessTools.Method(typeof(ShipItem), "ExitBoat");
        private static readonly FieldInfo ItemStayedEmbarkCol = AccessTools.Field(typeof(ShipItem), "currentlyStayedEmbarkCol");
        /// <summary>
        /// Returns the cargo's value, with its weight in pounds through the out parameter. Both are
        /// 0 when items is missing.
        /// </summary>
        internal static int PackCargo(BoatLocalItems items, out float pounds)
        {
            pounds = 0f;
            if (!items) return 0;
            int value = 0;
            try
            {
                var saveable = items.GetComponent<SaveableObject>();
                // A ship without a SaveableObject gets index 0, which LeaveWithTheirCrates
                // ignores.
                int parent = saveable ? saveable.sceneIndex : 0;
                // When nothing is cached yet, crate items are set off the ship first. Value and
                // weight are then read from the items under it before the game's cache call.
                if (!CacheHoldsItems(items))
                {
                    LeaveWithTheirCrates(parent);
                    FreeCrateScreen(parent);
                    value = Storage.CargoValue(parent);
                    pounds = Weights.CargoPounds(parent);
                    CacheItems.Invoke(items, null);
                    CacheFrames.Packed(parent, items.transform.rotation);
                }
                else
                {
                    CacheFrames.KeepIfPacked(parent, items, items.transform.rotation);
                    // When a cache is already held, this is the loose items under the ship plus
                    // the cached ones. The sum is taken as a long and capped at int.MaxValue.
                    value = (int)Math.Min(int.MaxValue, (long)Storage.CargoValue(parent) + Storage.CachedCargoValue(items));
                    pounds = Weights.CargoPounds(parent, items);
                }
                // Both branches leave the items marked loaded.
                items.SetItemsLoaded(true);
            }
            catch (Exception e) { Report("BoatLocalItems.CacheItemsOnOutOfRange", e); }
            return value;
        }

        internal static bool CacheHoldsItems(BoatLocalItems items)
        {
            if (!items) return false;
            var cache = items.GetCachedItems();
            return cache != null && cache.Count > 0;
        }

        // An item on this ship stays with its crate when that crate is another item, is in the
        // world and is not on this ship.
        internal static bool StaysWithCrate(int itemParent, int herIndex, int crateId, int itemId,
                                            bool crateInWorld, int crateParent)
        {
            // Example: with herIndex 5, an item under 5 whose crate 12 sits under parent 3 stays
            // with the crate. If the same crate sits under 5, the item is packed with the ship.
            return herIndex > 0 && itemParent == herIndex && crateId != 0 && crateId != itemId &&
                crateInWorld && crateParent >= -1 && crateParent != herIndex;
        }

        // Sets the items that stay with their crates off the ship, onto the crate's parent
        // (-1 when the crate has none), so they are not packed with it.
        private static void LeaveWithTheirCrates(int index)
        {
            var all = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (index <= 0 || all == null) return;

            var byId = new Dictionary<int, SaveablePrefab>();
            foreach (var p in all) if (p) byId[p.instanceId] = p;

            // Items are collected first and moved afterwards, so every decision uses the parents
            // as they were before any move.
            var leaving = new List<KeyValuePair<SaveablePrefab, int>>();
            foreach (var p in all)
            {
                if (!p || p.currentCrateId == 0) continue;
                SaveablePrefab crate;
                // A crate id with no prefab in the world leaves the item on the ship.
                bool crateInWorld = byId.TryGetValue(p.currentCrateId, out crate) && crate;
                int crateParent = crateInWorld ? crate.GetParentObject() : 0;
                if (StaysWithCrate(p.GetParentObject(), index, p.currentCrateId, p.instanceId,
                                   crateInWorld, crateParent))
                    leaving.Add(new KeyValuePair<SaveablePrefab, int>(p, crateParent));
            }
            if (leaving.Count == 0) return;

            var names = new List<string>();
            foreach (var pair in leaving)
            {
                LeaveShip(pair.Key, pair.Value > 0 ? pair.Value : -1);
                names.Add(pair.Key.name);
            }
            Log.Info("Left " + leaving.Count + " item(s) in their crates off " + Ships.NameOf(index)
                + ", not packed with it: " + string.Join(", ", names.ToArray()) + ".");
        }

        // Detaches the crate screen's position tracker when it sits under a crate on this ship.
        private static readonly FieldInfo CrateUITracker = AccessTools.Field(typeof(CrateInventoryUI), "localPosTracker");
        /// <summary>
        /// Stops at the first crate holding the tracker, since one detach frees it from every crate
        /// above it.
        /// </summary>
        private static void FreeCrateScreen(int index)
        {
            var tracker = CrateInventoryUI.instance ? CrateUITracker?.GetValue(CrateInventoryUI.instance) as Transform : null;
            var all = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (!tracker || !tracker.parent || all == null) return;
            foreach (var p in all)
            {
                if (!p || p.GetParentObject() != index || !p.GetComponent<CrateInventory>()
                    || !tracker.IsChildOf(p.transform)) continue;
                tracker.SetParent(null);
                return;
            }
        }

        // Sets an item off its ship: out of the embark collider lists, then onto the given parent.
        internal static void LeaveShip(SaveablePrefab prefab, int parent)
        {
            if (!prefab) return;
            ShipItem item = prefab.GetComponent<ShipItem>();
            if (item)
            {
                // Each step has its own try, so a missing member skips only that step. The parent
                // is set in every case, including prefabs without a ShipItem.
                try { ItemStayedEmbarkCol.SetValue(item, null); }
                catch (Exception e) { Report("ShipItem.currentlyStayedEmbarkCol", e); }
                try { ItemExitBoat.Invoke(item, null); }
                catch (Exception e) { Report("ShipItem.ExitBoat", e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
            }
            prefab.SetParentObject(parent);
        }

        // Marks a ship's cached items as not loaded; false when nothing is cached.
        internal static bool UnpackWhenNear(BoatLocalItems items)
        {
            if (!items) return false;
            try
            {
                var cache = items.GetCachedItems();
                if (cache == null || cache.Count == 0) return false;
                items.SetItemsLoaded(false);
                return true;
            }
            catch (Exception e) { Report("BoatLocalItems.SetItemsLoaded", e); return false; }
        }

        // Marks a ship's cached items as loaded again; false when nothing is cached.
        internal static bool KeepPacked(BoatLocalItems items)
        {
            if (!items) return false;
            try
            {
                var cache = items.GetCachedItems();
                if (cache == null || cache.Count == 0) return false;
                items.SetItemsLoaded(true);
                return true;
            }
            catch (Exception e) { Report("BoatLocalItems.SetItemsLoaded", e); return false; }
        }

        // The game's own release routine for a set anchor.
        private static readonly MethodInfo AnchorRelease = AccessTools.Method(typeof(Anchor), "ReleaseAnchor");
        internal static bool ReleaseAnchor(Anchor anchor)
        {
            // Returns false when there is no anchor, when it is not set, or when the release
            // throws.
            if (!anchor || !anchor.IsSet()) return false;
            try { AnchorRelease.Invoke(anchor, null); return true; }
            catch (Exception e) { Report("Anchor.ReleaseAnchor", e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); return false; }
        }

        private static readonly FieldInfo ItemsLoaded = AccessTools.Field(typeof(BoatLocalItems), "itemsLoaded");
        internal static bool AreItemsLoaded(BoatLocalItems items)
        {
            // A missing ship or field reads as not loaded.
            try { return items && (bool)ItemsLoaded.GetValue(items); }
            catch (Exception e) { Report("BoatLocalItems.itemsLoaded", e); return false; }
        }

        // Brings a ship into a shipyard through the game's own private AdmitShip.
        internal static bool AdmitShip(Shipyard yard, GameObject ship)
        {
            // true means only that the call did not throw.
            try { AdmitShipMethod.Invoke(yard, new object[] { ship }); return true; }
            catch (Exception e) { Report("Shipyard.AdmitShip", e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); return false; }
        }

        // Opens a shipyard's documents for a ship: the ship is listed in the yard's boats just
        // for the call. true when the yard is then the current shipyard with this ship as its boat;
        // false on a refusal, a missing member, or a failure.
        internal static bool ActivateDocuments(Shipyard yard, GameObject ship)
        {
            // A ship already in the list stays. One added here is removed in finally, even when
            // the call throws.
            var present = Shipyards.BoatsInArea(yard);
            bool added = !present.Contains(ship);
            if (added) present.Add(ship);
            try { yard.ActivateDocuments(); }
            catch (Exception e) { Report("Shipyard.ActivateDocuments", e); return false; }
            finally { if (added) present.Remove(ship); }
            // Success is judged from the game state after the call.
            return GameState.currentShipyard == yard && yard.GetCurrentBoat() == ship;
        }

        private static readonly MethodInfo AdmitShipMethod = AccessTools.Method(typeof(Shipyard), "AdmitShip");

        internal static void SetBoatRecovered()
        {
            // The field is static, so it is set with a null instance.
            try { BoatRecovered.SetValue(null, true); }
            catch (Exception e) { Report("Recovery.boatRecovered", e); }
        }

        private static readonly FieldInfo BoatRecovered = AccessTools.Field(typeof(Recovery), "boatRecovered");

        // Closes a half-admitted ship's player state, in the game's own order.
        internal static void CloseHalfAdmit(Shipyard yard)
        {
            // All steps share one try, so a failing step skips the ones after it, for example when
            // there is no BoatCamera.
            try
            {
                BoatCamera.instance.SwitchOff();
                YardCurrentShip.SetValue(yard, null);
                var cam = yard.GetComponent<ShipyardCameraRotator>();
                if (cam) cam.enabled = false;
                if (ShipyardUI.instance) ShipyardUI.instance.HideUI();
                MouseLook.ToggleMouseLook(true);
                MouseLook.ToggleMouseLookAndCursor(true);
            }
            catch (Exception e) { Report("Shipyard.DischargeShip's steps", e); }
            finally
            {
                // Cleared whether or not each step above ran.
                GameState.currentShipyard = null;
                GameState.currentBoat = null;
            }
        }

        private static readonly FieldInfo YardCurrentShip = AccessTools.Field(typeof(Shipyard), "currentShip");

        // Starts the shipyard's private MoveShip coroutine towards its release position.
        internal static void ReleaseShip(Shipyard yard, Transform ship)
        {
            // The coroutine runs on the yard, so it stops when the yard's object is disabled or
            // destroyed.
            try { yard.StartCoroutine((System.Collections.IEnumerator)MoveShipMethod.Invoke(yard, new object[] { ship, yard.shipReleasePosition, false, true })); }
            catch (Exception e) { Report("Shipyard.MoveShip", e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
        }

        private static readonly MethodInfo MoveShipMethod = AccessTools.Method(typeof(Shipyard), "MoveShip");

        private static readonly FieldInfo HorizonCooldown = AccessTools.Field(typeof(BoatHorizon), "updateCooldown");
        private static readonly MethodInfo HorizonDistanceCheck = AccessTools.Method(typeof(BoatHorizon), "DistanceCheck");

        // Resets every horizon's cooldown; within a thousand metres of the observer it also runs the
        // horizon's distance check and wakes an inactive boat that is not fully sunk.
        internal static void RefreshHorizon(Component boat)
        {
            if (!boat) return;
            try
            {
                foreach (var horizon in boat.GetComponentsInChildren<BoatHorizon>(true))
                {
                    // The cooldown is reset on every horizon, even far away or with no observer.
                    HorizonCooldown.SetValue(horizon, 0f);
                    if (!Refs.observerMirror ||
                        Vector3.Distance(horizon.transform.position, Refs.observerMirror.transform.position) > 1000f) continue;
                    HorizonDistanceCheck.Invoke(horizon, null);
                    var boatRoot = horizon.transform.parent;
                    // Only an inactive boat nearer than its fully sunk distance is woken.
                    if (boatRoot && !boatRoot.gameObject.activeSelf && horizon.distanceToPlayer < horizon.fullySunkDistance)
                        boatRoot.gameObject.SetActive(true);
                }
            }
            catch (Exception e) { Report("BoatHorizon.DistanceCheck", e is TargetInvocationException && e.InnerException != null ? e.InnerException : e); }
        }

        // Restores a ship's momentum when it is still shifting or its probes hold their velocity,
        // and only while nothing in the world is shifting.
        internal static bool ClearStaleShift(Component boat)
        {
            // Nothing is restored while the world is shifting, and false is returned.
            if (!boat || WorldShifting()) return false;
            try
            {
                var shifter = boat.GetComponent<ShiftingRigidbody>();
                if (!shifter || !shifter.gameObject.activeInHierarchy) return false;
                var probes = boat.GetComponent<Crest.BoatProbes>();
                if (!shifter.IsShifting() && (!probes || !probes.dontUpdateVelocity)) return false;
                shifter.RestoreMomentum();
                return true;
            }
            catch (Exception e) { Report("ShiftingRigidbody.RestoreMomentum", e); return false; }
        }

        internal static bool WorldShifting()
        {
            // Counts as shifting when either the flag for this frame is set or the manager's
            // private shifting field is true. A missing field reads as not shifting.
            try { return FloatingOriginManager.ShiftingThisFrame ||
                         FloatingOriginManager.instance && (bool)ManagerShifting.GetValue(FloatingOriginManager.instance); }
            catch (Exception e) { Report("FloatingOriginManager.shifting", e); return false; }
        }

        private static readonly FieldInfo ManagerShifting = AccessTools.Field(typeof(FloatingOriginManager), "shifting");

        internal static void ForgetMissionUI()
        {
            try { if (Hints.instance) HintsInMissionUI.SetValue(Hints.instance, false); }
            catch (Exception e) { Report("Hints.inMissionUI", e); }
        }
        private static readonly FieldInfo HintsInMissionUI = AccessTools.Field(typeof(Hints), "inMissionUI");

        private static readonly FieldInfo PCParent = AccessTools.Field(typeof(MissionListUI), "PCparent");
        internal static Transform MissionBoardAnchor(MissionListUI list)
        {
            try { return list ? (Transform)PCParent.GetValue(list) : null; }
            catch (Exception e) { Report("MissionListUI.PCparent", e); return null; }
        }
        private static readonly FieldInfo ShipyardUIRoot = AccessTools.Field(typeof(ShipyardUI), "ui");
        internal static GameObject ShipyardMenu(ShipyardUI ui)
        {
            try { return ui ? (GameObject)ShipyardUIRoot.GetValue(ui) : null; }
            catch (Exception e) { Report("ShipyardUI.ui", e); return null; }
        }
        /// <summary>
        /// A null instance, or a value of another type, gives null. A missing field is reported
        /// once per type and field name.
        /// </summary>
        internal static T Get<T>(object instance, string field) where T : class
        {
            try { return instance != null ? AccessTools.Field(instance.GetType(), field).GetValue(instance) as T : null; }
            catch (Exception e) { Report(instance.GetType().Name + "." + field, e); return null; }
        }
    }
}
