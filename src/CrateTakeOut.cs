using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport {
    /// When a ship's packed items are spawned, the ones that stood in a crate come back loose.
    /// For the ships this mod takes out, each such item is put back into its crate, held in
    /// place until its crate is ready, or let go when its crate isn't in the world.
    [HarmonyPatch(typeof(BoatLocalItems), nameof(BoatLocalItems.SpawnCachedItems))]
    internal static class CrateTakeOut {
        /// Marks a ship whose take-out is in progress.
        internal static void TakingOut(int index) {
            // Index 0 is what Prefix reads for a ship with no SaveableObject, so it is never
            // marked.
            if (index > 0) {
                takingOut.Add(index);
            }
        }

        /// Whether this take-out is one of ours to handle.
        internal static bool Applies(int index) {
            return Applies(index, takingOut);
        }

        /// The same, with the set of marked ships passed in.
        internal static bool Applies(int index, ICollection<int> marked) {
            // Copies count as ours whether or not they were marked.
            return index > 0 && (marked.Contains(index) || CopyEngine.IsCopyIndex(index));
        }

        /// What to do with one cached item: put back into its crate, held until its crate is
        /// ready, or let go when its crate isn't in the world.
        internal static CrateStep StepFor(bool crateInWorld, bool crateHasInventory) {
            // Without a crate in the world the item is always released, whatever the inventory
            // says. With a crate in the world, the item goes in when the crate has an inventory
            // and is held when it does not.
            return !crateInWorld ? CrateStep.Release
                : crateHasInventory ? CrateStep.Insert : CrateStep.Hold;
        }

        /// Notes the cached items that stood in a crate before the game spawns them.
        private static void Prefix(BoatLocalItems __instance, out List<int> __state) {
            __state = null;
            try {
                SaveableObject boat = __instance.GetComponent<SaveableObject>();
                int index = boat != null ? boat.sceneIndex : 0;
                if (!Applies(index)) {
                    return; // not this mod's take-out
                }
                // The mark is cleared at this ship's first spawn, so a later spawn of the same
                // ship is left to the game.
                takingOut.Remove(index);
                List<SavePrefabData> items = __instance.GetCachedItems();
                if (items == null) {
                    return;
                }
                foreach (SavePrefabData item in items) {
                    if (item != null && item.crateId != 0) {
                        (__state ?? (__state = new List<int>())).Add(item.instanceId);
                    }
                }
            } catch (Exception e) {
                Log.Warn("Crate contents: reading the cache failed (" + e.Message + "); its cargo comes back as in vanilla.");
            }
        }

        private static void Postfix(List<int> __state) {
            if (__state == null) {
                return;
            }
            try {
                List<SaveablePrefab> loaded = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
                if (loaded == null) {
                    return;
                }
                var byId = new Dictionary<int, SaveablePrefab>();
                foreach (SaveablePrefab p in loaded) {
                    if (p) {
                        byId[p.instanceId] = p; // newest instance wins when a stale copy lingers
                    }
                }
                int fixedUp = 0;
                int held = 0;
                var left = new List<string>();
                string failed = null;
                foreach (int instanceId in __state) {
                    try {
                        SaveablePrefab cargo;
                        // Items come in by instance id, while crate and item are looked up among
                        // the live prefabs.
                        if (!byId.TryGetValue(instanceId, out cargo) || cargo.currentCrateId == 0) {
                            continue; // untouched, or gone from the world (nothing to do)
                        }
                        ShipItem item = cargo.GetComponent<ShipItem>();
                        if (!item) {
                            continue;
                        }
                        SaveablePrefab crate = null;
                        // A crate id equal to the item's own id counts as no crate in the world,
                        // so the item is released rather than put inside itself.
                        bool crateInWorld = cargo.currentCrateId != instanceId && byId.TryGetValue(cargo.currentCrateId, out crate) && crate;
                        CrateInventory inventory = crateInWorld ? crate.GetComponent<CrateInventory>() : null;
                        switch (StepFor(crateInWorld, inventory != null)) {
                        case CrateStep.Insert:
                            inventory.InsertItem(item);
                            fixedUp++;
                            break;
                        case CrateStep.Hold:
                            if (Hold(item)) {
                                held++;
                            }
                            break;
                        default:
                            // Clearing the crate id is what leaves the item lying loose.
                            cargo.currentCrateId = 0;
                            left.Add(item.name);
                            break;
                        }
                    } catch (Exception e) {
                        // Only the first failure's message is kept. The remaining items are still
                        // handled.
                        failed = failed ?? e.Message;
                    }
                }
                Log.Debug("Crate contents: " + fixedUp.ToString() + " put back into their crates at once, " + held.ToString() + " held until their crate is ready, " + left.Count.ToString() + " let go (their crate isn't in the world).");
                if (left.Count > 0) {
                    Log.Info("Crate contents: " + left.Count.ToString() + " item(s) came back without their crate, which isn't in the world, and lie loose: " + string.Join(", ", left.ToArray()) + ".");
                }
                if (failed != null) {
                    Log.Warn("Crate contents: putting one back failed (" + failed + "); the game puts it back two frames later.");
                }
            } catch (Exception e) {
                Log.Warn("Crate contents: putting them back failed (" + e.Message + "); the game puts them back two frames later.");
            }
        }

        /// Pins an item where it lies, attached with its collider off, until its crate is ready.
        private static bool Hold(ShipItem item) {
            ItemRigidbody body = item.GetItemRigidbody();
            if (!body) {
                // An item with no rigidbody is not pinned and is not counted as held.
                return false;
            }
            body.attached = true;
            body.disableCol = true;
            body.inStove = true;
            return true;
        }

        /// <summary>
        /// The marks are static. A ship stays marked until its next spawn passes through Prefix.
        /// </summary>
        private static readonly HashSet<int> takingOut = new HashSet<int>();

        internal enum CrateStep { Insert, Hold, Release }
    }
}
