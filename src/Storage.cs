/*
 * Keeps player ships in a shipyard's storage field and moves them out again: storing, taking out,
 * selling, or handing them to the EconomyOverhaul trade fleet. Each stored ship is a StoredShip
 * entry in State.Save.stored, keyed by its save index. Each action has a Refusal method that
 * returns null or the text to show, and the action checks that refusal again before it changes
 * anything. Cargo checks scan both the spawned items parented to the ship's index and the packed
 * items in its BoatLocalItems cache. The coroutines that store, release or unpack a ship wait for
 * the yard's slide, timed from the stamp that Admitted sets, and stop waiting after a real-time
 * limit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport
{
    internal static class Storage
    {
        /// <summary>
        /// LengthOf returns this value in metres as it stands, with no scaling by the boat's
        /// transform.
        /// </summary>
        internal const float BaghlahLength = 27.8f;

        /// <summary>
        /// RefusalToStore returns CargoLoading while items are still being loaded or are held in
        /// the cache. Store shows StoreCancelled or FieldFull when it gives up partway through.
        /// </summary>
        internal const string CargoLoading = "Cargo is still loading.";
        internal const string StoreCancelled = "Storing was cancelled.";
        internal const string FieldFull = "The storage field is full.";

        // Both refusals say what to do, not what failed.
        internal const string NotSellable = "Only ships the shipyards\nbuilt can be sold.";
        /// <summary>
        /// Both RefusalToSell and RefusalToFleet return this when HoldsFinanced finds a financed
        /// item on the ship, either spawned or packed.
        /// </summary>
        internal const string FinancedAboard = "Sell or open financed\ncargo first.";
        /// <summary>
        /// RefusalToFleet returns this for a ship with no CopyEngine record while EconomyOverhaul's
        /// KeptKnown is false.
        /// </summary>
        internal const string NotFleetable = "Only ships the shipyards\nbuilt can trade.";
        /// <summary>
        /// RefusalToFleet returns this when FleetHull gives -1: there is no copy record and the
        /// save index is not in ShipTypes.VanillaHulls.
        /// </summary>
        internal const string NotGameHull = "Only the game's own\nhulls can trade.";
        /// <summary>
        /// RefusalToTakeOut, RefusalToSell and RefusalToFleet all return this when the record's
        /// fleetTrader is non-zero.
        /// </summary>
        internal const string InFleet = "It trades in the\nfleet.";
        /// <summary>
        /// RefusalToFleet returns this when HoldsItems finds any spawned or packed item on the
        /// ship, whatever it is worth.
        /// </summary>
        internal const string ItemsAboard = "Take every item off\nthe ship first.";
        /// <summary>
        /// AddToFleet shows this before any fee has been charged, so the player loses nothing.
        /// </summary>
        internal const string RigUnread = "The ship's rig\ncan't be read.";
        /// <summary>
        /// AddToFleet shows this after it has refunded the fee, when EconomyOverhaul gives a
        /// negative trader id.
        /// </summary>
        internal const string FleetFailed = "The ship couldn't join\nthe trade fleet.";
        /// <summary>
        /// TakeOut shows this when Admit returns false, and it also starts ReleaseAfterSlide.
        /// </summary>
        internal const string AdmitFailed = "The shipyard couldn't\ntake the ship in. It is\nreleased here.";

        // Vanish this long before the boat actually starts moving, and reappear
        // only once it has come to a stop.
        private const float SlideSeconds = 2.5f;
        // The longest the vanish may go without the shipyard slide finishing.
        private const float SlideRealLimit = 30f;
        /// <summary>
        /// Game time of the last Admitted call. The float.MinValue start means admittedAt +
        /// SlideSeconds stays far below any Time.time, so before the first admission every slide
        /// wait ends at once.
        /// </summary>
        private static float admittedAt = float.MinValue;

        /// <summary>
        /// A linear search over the save's stored list. It returns the first record with this save
        /// index, or null when the ship is not in storage.
        /// </summary>
        internal static StoredShip RecordOf(int index)
        {
            return State.Save.stored.Find(s => s.saveIndex == index);
        }

        /// <summary>
        /// A ship counts as away while it has a storage record, or a transport record whose mode is
        /// 1. A transport record in any other mode leaves it counted as present.
        /// </summary>
        internal static bool IsAway(int index)
        {
            TransportRecord carried = Transport.RecordOf(index);
            return RecordOf(index) != null || (carried != null && carried.mode == 1);
        }

        /// <summary>
        /// Resolves the root to its save index through SaveableObject. A null root, or one without
        /// that component, counts as not away.
        /// </summary>
        internal static bool IsAway(Transform boatRoot)
        {
            SaveableObject saveable = boatRoot ? boatRoot.GetComponent<SaveableObject>() : null;
            return saveable && IsAway(saveable.sceneIndex);
        }

        /// <summary>
        /// Returns zero at a shipyard that Fees.FreeStorage accepts. Otherwise it takes the storage
        /// units from the record's feeUnits, which Store sets from the boat's price, and its
        /// cargoUnits, then converts them to coins at the currency's rate.
        /// </summary>
        internal static int DailyFee(StoredShip record, int currency)
        {
            return Fees.FreeStorage(record.shipyard)
                ? 0
                : Fees.Coins(Fees.StorageUnits(record.feeUnits, record.cargoUnits), Money.Rate(currency));
        }

        // Every item the ship is carrying, crated or loose, in its value.
        internal static int CargoValue(int index)
        {
            // Only spawned prefabs are counted here, so items still packed in the boat's cache add
            // nothing; CachedCargoValue prices those instead.
            List<SaveablePrefab> spawned = SaveLoadManager.instance
                ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            // A save index of zero or below, or a missing SaveLoadManager, gives 0 without
            // scanning anything.
            if (index <= 0 || spawned == null)
            {
                return 0;
            }

            // The sum is kept in a long so that many valuable items cannot overflow before the
            // clamp. For example, three items worth 1,000,000,000 each sum to 3,000,000,000, and
            // the method returns int.MaxValue.
            long total = 0L;
            foreach (SaveablePrefab s in spawned)
            {
                // An item belongs to this ship when its parent object equals the ship's save
                // index.
                if (s && s.GetParentObject() == index)
                {
                    ShipItem item = s.GetComponent<ShipItem>();
                    // Items with a zero or negative value are skipped, never subtracted.
                    if (item && item.value > 0)
                    {
                        total += item.value;
                    }
                }
            }

            return (int)System.Math.Min(int.MaxValue, total);
        }

        /// <summary>
        /// AddToFleet resets dayStored for a game ship kept in storage, so its day count starts
        /// again from the day it joined the fleet.
        /// </summary>
        internal static int Days(StoredShip record)
        {
            return Fees.StorageDays(GameClock.Day, record.dayStored);
        }

        /// <summary>
        /// TakeOut charges this amount in the yard's region, and SaleOf subtracts it from the sale.
        /// </summary>
        internal static int FeeDue(StoredShip record, int currency)
        {
            return Fees.StorageDue(Days(record), DailyFee(record, currency));
        }

        // The boat's longest length in metres: 27.8 for the Baghlah, hull 30.
        internal static float LengthOf(PurchasableBoat boat, int hull)
        {
            if (hull == 30)
            {
                return BaghlahLength;
            }

            // Any hull other than the Baghlah is measured from its CapsuleCollider: the capsule's
            // height times the transform's scale on the capsule's axis.
            CapsuleCollider capsule = boat ? boat.GetComponent<CapsuleCollider>() : null;
            if (!capsule)
            {
                // A boat without a capsule is given a length of 10 metres.
                return 10f;
            }

            // direction: 0 X, 1 Y, 2 Z.
            Vector3 scale = boat.transform.localScale;
            float along = capsule.direction == 0 ? scale.x
                : capsule.direction == 1 ? scale.y
                    : scale.z;
            // For example, a height of 8 along Z with localScale.z of 1.5 gives 12 metres. Abs
            // keeps a mirrored, negative scale from giving a negative length.
            return capsule.height * Mathf.Abs(along);
        }

        // Null when the boat can go to storage; otherwise the reason to show.
        internal static string RefusalToStore(PurchasableBoat boat)
        {
            return RefusalToStore(boat, false);
        }

        /// <summary>
        /// The checks run in a fixed order and the first that applies wins, so a ship that is
        /// booked for transport and also has filled crates reports the booking. When tow is true, a
        /// transport booking does not refuse the ship, and the packed cache is searched crate by
        /// crate.
        /// </summary>
        internal static string RefusalToStore(PurchasableBoat boat, bool tow)
        {
            int index = Ships.IndexOf(boat);

            // The vessel truck owns a ship until it gets home.
            if (!tow && Transport.RecordOf(index) != null)
            {
                return "It is booked for a tow.";
            }

            BoatLocalItems cache = boat.GetComponent<BoatLocalItems>();
            // The packed cache is searched only for a tow. Otherwise any packed items at all give
            // CargoLoading below.
            int left = FilledCrates(index, tow ? cache : null).Count;
            if (left > 0)
            {
                return FilledCratesText(left);
            }

            // GameState.loadingBoatLocalItems refuses in both modes, while a cache that holds
            // items refuses only when the ship is not being towed.
            if (GameState.loadingBoatLocalItems || (!tow && GameAccess.CacheHoldsItems(cache)))
            {
                return CargoLoading;
            }

            // One fixed save index is always refused, with its own text.
            if (index == 212)
            {
                return "This boat stays with\nthe Leopard.";
            }

            // A ship pledged against an EconomyOverhaul loan cannot be stored.
            if (Compat.EconomyOverhaul.IsPledged(index))
            {
                return "Repay the loan first.";
            }

            // What is still connected comes with it and would have to be
            // released first.
            string attached = AttachedBoat(boat);
            if (attached != null)
            {
                return attached;
            }

            // A negative slot means the field has no room. Store asks again after its wait,
            // because the field can fill in the meantime.
            if (Parking.FreeSlot(State.Save.stored) < 0)
            {
                return FieldFull;
            }

            return null;
        }

        internal static string FilledCratesText(int count)
        {
            // For example, a count of 1 gives the single-crate text, and 3 gives "Take the items
            // out of the 3 crates first."
            return count == 1 ? "Take the items out of\nthe crate first." : "Take the items out of\nthe " + count + " crates first.";
        }

        // The crates of a ship still holding items, spawned or packed.
        internal static HashSet<int> FilledCrates(int index, BoatLocalItems cache)
        {
            // Returns the set that CrateRule.FilledCrates builds from the instance ids of this
            // ship's items and the full item list. A save index of zero or below gives an empty
            // set.
            HashSet<int> shipItems = new HashSet<int>();
            if (index <= 0)
            {
                return shipItems;
            }
            // all collects every spawned item in the scene, whatever ship it is on, with its
            // parent and current crate id; shipItems keeps only the items parented to this ship.
            List<CrateRule.Item> all = new List<CrateRule.Item>();

            List<SaveablePrefab> spawned = SaveLoadManager.instance
                ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (spawned != null)
            {
                foreach (SaveablePrefab s in spawned)
                {
                    if (s)
                    {
                        all.Add(new CrateRule.Item(s.instanceId, s.GetParentObject(), s.currentCrateId));
                        if (s.GetParentObject() == index)
                        {
                            shipItems.Add(s.instanceId);
                        }
                    }
                }
            }

            // Packed items are entered as parented to this ship and are always counted among its
            // items. Callers pass a null cache when they don't want the cache searched.
            List<SavePrefabData> packed = cache ? cache.GetCachedItems() : null;
            if (packed != null)
            {
                foreach (SavePrefabData item in packed)
                {
                    if (item != null)
                    {
                        all.Add(new CrateRule.Item(item.instanceId, index, item.crateId));
                        shipItems.Add(item.instanceId);
                    }
                }
            }

            return CrateRule.FilledCrates(shipItems, all);
        }

        // Spawning runs asynchronously after a load, so the crates are
        // counted a few seconds later.
        internal static IEnumerator LogCratesAfterLoad()
        {
            // The wait is in real time, so a paused or slowed game clock does not hold up the
            // check.
            yield return new WaitForSecondsRealtime(3f);
            // Goes through every owned ship, skipping any whose Boat is not loaded.
            foreach (OwnedShip ship in Ships.Owned(null))
            {
                if (ship.Boat)
                {
                    LogCrates("after load", ship.Index, ship.Boat.GetComponent<BoatLocalItems>());
                }
            }
        }

        internal static void LogCrates(string when, int index, BoatLocalItems cache)
        {
            // Does nothing unless verbose logging is on, and returns before it builds any item
            // lists.
            if (!Log.Verbose || index <= 0)
            {
                return;
            }

            HashSet<int> filled = FilledCrates(index, cache);
            List<string> found = new List<string>();
            List<SaveablePrefab> spawned = SaveLoadManager.instance
                ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (spawned != null)
            {
                foreach (SaveablePrefab s in spawned)
                {
                    // Each spawned item is tested against the filled set with parent 0 and its
                    // current crate id, and named in the log when it matches.
                    if (s && CrateRule.InCrate(new CrateRule.Item(s.instanceId, 0, s.currentCrateId), filled))
                    {
                        found.Add(s.name + " in " + s.currentCrateId);
                    }
                }
            }

            List<SavePrefabData> packed = cache ? cache.GetCachedItems() : null;
            if (packed != null)
            {
                foreach (SavePrefabData item in packed)
                {
                    if (item != null && CrateRule.InCrate(new CrateRule.Item(item.instanceId, 0, item.crateId), filled))
                    {
                        found.Add("packed " + item.instanceId + " in " + item.crateId);
                    }
                }
            }

            // For example: "Crate check (store, Name): 2 item(s) in 1 crate(s): Fish in 5, packed
            // 9 in 5."
            Log.Debug("Crate check (" + when + ", " + Ships.NameOf(index) + "): " +
                      found.Count + " item(s) in " + filled.Count + " crate(s)" +
                      (found.Count > 0 ? ": " + string.Join(", ", found.ToArray()) : "") + ".");
        }

        // What the ship's packed items were worth, crate contents at their
        // marked-up price.
        internal static int CachedCargoValue(BoatLocalItems items)
        {
            // Unlike CargoValue, this reads the cache's saved data and looks each item up by
            // prefab index, so it can price items that are not spawned.
            List<SavePrefabData> cached = items ? items.GetCachedItems() : null;
            if (cached == null)
            {
                return 0;
            }

            long total = 0L;
            foreach (SavePrefabData data in cached)
            {
                // A null entry, or a prefab index outside the directory, gives no prefab, and the
                // entry is skipped.
                GameObject prefab = data == null ? null : PrefabOf(data.prefabIndex);
                ShipItem item = prefab ? prefab.GetComponent<ShipItem>() : null;
                if (!item)
                {
                    continue;
                }

                int value = item.value;
                // For a crate with a contained prefab, the crate's own value is replaced by its
                // contents: the inner item's value, times 1.2 when the food is smoked, times the
                // amount, rounded, plus 20.
                ShipItemCrate crate = item as ShipItemCrate;
                GameObject contained = crate
                    ? GameAccess.Get<GameObject>(crate, "containedPrefab") : null;
                ShipItem inner = contained ? contained.GetComponent<ShipItem>() : null;
                if (inner)
                {
                    // For example, an inner value of 10, smoked, with an amount of 5 gives
                    // Round(60) + 20 = 80; unsmoked, it gives 50 + 20 = 70.
                    value = Fees.Round(inner.value * (crate.smokedFood ? 1.2f : 1f) * crate.amount) + 20;
                }

                if (value > 0)
                {
                    total += value;
                }
            }

            // Clamped as in CargoValue.
            return (int)System.Math.Min(int.MaxValue, total);
        }

        internal static GameObject PrefabOf(int prefabIndex)
        {
            // Returns null when the directory is missing or the index falls outside it, for
            // example -1 or prefabs.Length.
            GameObject[] prefabs = PrefabsDirectory.instance
                ? PrefabsDirectory.instance.directory : null;
            return (prefabs != null && prefabIndex >= 0 && prefabIndex < prefabs.Length)
                ? prefabs[prefabIndex] : null;
        }

        // The name of another boat fastened to this one; null when it is free.
        // A Dinghies cutter is caught through Dinghies' own Stowed check.
        internal static string AttachedBoat(PurchasableBoat boat)
        {
            // The first pass looks at the joints inside this boat, including inactive children,
            // and checks whether any is connected to a body that belongs to another
            // PurchasableBoat.
            Transform root = boat.transform;
            foreach (Joint joint in boat.GetComponentsInChildren<Joint>(true))
            {
                PurchasableBoat other = joint && joint.connectedBody
                    ? joint.connectedBody.GetComponentInParent<PurchasableBoat>() : null;
                if (other && other != boat)
                {
                    return Hooked(other);
                }
            }

            // The second pass looks the other way: it checks joints on every other saved boat,
            // skipping houses, for a connected body inside this boat's hierarchy.
            SaveableObject[] ships = SaveLoadManager.instance
                ? SaveLoadManager.instance.GetCurrentObjects() : null;
            if (ships != null)
            {
                foreach (SaveableObject saveable in ships)
                {
                    PurchasableBoat other = saveable ? saveable.GetComponent<PurchasableBoat>() : null;
                    if (!other || other == boat || other.isHouse)
                    {
                        continue;
                    }

                    foreach (Joint joint in other.GetComponentsInChildren<Joint>(true))
                    {
                        if (joint && joint.connectedBody && joint.connectedBody.transform.IsChildOf(root))
                        {
                            return Hooked(other);
                        }
                    }
                }
            }

            // The Dinghies check runs only when neither joint pass has found a boat.
            return Compat.Dinghies.Stowed(boat) ? "Unhook the cutter first." : null;
        }

        private static string Hooked(PurchasableBoat other)
        {
            // Only the wording depends on the other boat's cleaned name; any name other than the
            // cutter gives the untie text.
            return ShipTypes.Clean(other.name) == "DNG Cutter"
                ? "Unhook the cutter first." : "Untie the other boat first.";
        }

        /// <summary>
        /// Waits until SlideSeconds of game time have passed since the last Admitted call, or until
        /// SlideRealLimit real seconds have passed, whichever comes first. The yard must still hold
        /// this very boat, and the field must still have a slot. Then it discharges the ship, packs
        /// its cargo, records the ship and teleports it to its parking slot.
        /// </summary>
        internal static IEnumerator Store(Shipyard yard, ShipyardInfo info, PurchasableBoat boat)
        {
            // Let the game finish admitting the ship first.
            float end = Time.realtimeSinceStartup + SlideRealLimit;
            while (Time.realtimeSinceStartup < end && Time.time < admittedAt + SlideSeconds)
            {
                yield return null;
            }

            // The index stays -1 for a destroyed boat, so the log falls back to "a ship".
            int index = boat ? Ships.IndexOf(boat) : -1;
            if (!boat || GameState.currentShipyard != yard
                || yard.GetCurrentBoat() != boat.gameObject || index <= 0)
            {
                Notify.Show(StoreCancelled);
                Log.Info("Storing " + (index > 0 ? Ships.NameOf(index) : "a ship")
                    + " was cancelled: the shipyard no longer held it when its slide ended.");
                yield break;
            }

            // The field is checked again because it can fill while this coroutine waits.
            int slot = Parking.FreeSlot(State.Save.stored);
            if (slot < 0)
            {
                Notify.Show(FieldFull);
                yield break;
            }

            string name = Ships.NameOf(index);
            // The record is built here but added to the save only after the cargo is packed, so a
            // store cancelled after this point leaves no entry behind.
            StoredShip record = new StoredShip
            {
                saveIndex = index,
                shipyard = info.Name,
                slot = slot,
                dayStored = GameClock.Day,
                lengthM = LengthOf(boat, Ships.Describe(index, boat).Hull),
                feeUnits = Fees.DailyUnits(boat.price),
            };

            // DischargeShip makes the yard let go of the boat; the check that follows reads
            // GameState.currentShipyard to see whether it did.
            yard.DischargeShip();

            // Never show the ship on the dock and then have it taken back.
            if (GameState.currentShipyard == yard)
            {
                Notify.Show(StoreCancelled);
                Log.Info("Storing " + name + " was cancelled: the shipyard didn't let it go (its slide still ran).");
                yield break;
            }

            // The cargo is packed one frame after the discharge. PackCargo returns the cargo units
            // and fills cargoLb through its out parameter.
            yield return null;

            BoatLocalItems items = boat.GetComponent<BoatLocalItems>();
            record.massLb = Weights.ShipMass(boat);
            record.cargoUnits = GameAccess.PackCargo(items, out record.cargoLb);
            LogCrates("store", index, items);

            // Anything caching the boat root must let it go first.
            ForgetBoat(boat.transform);
            State.Save.stored.Add(record);

            Log.Info("Stored " + name + " (save index " + index + ") at " + info.Name +
                     ", slot " + slot + ", cargo worth " + record.cargoUnits + " units, " +
                     Weights.Text(record.massLb, record.cargoLb) + ".");

            // Moves the boat to the slot's world position on the save's parking field, facing the
            // common heading. The coroutine ends when Teleporter.Move does.
            yield return Teleporter.Move(boat,
                Parking.World(State.Save.parkingField, slot), Parking.Heading);
        }

        // The game's admitted-ship slide into the dock takes its time; the
        // releases hold until the slide is over.
        internal static void Admitted()
        {
            // The stamp is in game time, and Store, SlideOver and the slide waits compare against
            // it. Admit also calls this when an admission fails.
            admittedAt = Time.time;
        }

        /// <summary>
        /// True once SlideSeconds of game time have passed since Admitted, or SlideRealLimit real
        /// seconds since startedReal. For example, admitted at game time 50 and started at real
        /// time 100, it turns true at game time 52.5 or real time 130.
        /// </summary>
        internal static bool SlideOver(float startedReal)
        {
            return Time.time >= admittedAt + SlideSeconds
                || Time.realtimeSinceStartup >= startedReal + SlideRealLimit;
        }

        /// <summary>
        /// Clears each of the game's last-boat references only when it points at this exact root;
        /// references to other boats are left as they are.
        /// </summary>
        internal static void ForgetBoat(Transform root)
        {
            if (GameState.lastBoat == root)
            {
                GameState.lastBoat = null;
            }

            if (GameState.lastOwnedBoat == root)
            {
                GameState.lastOwnedBoat = null;
            }
        }

        internal static readonly string[] RegionNames = { "Al'Ankh", "Emerald", "Aestrin" };

        // Null when the ship can come out of storage at the shipyard it stands at.
        internal static string RefusalToTakeOut(Shipyard yard, ShipyardInfo info, StoredShip record)
        {
            // Only the shipyard that stored the ship can release it, and the text names that yard.
            if (record.shipyard != info.Name)
            {
                return "Take it out at\n" + record.shipyard + ".";
            }

            if (Trading(record))
            {
                return InFleet;
            }

            // The vessel truck owns a ship until it gets home.
            TransportRecord carried = Transport.RecordOf(record.saveIndex);
            if (carried != null)
            {
                return carried.tow ? "It is under tow." : "It is booked for transport.";
            }

            // A ship admitted at any shipyard blocks take-out, not just one at this yard.
            if (GameState.currentShipyard)
            {
                return "The shipyard is busy.";
            }

            // Any boat already in this yard's area also blocks it, since TakeOut places the ship
            // at the yard's cut.
            if (Shipyards.BoatsInArea(yard).Count > 0)
            {
                return "The shipyard must be empty.";
            }

            string refusal = Sailing.Voyages.ReleaseRefusal(info);
            if (refusal != null)
            {
                return refusal;
            }

            // A shipyard-built ship that has not been spawned has no boat yet, so it passes when
            // CopyEngine can spawn it. Every other ship needs its boat to be found.
            CopyRecord copied = CopyEngine.RecordOfIndex(record.saveIndex);
            if (copied != null && !copied.spawned)
            {
                return CopyEngine.CanSpawn(copied) ? null : "This ship can't be\nbuilt right now.";
            }

            return Ships.BoatOf(record.saveIndex)
                ? null : "This ship can't be found.";
        }

        // What selling it pays out: ship and cargo at the currency's rate,
        // less the storage fee due.
        internal sealed class Sale
        {
            /// <summary>
            /// SaleOf fills Net last, through Fees.SaleNet, from Ship, Cargo and Due. Sell pays a
            /// negative Net before it releases anything.
            /// </summary>
            internal int Currency, Ship, Cargo, Due, Net;
        }

        internal static Sale SaleOf(StoredShip record, int currency)
        {
            // A ship with no CopyEngine record prices its hull at 0; RefusalToSell refuses such
            // ships.
            CopyRecord copied = CopyEngine.RecordOfIndex(record.saveIndex);
            float rate = Money.Rate(currency);
            Sale result = new Sale
            {
                Currency = currency,
                Ship = Fees.SaleShip(copied != null ? Orders.Price(copied.hull) : 0, rate),
                Cargo = Fees.SaleCargo(record.cargoUnits, rate),
                Due = FeeDue(record, currency),
            };
            result.Net = Fees.SaleNet(result.Ship, result.Cargo, result.Due);
            return result;
        }

        // Null when the ship can be sold at the shipyard it stands at.
        internal static string RefusalToSell(ShipyardInfo info, StoredShip record)
        {
            if (record.shipyard != info.Name)
            {
                return "Sell it at\n" + record.shipyard + ".";
            }

            if (Trading(record))
            {
                return InFleet;
            }

            if (Transport.RecordOf(record.saveIndex) != null)
            {
                return "It is booked for transport.";
            }

            // Only shipyard-built ships can be sold.
            if (CopyEngine.RecordOfIndex(record.saveIndex) == null)
            {
                return NotSellable;
            }

            return HoldsFinanced(record.saveIndex) ? FinancedAboard : null;
        }

        // Whether anything aboard the ship still owes a loan installment.
        internal static bool HoldsFinanced(int index)
        {
            // Checks the spawned items parented to the ship first, then its boat's packed cache,
            // and returns true at the first financed instance id.
            if (index <= 0)
            {
                return false;
            }

            List<SaveablePrefab> spawned = SaveLoadManager.instance
                ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (spawned != null)
            {
                foreach (SaveablePrefab saveable in spawned)
                {
                    if (saveable && saveable.GetParentObject() == index
                        && Compat.EconomyOverhaul.IsFinanced(saveable.instanceId))
                    {
                        return true;
                    }
                }
            }

            // The packed cache is read only when the boat exists.
            PurchasableBoat boat = Ships.BoatOf(index);
            BoatLocalItems items = boat ? boat.GetComponent<BoatLocalItems>() : null;
            List<SavePrefabData> cached = items ? items.GetCachedItems() : null;
            if (cached != null)
            {
                foreach (SavePrefabData data in cached)
                {
                    if (data != null && Compat.EconomyOverhaul.IsFinanced(data.instanceId))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // A net loss is paid first; the record is released only once it is.
        internal static bool Sell(ShipyardInfo info, StoredShip record, Sale sale)
        {
            // The refusal is checked again here because SaleOf may have priced the sale earlier.
            string refusal = RefusalToSell(info, record);
            if (refusal != null)
            {
                Notify.Show(refusal);
                return false;
            }

            // A negative Net has to be paid first; if the payment fails, nothing changes and the
            // method returns false. For example, if SaleNet gives -30, then 30 must be paid.
            if (sale.Net < 0 && !Money.Pay(sale.Currency, -sale.Net))
            {
                return false;
            }

            int index = record.saveIndex;
            string name = Ships.NameOf(index);
            CopyRecord copied = CopyEngine.RecordOfIndex(index);
            // The stored entry, the CopyEngine record and any saved names for the index are
            // removed before Net is received.
            State.Save.stored.Remove(record);
            CopyEngine.Retire(copied, "sold");
            State.Save.names.RemoveAll(n => n.saveIndex == index);
            Money.Receive(sale.Currency, sale.Net);

            Notify.Show("Sold " + name + ".");
            Log.Info(name + " sold at " + info.Name + ": ship " + sale.Ship + ", cargo " +
                     sale.Cargo + ", fee due " + sale.Due + ", net " + sale.Net + " " +
                     Money.Short[sale.Currency] + ".");
            return true;
        }

        internal static int FleetRegion(ShipyardInfo info)
        {
            // Returns -1 for a missing info or an OldChronian yard; otherwise the yard's currency
            // serves as the region number.
            return info != null && !info.OldChronian ? info.Currency : -1;
        }

        // Whether EconomyOverhaul will take this ship into its trade fleet now:
        // stored here, not already trading, on a hull the fleet accepts in
        // this shipyard's region.
        internal static bool FleetOffered(ShipyardInfo info, StoredShip record)
        {
            if (record == null || Trading(record) || record.shipyard != info.Name
                || !Compat.EconomyOverhaul.FleetKnown)
            {
                return false;
            }

            CopyRecord copied = CopyEngine.RecordOfIndex(record.saveIndex);
            int hull = FleetHull(record.saveIndex, copied);
            // A game ship with no copy record also needs EconomyOverhaul's KeptKnown support.
            if (hull < 0 || (copied == null && !Compat.EconomyOverhaul.KeptKnown))
            {
                return false;
            }

            int region = FleetRegion(info);
            return region >= 0 && Compat.EconomyOverhaul.FleetRefusal(region, hull) == null;
        }

        // The game hull a stored ship sails on: a shipyard-built design's own
        // hull, or, for a game ship stored whole, its own index.
        internal static int FleetHull(int saveIndex, CopyRecord copy)
        {
            if (copy != null)
            {
                return copy.hull;
            }

            // A save index that appears in VanillaHulls is returned as its own hull; any other
            // index gives -1.
            return System.Array.IndexOf(ShipTypes.VanillaHulls, saveIndex) >= 0 ? saveIndex : -1;
        }

        internal static bool Trading(StoredShip record)
        {
            // Any non-zero fleetTrader counts as trading; AddToFleet sets it from
            // EconomyOverhaul's trader id.
            return record != null && record.fleetTrader != 0;
        }

        internal static string RefusalToFleet(ShipyardInfo info, StoredShip record)
        {
            if (record.shipyard != info.Name)
            {
                return "Add it at\n" + record.shipyard + ".";
            }

            // Already under a trader's name.
            if (Trading(record))
            {
                return InFleet;
            }

            if (Transport.RecordOf(record.saveIndex) != null)
            {
                return "It is booked for transport.";
            }

            // The checks run in order, and the first that applies wins: the hull, kept-ship
            // support, the loan, financed items, any items, the sailing check, then the region.
            CopyRecord copied = CopyEngine.RecordOfIndex(record.saveIndex);
            int hull = FleetHull(record.saveIndex, copied);
            if (hull < 0)
            {
                return NotGameHull;
            }

            if (copied == null && !Compat.EconomyOverhaul.KeptKnown)
            {
                return NotFleetable;
            }

            if (Compat.EconomyOverhaul.IsPledged(record.saveIndex))
            {
                return "Repay the loan first.";
            }

            if (HoldsFinanced(record.saveIndex))
            {
                return FinancedAboard;
            }

            if (HoldsItems(record.saveIndex))
            {
                return ItemsAboard;
            }

            // Empty holds alone do not make a ship fit to sail; EconomyOverhaul's
            // own check covers what they do not.
            PurchasableBoat boat = Ships.BoatOf(record.saveIndex);
            string sailRefusal = boat
                ? Compat.EconomyOverhaul.FleetSailRefusal(boat.gameObject) : null;
            if (sailRefusal != null)
            {
                return Notify.Wrap(sailRefusal);
            }

            int region = FleetRegion(info);
            // Returns "Not available" when the yard has no fleet region or EconomyOverhaul's fleet
            // is unknown. Otherwise it returns what EconomyOverhaul's FleetRefusal gives for the
            // region and hull, passed through Notify.Wrap.
            return region < 0 || !Compat.EconomyOverhaul.FleetKnown
                ? "Not available"
                : Notify.Wrap(Compat.EconomyOverhaul.FleetRefusal(region, hull));
        }

        // Whether the ship still holds anything: packed items, or spawned ones.
        internal static bool HoldsItems(int index)
        {
            // Same as in HoldsFinanced.
            if (index <= 0)
            {
                return false;
            }

            List<SaveablePrefab> spawned = SaveLoadManager.instance
                ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (spawned != null)
            {
                foreach (SaveablePrefab saveable in spawned)
                {
                    // Any spawned item parented to the ship counts, whatever its value.
                    if (saveable && saveable.GetParentObject() == index)
                    {
                        return true;
                    }
                }
            }

            PurchasableBoat boat = Ships.BoatOf(index);
            BoatLocalItems items = boat ? boat.GetComponent<BoatLocalItems>() : null;
            List<SavePrefabData> cached = items ? items.GetCachedItems() : null;
            if (cached != null)
            {
                foreach (SavePrefabData data in cached)
                {
                    // A single non-null packed entry is enough to return true.
                    if (data != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        internal static bool AddToFleet(ShipyardInfo info, StoredShip record, int currency, int due)
        {
            // The caller works out the fee in due; this method only charges it, and refunds it on
            // failure.
            string refusal = RefusalToFleet(info, record);
            if (refusal != null)
            {
                Notify.Show(refusal);
                return false;
            }

            int index = record.saveIndex;
            CopyRecord copied = CopyEngine.RecordOfIndex(index);
            int hull = FleetHull(index, copied);
            string name = Ships.NameOf(index);

            // A game ship stored whole must have a readable rig.
            PurchasableBoat boat = Ships.BoatOf(index);
            string rig = null;
            // The rig is read whenever the boat exists. A game ship must have a rig even when it
            // has no boat, so that case always ends in RigUnread. A shipyard-built ship with no
            // boat keeps rig null.
            if (boat || copied == null)
            {
                rig = boat ? Compat.EconomyOverhaul.FleetRig(boat.gameObject) : null;
                if (string.IsNullOrEmpty(rig))
                {
                    Notify.Show(RigUnread);
                    Log.Warn(name + "'s rig couldn't be read for the trade fleet; it stays stored.");
                    return false;
                }
            }

            // The fee is charged only after the rig is read, so a bad rig costs nothing. It is
            // refunded below if the fleet refuses the ship.
            if (due > 0 && !Money.Pay(currency, due))
            {
                return false;
            }

            // Shipyard-built designs go through FleetAdd, and game ships go through FleetAddKept
            // with their save index. A negative trader id means failure.
            int trader = copied != null
                ? Compat.EconomyOverhaul.FleetAdd(FleetRegion(info), hull, name, rig)
                : Compat.EconomyOverhaul.FleetAddKept(FleetRegion(info), hull, name, rig, index);
            if (trader < 0)
            {
                Money.Refund(currency, due);
                Notify.Show(FleetFailed);
                Log.Warn(name + " was not added to the trade fleet (EconomyOverhaul's "
                         + (copied != null ? "Add" : "AddKept") + " gave -1); it stays stored, the fee given back.");
                return false;
            }

            int day = GameClock.Day;
            // A game ship stays in storage: the record keeps its slot, takes the trader id, and
            // restarts dayStored at today.
            if (copied == null)
            {
                record.fleetTrader = trader;
                record.dayStored = day;
                Log.Info(name + " joined the trade fleet from " + info.Name + " as EconomyOverhaul's trader "
                         + trader + ", kept in storage (slot " + record.slot + ") off the ship list until it leaves the fleet: hull "
                         + hull + ", fee due " + due + " " + Money.Short[currency] + ", rig \""
                         + rig.TrimEnd('\n').Replace("\n", " | ") + "\".");
                return true;
            }

            // The stored entry goes the moment the boat does.
            State.Save.stored.Remove(record);
            CopyEngine.Retire(copied, "joined the trade fleet");
            State.Save.names.RemoveAll(n => n.saveIndex == index);

            Log.Info(name + " joined the trade fleet from " + info.Name + " as EconomyOverhaul's trader "
                     + trader + ": hull " + hull + ", fee due " + due + " " + Money.Short[currency]
                     + ", rig " + (rig == null
                         ? "none (never built: its hull's stock rig)"
                         : "\"" + rig.TrimEnd('\n').Replace("\n", " | ") + "\"") + ".");
            return true;
        }

        // Pays the fee, then brings the ship to the cut like any new purchase.
        internal static IEnumerator TakeOut(Shipyard yard, ShipyardInfo info, StoredShip record)
        {
            // The fee is charged in the yard's region currency. If the payment fails, the
            // coroutine ends and nothing else happens.
            int fee = FeeDue(record, yard.region);
            if (!Money.Pay(yard.region, fee))
            {
                yield break;
            }

            Transform cut = yard.editedShipPosition;
            CopyRecord copied = CopyEngine.RecordOfIndex(record.saveIndex);
            PurchasableBoat boat;

            // An unspawned shipyard-built ship is built fresh at the cut; any other ship is
            // reactivated and teleported there. In both branches the fee is refunded if no boat
            // results, and the stored record is removed only once a boat exists.
            if (copied != null && !copied.spawned)
            {
                boat = CopyEngine.Spawn(copied, cut.position, cut.rotation, true);
                if (!boat)
                {
                    Money.Refund(yard.region, fee);
                    yield break;
                }

                State.Save.stored.Remove(record);
            }
            else
            {
                boat = Ships.BoatOf(record.saveIndex);
                if (!boat)
                {
                    Money.Refund(yard.region, fee);
                    yield break;
                }

                State.Save.stored.Remove(record);

                // The boat is activated only when it is inactive.
                if (!boat.gameObject.activeSelf)
                {
                    boat.gameObject.SetActive(true);
                }

                // The ship moved while stored; whatever its cache holds belongs
                // to it.
                GameAccess.KeepPacked(boat.GetComponent<BoatLocalItems>());

                yield return Teleporter.Move(boat, cut.position, cut.rotation, true);
            }

            GameAccess.RefreshHorizon(boat);
            Rerig(boat);

            Log.Info("Took out " + Ships.NameOf(record.saveIndex) + " at " + info.Name + ".");

            // One physics step with the boat on the cut, then ask the yard for
            // its own admission.
            yield return new WaitForFixedUpdate();
            if (!Admit(yard, boat, Ships.NameOf(record.saveIndex)))
            {
                Notify.Show(AdmitFailed);
                // ReleaseAfterSlide runs on the plugin's instance, so it keeps running after this
                // coroutine ends.
                Plugin.Instance.StartCoroutine(ReleaseAfterSlide(yard, boat));
            }

            // Let its inventory start unpacking and refresh the horizon once
            // the slide is over; its crated items go back into their crates.
            CrateTakeOut.TakingOut(record.saveIndex);
            Plugin.Instance.StartCoroutine(UnpackAfterSlide(boat));
        }

        // The game's own admission first: the documents click. Direct
        // admission is the fallback. False means the game has to be told to
        // let go again.
        internal static bool Admit(Shipyard yard, PurchasableBoat boat, string name)
        {
            // If any shipyard already holds a ship, ok is true and no admission is attempted at
            // all.
            bool ok = GameState.currentShipyard != null
                || GameAccess.ActivateDocuments(yard, boat.gameObject);
            // The direct admission is tried only when the documents click failed and no shipyard
            // holds a ship.
            if (!ok && GameState.currentShipyard == null)
            {
                Log.Warn("The documents click didn't admit " + name + "; admitting it directly.");
                ok = GameAccess.AdmitShip(yard, boat.gameObject);
            }

            if (ok)
            {
                return true;
            }

            // On failure, the slide clock is stamped now, so ReleaseAfterSlide waits a full
            // SlideSeconds before it releases the ship; CloseHalfAdmit runs at once.
            Admitted();
            GameAccess.CloseHalfAdmit(yard);
            return false;
        }

        // Waits out the slide, then releases the ship unless the yard still
        // holds it.
        private static IEnumerator ReleaseAfterSlide(Shipyard yard, PurchasableBoat boat)
        {
            float end = Time.realtimeSinceStartup + SlideRealLimit;
            while (Time.realtimeSinceStartup < end && Time.time < admittedAt + SlideSeconds)
            {
                yield return null;
            }

            // The ship is released only when the yard and the boat still exist and no shipyard
            // holds this boat as its current one.
            if (boat && yard && (!GameState.currentShipyard
                || GameState.currentShipyard.GetCurrentBoat() != boat.gameObject))
            {
                GameAccess.ReleaseShip(yard, boat.transform);
            }
        }

        private static IEnumerator UnpackAfterSlide(PurchasableBoat boat)
        {
            float end = Time.realtimeSinceStartup + SlideRealLimit;
            while (Time.realtimeSinceStartup < end && Time.time < admittedAt + SlideSeconds)
            {
                yield return null;
            }

            if (!boat)
            {
                yield break;
            }

            // Unpacking is requested, then the horizon is refreshed a second time, after the
            // refresh TakeOut did when it placed the boat.
            GameAccess.UnpackWhenNear(boat.GetComponent<BoatLocalItems>());

            GameAccess.RefreshHorizon(boat);

            if (!Log.Verbose)
            {
                yield break;
            }

            // With verbose logging on, the crate check runs three real seconds later, after
            // spawning has had time to run.
            yield return new WaitForSecondsRealtime(3f);
            if (boat)
            {
                LogCrates("take-out", Ships.IndexOf(boat), boat.GetComponent<BoatLocalItems>());
            }
        }

        // Rebuild the ship's looks from its customization data when it is
        // taken out of storage.
        internal static void Rerig(PurchasableBoat boat)
        {
            try
            {
                // Feeds the customization its own current data back through LoadData. Any
                // exception is logged, and the jibs are reset either way.
                SaveableBoatCustomization customization = boat.GetComponent<SaveableBoatCustomization>();
                if (customization)
                {
                    customization.LoadData(customization.GetData());
                }
            }
            catch (System.Exception e)
            {
                Log.Warn("Rebuilding the rig failed: " + e.Message);
            }

            // Reset the jibs' resting rotation to the current pose once the rig
            // is rebuilt.
            ResetJibs(boat);
        }

        internal static void ResetJibs(PurchasableBoat boat)
        {
            // Goes through every mast's sails, skipping null masts, missing sail lists and sails
            // without a JibAngleMaster.
            BoatRefs refs = boat ? boat.GetComponent<BoatRefs>() : null;
            if (!refs || refs.masts == null)
            {
                return;
            }

            foreach (Mast mast in refs.masts)
            {
                if (!mast || mast.sails == null)
                {
                    continue;
                }

                foreach (GameObject sail in mast.sails)
                {
                    JibAngleMaster master = sail ? sail.GetComponent<JibAngleMaster>() : null;
                    if (master)
                    {
                        master.ResetHingeRestingRot();
                    }
                }
            }
        }

    }
}
