/*
 * Books and runs tows of ships lying at sea. QuoteFor measures the ship, its cargo and both legs,
 * and plans a Clock through Plan. Book checks Refusal, charges the quote's total and adds a
 * TransportRecord to the save. Transport.Tick then calls Check for each tow the tug hasn't taken
 * yet: Lost and Cancel end a tow with the tow leg refunded, and once the wait is over, the ship is
 * out of sight and a parking slot is free, PickUp empties its crates, packs its cargo, stores it
 * and moves it to its slot. farChecks and fullLogged hold per-ship state between checks and are
 * dropped at pickup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ShipwrightAndTransport {
    /// Fetching a ship from open water with a tug: the tug sails out to where the ship lay at
    /// booking, waits a day, takes the ship once it is out of the player's sight, and tows it
    /// to the chosen shipyard, where it is stored. If the ship is lost or has moved away, the
    /// tow is cancelled and its fee paid back; the tug's fee is kept.
    internal static class Tow {
        /// <summary>
        /// The tug's own speed on its way out, and the base speed that TowKnots scales by the load
        /// factor for the leg home.
        /// </summary>
        internal const float Knots = 8f;
        /// <summary>
        /// Used three times: the delay before the tug leaves, the wait after it reaches the ship
        /// before pickup is due, and the delay after pickup before the crate notice.
        /// </summary>
        internal const double WaitHours = 24d;
        /// <summary>
        /// Radius around the booking position; Beyond compares it squared.
        /// </summary>
        internal const float BufferMetres = 150f;
        internal const string Booked = "It is booked for a tow.";
        internal const string Sank = "A sunk ship can't be towed.";
        internal const string InSight = "Ship is too close to tow,\nstore it in shipyard first";
        internal const string CratesTaken = "The tug crew has taken\nthe items in your crates\nfor themselves";
        /// <summary>
        /// Caps the horizon's fully-sunk distance in PickupDistance, so a pickup never needs the
        /// player farther than 3000 m. Booking itself is refused only closer than BookingDistance.
        /// </summary>
        internal const float PickupDistanceCap = 3000f;
        internal const float BookingDistance = 1500f;

        /// <summary>
        /// Save index to the number of checks in a row that found the ship beyond the buffer. It
        /// lives only in this static field, not in the save, and is cleared when the ship is back
        /// in range, cancelled or picked up.
        /// </summary>
        private static readonly Dictionary<int, int> farChecks = new Dictionary<int, int>();
        /// <summary>
        /// Save indices already warned about a full storage field, so the warning is logged once
        /// per wait; cleared at pickup.
        /// </summary>
        private static readonly HashSet<int> fullLogged = new HashSet<int>();

        internal static string Reached(string name) {
            return "The tug reached\n" + name + ".";
        }

        internal static string Cancelled(string name) {
            return "The tug found no\n" + name + ": the towing\nfee is paid back.";
        }

        /// <summary>
        /// A negative pickupHour stands for "not yet taken"; TugProgress reads the same sign.
        /// </summary>
        internal static bool PickedUp(TransportRecord tow) {
            return tow.pickupHour >= 0d;
        }

        /// <summary>
        /// The times chain on each other: Depart = book + 24, Reach = Depart + hours out, PickupDue
        /// = Reach + 24, Arrive = PickupDue + hours home. If SeaHours gave 5 hours each way and
        /// book were 100, that is 124, 129, 153 and 158.
        /// </summary>
        internal static Clock Plan(double book, int tugMiles, int towMiles, float towKnots) {
            var clock = new Clock { Book = book, Depart = book + WaitHours };
            clock.Reach = clock.Depart + Fees.SeaHours(tugMiles, Knots);
            clock.PickupDue = clock.Reach + WaitHours;
            clock.Arrive = clock.PickupDue + Fees.SeaHours(towMiles, towKnots);
            return clock;
        }

        internal static float TowKnots(float massLb, float cargoLb) {
            return Knots * Fees.LoadFactor(massLb, cargoLb);
        }

        /// Whether a position lies farther than the buffer from where the ship lay at booking.
        internal static bool Beyond(double atX, double atZ, double x, double z) {
            // Squared distances avoid a square root. From (0, 0), a ship at (100, 120) gives 24400
            // > 22500, so it is beyond; exactly 150 m is not.
            double dx = x - atX;
            double dz = z - atZ;
            return dx * dx + dz * dz > (double)BufferMetres * BufferMetres;
        }

        /// The tug's progress: 0 to 1 on its way out to the ship, 1 to 2 towing it in.
        internal static double TugProgress(double hours, double depart, double reach, double pickup, double arrive) {
            // Outbound phase. Example: depart 124, reach 129, hours 126.5 gives 0.5. The reach <=
            // depart test returns 1 before dividing by a zero or negative span.
            if (pickup < 0d) {
                if (hours <= depart) {
                    return 0d;
                }
                if (hours >= reach || reach <= depart) {
                    return 1d;
                }
                return (hours - depart) / (reach - depart);
            }
            // Towing phase. Example: pickup 153, arrive 163, hours 158 gives 1.5. The arrive <=
            // pickup test likewise keeps the division away from a zero span.
            if (hours >= arrive || arrive <= pickup) {
                return 2d;
            }
            if (hours <= pickup) {
                return 1d;
            }
            return 1d + (hours - pickup) / (arrive - pickup);
        }

        /// A position with the floating origin's shift taken out.
        internal static Vector3 Real(Vector3 position) {
            // The booking position is stored in these real coordinates, so Beyond still compares
            // like with like after the origin shifts.
            return position - Parking.Offset;
        }

        internal static int MilesFrom(string shipyard, Vector3 position) {
            Port port = Ports.ByName(shipyard);
            if (!port) {
                return 0;
            }
            // Only the horizontal distance counts. Port and ship positions are both in the shifted
            // world frame, so the shift cancels; an unknown shipyard gives 0 miles.
            Vector3 flat = port.transform.position - position;
            flat.y = 0f;
            return Miles.Round(flat.magnitude, Miles.Timescale);
        }

        internal static string Refusal(PurchasableBoat boat) {
            // Checks run in this order, so an existing booking is reported before sinking or
            // nearness; the storage check comes last, and null means the tow may be booked.
            if (Transport.RecordOf(Ships.IndexOf(boat)) != null) {
                return Booked;
            }
            BoatDamage damage = boat.GetComponent<BoatDamage>();
            if (damage && damage.sunk) {
                return Sank;
            }
            if (TooNear(boat)) {
                return InSight;
            }
            return Storage.RefusalToStore(boat, true);
        }

        internal static Quote QuoteFor(PurchasableBoat boat, ShipyardInfo orderedAt, ShipyardInfo to, int currency) {
            int index = Ships.IndexOf(boat);
            var quote = new Quote {
                OrderedAt = orderedAt,
                To = to,
                Currency = currency,
                At = Real(boat.transform.position)
            };
            quote.LengthM = Storage.LengthOf(boat, Ships.Describe(index, boat).Hull);
            BoatLocalItems items = boat.GetComponent<BoatLocalItems>();
            // Summed in long and clamped, so a large total can't wrap round to a negative int.
            quote.CargoUnits = (int)Math.Min(int.MaxValue, (long)Storage.CargoValue(index) + Storage.CachedCargoValue(items));
            quote.MassLb = Weights.ShipMass(boat);
            quote.CargoLb = Weights.CargoPounds(index, items);
            quote.TowKnots = TowKnots(quote.MassLb, quote.CargoLb);
            quote.TugMiles = MilesFrom(orderedAt.Name, boat.transform.position);
            quote.TowMiles = MilesFrom(to.Name, boat.transform.position);
            // Planned from the hour of the quote; Book stores this Clock as it is, so the times
            // start at quoting, not at booking.
            quote.Hours = Plan(GameClock.Hours, quote.TugMiles, quote.TowMiles, quote.TowKnots);
            float rate = Money.Rate(currency);
            quote.TugFee = Fees.TugFee(quote.LengthM, quote.TugMiles, rate);
            quote.TowFee = Fees.TransportFee(quote.LengthM, quote.TowMiles, quote.CargoUnits, rate, Fees.TowPerMetre);
            return quote;
        }

        /// <summary>
        /// Refusal runs again because the ship may have changed since it was quoted. The tug and
        /// tow fees are paid together as Total before any record exists; a failed payment leaves
        /// nothing booked.
        /// </summary>
        internal static bool Book(PurchasableBoat boat, Quote quote) {
            int index = Ships.IndexOf(boat);
            if (index <= 0 || Storage.RecordOf(index) != null) {
                return false;
            }
            string refusal = Refusal(boat);
            if (refusal != null) {
                Notify.Show(refusal);
                return false;
            }
            if (!Money.Pay(quote.Currency, quote.Total)) {
                return false;
            }
            Clock clock = quote.Hours;
            // pickupHour is not set here. arriveHour is only the earliest arrival and is worked
            // out again at pickup.
            State.Save.transports.Add(new TransportRecord {
                saveIndex = index,
                from = quote.OrderedAt.Name,
                to = quote.To.Name,
                orderedAt = quote.OrderedAt.Name,
                tow = true,
                currency = quote.Currency,
                tugMiles = quote.TugMiles,
                towMiles = quote.TowMiles,
                tugFee = quote.TugFee,
                towFee = quote.TowFee,
                cargoUnits = quote.CargoUnits,
                lengthM = quote.LengthM,
                atX = quote.At.x,
                atZ = quote.At.z,
                massLb = quote.MassLb,
                cargoLb = quote.CargoLb,
                bookedHour = clock.Book,
                departHour = clock.Depart,
                reachHour = clock.Reach,
                arriveHour = clock.Arrive
            });
            Log.Info("Booked a tow of " + Ships.NameOf(index) + " from " + quote.OrderedAt.Name + " to " + quote.To.Name + ": the tug's " + quote.TugMiles.ToString() + " miles " + quote.TugFee.ToString() + ", the tow's " + quote.TowMiles.ToString() + " miles " + quote.TowFee.ToString() + " (cargo worth " + quote.CargoUnits.ToString() + " units; " + Weights.Text(quote.MassLb, quote.CargoLb) + ", towed at " + quote.TowKnots.ToString("0.0", CultureInfo.InvariantCulture) + " knots), " + Money.Short[quote.Currency] + "; it lies at (" + quote.At.x.ToString("F0", CultureInfo.InvariantCulture) + ", " + quote.At.z.ToString("F0", CultureInfo.InvariantCulture) + "). The tug leaves on day " + GameClock.DayOf(clock.Depart).ToString() + ", reaches it on day " + GameClock.DayOf(clock.Reach).ToString() + "; it arrives on day " + GameClock.DayOf(clock.Arrive).ToString() + " at the earliest.");
            return true;
        }

        /// Watches a tow whose tug hasn't taken the ship yet.
        internal static void Check(TransportRecord tow, double hours) {
            // Skipped while the game is starting or recovering.
            if (GameState.justStarted || GameState.recovering) {
                return;
            }
            PurchasableBoat boat = Ships.BoatOf(tow.saveIndex);
            string lost = Lost(tow, boat);
            if (lost != null) {
                Cancel(tow, lost);
                return;
            }
            // reachedTold makes the notice fire once, on the first check at or after the reach
            // hour.
            if (!tow.reachedTold && hours >= tow.reachHour) {
                tow.reachedTold = true;
                string name = Ships.NameOf(tow.saveIndex);
                Log.Info("The tug reached " + name + ".");
                Notify.Later(Reached(name));
            }
            // The same hour as the Clock's PickupDue.
            double due = tow.reachHour + WaitHours;
            if (hours < due) {
                return;
            }
            // While the ship stays in sight, nearHour keeps the last hour it was seen, so the
            // pickup below is dated no earlier than that.
            if (!OutOfSight(boat)) {
                tow.nearHour = hours;
                return;
            }
            // With no free slot the tug keeps waiting; fullLogged.Add is true only the first time,
            // so the warning is not repeated every tick.
            if (Parking.FreeSlot(State.Save.stored) < 0) {
                if (fullLogged.Add(tow.saveIndex)) {
                    Log.Warn("The tug waits at " + Ships.NameOf(tow.saveIndex) + ": the storage field is full.");
                }
                return;
            }
            PickUp(tow, boat, Math.Max(due, tow.nearHour));
        }

        /// Why the tow can no longer happen, or null. A ship found away from its place at
        /// booking counts as gone only on the second check in a row.
        private static string Lost(TransportRecord tow, PurchasableBoat boat) {
            // Order of causes: the boat is gone, it is no longer the player's (extraSetting off,
            // or rented under the economy overhaul), it sank, then its position.
            if (!boat) {
                return "it is no longer in the game";
            }
            SaveableObject saveable = boat.GetComponent<SaveableObject>();
            if (!saveable || !saveable.extraSetting || Compat.EconomyOverhaul.IsRented(tow.saveIndex)) {
                return "it is no longer the player's";
            }
            BoatDamage damage = boat.GetComponent<BoatDamage>();
            if (damage && damage.sunk) {
                return "it sank";
            }
            // During an origin shift the position can't be trusted, so the check is skipped
            // without touching the far count.
            if (GameState.waitingForShift || FloatingOriginManager.ShiftingThisFrame) {
                return null;
            }
            Vector3 position = Real(boat.transform.position);
            if (!Beyond(tow.atX, tow.atZ, position.x, position.z)) {
                farChecks.Remove(tow.saveIndex);
                return null;
            }
            // TryGetValue leaves checks at 0 when absent: the first far check stores 1 and passes,
            // the second stores 2 and reports the ship gone. Any check within the buffer in
            // between resets the count.
            int checks;
            farChecks.TryGetValue(tow.saveIndex, out checks);
            farChecks[tow.saveIndex] = ++checks;
            if (checks < 2) {
                return null;
            }
            // The distance is worked out only for the message.
            float distance = new Vector2(position.x - tow.atX, position.z - tow.atZ).magnitude;
            return "it lies " + Mathf.RoundToInt(distance).ToString() + " m from its place at booking";
        }

        /// <summary>
        /// Only the tow leg's fee is refunded; the tug leg's fee stays paid.
        /// </summary>
        private static void Cancel(TransportRecord tow, string why) {
            State.Save.transports.Remove(tow);
            farChecks.Remove(tow.saveIndex);
            Money.Refund(tow.currency, tow.towFee);
            string name = Ships.NameOf(tow.saveIndex);
            Log.Info("The tow of " + name + " to " + tow.to + " is cancelled: " + why + ". The tow leg's " + tow.towFee.ToString() + " " + Money.Short[tow.currency] + " are paid back; the tug leg's " + tow.tugFee.ToString() + " are kept.");
            Notify.Later(Cancelled(name));
        }

        /// Whether the ship is hidden past the horizon, or far enough from the player.
        internal static bool OutOfSight(PurchasableBoat boat) {
            // Inactive children are searched too. An inactive holder means the horizon has hidden
            // the ship, which counts as out of sight. Otherwise both the horizon and the observer
            // must exist, so missing either gives false.
            BoatHorizon horizon = boat.GetComponentInChildren<BoatHorizon>(true);
            Transform holder = horizon ? horizon.transform.parent : null;
            if (holder && !holder.gameObject.activeSelf) {
                return true;
            }
            PlayerControllerMirror observer = Refs.observerMirror;
            return horizon && observer && Vector3.Distance(horizon.transform.position, observer.transform.position) >= PickupDistance(horizon.fullySunkDistance);
        }

        /// <summary>
        /// A fully-sunk distance of 5000 m gives 3000; one of 2000 m stays 2000.
        /// </summary>
        internal static float PickupDistance(float fullySunkDistance) {
            return Math.Min(fullySunkDistance, PickupDistanceCap);
        }

        internal static bool TooNear(PurchasableBoat boat) {
            // With no observer the ship is never too near.
            PlayerControllerMirror observer = Refs.observerMirror;
            return observer && Vector3.Distance(boat.transform.position, observer.transform.position) < BookingDistance;
        }

        /// The tug takes the ship: its crates are emptied, its cargo packed, and it is stored in
        /// a free parking slot, due at its new shipyard after the tow.
        private static void PickUp(TransportRecord tow, PurchasableBoat boat, double pickupHour) {
            int index = tow.saveIndex;
            // Check has just found a free slot, so this lookup gives the same slot.
            int slot = Parking.FreeSlot(State.Save.stored);
            // The ship may have been hidden by its horizon; it is activated before its crates and
            // cargo are handled.
            if (!boat.gameObject.activeSelf) {
                boat.gameObject.SetActive(true);
            }
            BoatLocalItems items = boat.GetComponent<BoatLocalItems>();
            // Crates are emptied before packing, so the removed items are not packed into the
            // cache.
            tow.cratesTaken = TakeCrateContents(index, items);
            GameAccess.PackCargo(items, out _);
            Storage.LogCrates("tug pickup", index, items);
            Storage.ForgetBoat(boat.transform);
            tow.pickupHour = pickupHour;
            // Arrival is worked out again from the real pickup hour, so a late pickup delays
            // arrival by the same number of hours.
            tow.arriveHour = pickupHour + Fees.SeaHours(tow.towMiles, TowKnots(tow.massLb, tow.cargoLb));
            // The ship is filed at its destination at once, dated to its arrival day; the
            // transport record stays until Transport.Tick sees the arrival hour pass.
            State.Save.stored.Add(new StoredShip {
                saveIndex = index,
                shipyard = tow.to,
                slot = slot,
                dayStored = GameClock.DayOf(tow.arriveHour),
                lengthM = tow.lengthM,
                feeUnits = Fees.DailyUnits(boat.price),
                cargoUnits = tow.cargoUnits,
                massLb = tow.massLb,
                cargoLb = tow.cargoLb
            });
            farChecks.Remove(index);
            fullLogged.Remove(index);
            Log.Info("The tug took " + Ships.NameOf(index) + " (save index " + index.ToString() + ") on hour " + pickupHour.ToString("F1", CultureInfo.InvariantCulture) + " to slot " + slot.ToString() + (tow.cratesTaken > 0 ? ", " + tow.cratesTaken.ToString() + " item(s) in crates taken" : "") + "; it arrives in " + tow.to + " on day " + GameClock.DayOf(tow.arriveHour).ToString() + ".");
            // The move to the parking slot runs as a coroutine on the plugin.
            Plugin.Instance.StartCoroutine(Teleporter.Move(boat, Parking.World(State.Save.parkingField, slot), Parking.Heading, false));
        }

        /// Removes every item standing in one of the ship's filled crates, both the live ones and
        /// the packed ones, and returns how many went.
        private static int TakeCrateContents(int index, BoatLocalItems items) {
            HashSet<int> crates = Storage.FilledCrates(index, items);
            // With no filled crates nothing is scanned.
            if (crates.Count == 0) {
                return 0;
            }
            List<SaveablePrefab> loaded = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            var byId = new Dictionary<int, SaveablePrefab>();
            var inCrates = new List<SaveablePrefab>();
            if (loaded != null) {
                foreach (SaveablePrefab prefab in loaded) {
                    if (!prefab) {
                        continue;
                    }
                    byId[prefab.instanceId] = prefab;
                    // A live item counts when CrateRule.InCrate places its current crate among the
                    // filled ones.
                    if (CrateRule.InCrate(new CrateRule.Item(prefab.instanceId, 0, prefab.currentCrateId), crates)) {
                        inCrates.Add(prefab);
                    }
                }
            }
            int taken = 0;
            foreach (SaveablePrefab prefab in inCrates) {
                ShipItem item = prefab ? prefab.GetComponent<ShipItem>() : null;
                if (!item) {
                    continue;
                }
                SaveablePrefab crate;
                // The item is withdrawn from its crate's inventory when the crate is found and has
                // one; it is destroyed either way.
                CrateInventory inventory = byId.TryGetValue(prefab.currentCrateId, out crate) && crate ? crate.GetComponent<CrateInventory>() : null;
                if (inventory) {
                    inventory.WithdrawItem(item);
                }
                item.DestroyItem();
                taken++;
            }
            List<SavePrefabData> cached = items ? items.GetCachedItems() : null;
            if (cached != null) {
                // Packed items are tested with the same rule against their saved crate id, and
                // RemoveAll's count is added to the live ones.
                taken += cached.RemoveAll(d => d != null && CrateRule.InCrate(new CrateRule.Item(d.instanceId, 0, d.crateId), crates));
            }
            return taken;
        }

        /// Tells the player once that the crates were emptied: a day after the pickup, or on
        /// arrival, whichever comes first.
        internal static void TellCrates(TransportRecord tow, double hours, bool arriving) {
            // Example: pickup at 153 gives the notice on the first non-arrival check from 177,
            // unless arrival comes sooner; cratesTold keeps it to once.
            if (tow.cratesTaken <= 0 || tow.cratesTold || (!arriving && hours < tow.pickupHour + WaitHours)) {
                return;
            }
            tow.cratesTold = true;
            Notify.Later(CratesTaken);
        }

        internal sealed class Quote {
            internal ShipyardInfo OrderedAt;
            internal ShipyardInfo To;
            internal Vector3 At;
            internal int Currency;
            internal int TugMiles;
            internal int TowMiles;
            internal int TugFee;
            internal int TowFee;
            internal int CargoUnits;
            internal float LengthM;
            internal float MassLb;
            internal float CargoLb;
            internal float TowKnots;
            internal Clock Hours;

            /// <summary>
            /// Summed in long and clamped to int.MaxValue.
            /// </summary>
            internal int Total => (int)Math.Min(int.MaxValue, (long)TugFee + TowFee);
        }

        /// <summary>
        /// Game-clock hours, as built by Plan.
        /// </summary>
        internal struct Clock {
            internal double Book;
            internal double Depart;
            internal double Reach;
            internal double PickupDue;
            internal double Arrive;
        }
    }
}
