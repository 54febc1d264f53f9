/*
 * Books moves of stored ships between shipyards and runs the periodic tick for all bookings, tows
 * included. QuoteFor prices a move from the stored record: miles between shipyards, a transport
 * fee, the storage fee due so far, and whether the ship must be carried. Book refuses duplicate or
 * trading ships, plans a voyage when the quote sails, pays both fees and adds a TransportRecord
 * with mode 1 only when a voyage was planned. Tick walks the bookings every two seconds; mode 1
 * bookings are never filed there, and ExpectedArrival, HeldUp and OnPaper read their phase, job
 * and paperHour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport {
    /// Moving a stored ship from one shipyard to another: quoting and paying for the move, and
    /// filing the ship at its new shipyard once it arrives. A move is either sailed by a crew
    /// (mode 1) or carried on paper (mode 0).
    internal static class Transport {
        /// <summary>
        /// Delay from booking to departure for every move.
        /// </summary>
        internal const double FindingSailorsHours = 24d;
        /// <summary>
        /// A sailed move counts as held up this many hours after the later of its departure and
        /// goingOnHour.
        /// </summary>
        internal const double HeldUpAfterHours = 24d;
        internal const string OtherYard = "Booked at another shipyard.";
        internal const string AtWharf = "A trade office's wharf: on paper.";
        internal const string CarriedInstead = "No clear way out: the\nship is carried instead.";

        /// <summary>
        /// Time.time before which Tick does nothing unless forced; held only in memory.
        /// </summary>
        private static float nextCheck;

        internal static TransportRecord RecordOf(int index) {
            // Returns the first booking for the index, or null; Book keeps it to one per ship.
            return State.Save.transports.Find(t => t.saveIndex == index);
        }

        /// Whether the ship is on its way: a tow once the tug has it, a sailed ship once it is
        /// under way, a carried one from its departure hour.
        internal static bool HasLeft(TransportRecord booking) {
            if (booking.tow) {
                return Tow.PickedUp(booking);
            }
            // Sailed moves go by phase; carried ones by the clock alone.
            return booking.mode == 1 ? booking.phase >= 1 : GameClock.Hours >= booking.departHour;
        }

        internal static double ExpectedArrival(TransportRecord booking) {
            return ExpectedArrival(booking, GameClock.Hours);
        }

        internal static double ExpectedArrival(TransportRecord booking, double now) {
            return ExpectedArrival(booking, now, Sailing.Voyages.Of(booking.saveIndex)?.Job);
        }

        /// A sailed ship's arrival is read off its voyage: the live one when there is one, else
        /// the one saved with the booking.
        internal static double ExpectedArrival(TransportRecord booking, double now, Sailing.VoyageJob live) {
            // A carried move, or one without a saved job, keeps its planned arrival. Phase 2 uses
            // the store hour, and an on-paper move uses the later of the planned and paper hours.
            if (booking.mode != 1 || booking.job == null) {
                return booking.arriveHour;
            }
            if (booking.phase == 2) {
                return booking.storeHour;
            }
            if (OnPaper(booking)) {
                return PaperArrival(booking);
            }
            double clock = live != null ? live.clockHour : booking.job.clockHour;
            double done = live != null ? live.done : booking.job.done;
            double length = live != null ? live.length : booking.job.length;
            double speed = live != null ? live.speed : booking.job.speed;
            // The remaining distance is timed from the later of now and the voyage clock. Phase 0,
            // no speed, or a time before the planned arrival all give the planned arrival, so the
            // estimate never comes earlier. Example: now 200, clock 198, length 60, done 40, speed
            // 5, planned 190 gives 200 + 20 / 5 = 204.
            double from = Math.Max(now, clock);
            if (booking.phase == 0 || speed <= 0d || from < booking.arriveHour) {
                return booking.arriveHour;
            }
            return from + Math.Max(0d, length - done) / speed;
        }

        internal static bool HeldUp(TransportRecord booking, double now) {
            // Example: depart 124, goingOnHour 130 gives held up from 154. An on-paper move is
            // never held up.
            return booking != null && booking.mode == 1 && !OnPaper(booking) && now >= Math.Max(booking.departHour, booking.goingOnHour) + HeldUpAfterHours;
        }

        internal static bool OnPaper(TransportRecord booking) {
            // A non-negative paperHour marks a sailed move switched to paper; it ends at phase 2.
            return booking != null && booking.mode == 1 && booking.paperHour >= 0d && booking.phase < 2;
        }

        internal static double PaperArrival(TransportRecord booking) {
            return Math.Max(booking.arriveHour, booking.paperHour);
        }

        internal static bool HeldUp(TransportRecord booking) {
            return HeldUp(booking, GameClock.Hours);
        }

        internal static Quote QuoteFor(StoredShip stored, ShipyardInfo orderedAt, ShipyardInfo to, int currency) {
            // An unknown stored shipyard falls back to the ordering one, which makes FromOtherYard
            // false.
            ShipyardInfo from = Shipyards.ByName(stored.shipyard) ?? orderedAt;
            var quote = new Quote {
                From = from,
                To = to,
                OrderedAt = orderedAt,
                Currency = currency,
                StorageCurrency = ReferenceEquals(from, orderedAt) ? currency : from.Currency
            };
            // A negative mileage is treated as 0.
            quote.Miles = Math.Max(0, Miles.BetweenShipyards(from.Name, to.Name));
            quote.Knots = Fees.TransportKnots(stored.lengthM, stored.massLb, stored.cargoLb);
            quote.Book = GameClock.Hours;
            quote.Depart = quote.Book + FindingSailorsHours;
            quote.Arrive = quote.Depart + Fees.SeaHours(quote.Miles, quote.Knots);
            float rateFactor = quote.FromOtherYard ? Fees.OtherYardPerMetre : Fees.NormalPerMetre;
            quote.TransportFee = Fees.TransportFee(stored.lengthM, quote.Miles, stored.cargoUnits, Money.Rate(currency), rateFactor);
            // Storage days run from the day stored up to tomorrow.
            quote.StorageFee = Fees.StorageDue(Fees.StorageDays(GameClock.Day + 1, stored.dayStored), Storage.DailyFee(stored, quote.StorageCurrency));
            // The first reason wins: another shipyard, a wharf at either end, then the voyage
            // checks; null leaves the ship sailing.
            if (quote.FromOtherYard) {
                quote.Carried = OtherYard;
            } else if (from.Wharf || to.Wharf) {
                quote.Carried = AtWharf;
            } else {
                quote.Carried = Sailing.Voyages.WhyCarried(stored) ?? Sailing.Voyages.WhyNoServiceBerth(from.Name);
            }
            return quote;
        }

        internal static bool Book(StoredShip stored, Quote quote, Shipyard yard) {
            if (RecordOf(stored.saveIndex) != null) {
                return false;
            }
            if (Storage.Trading(stored)) {
                Notify.Show("It trades in the\nfleet.");
                return false;
            }
            Sailing.VoyageJob voyage = null;
            string whyCarried = null;
            // Sailing refusals come before any payment. PlanJob may still return no voyage, with
            // its reason in whyCarried; the ship is then carried at the price already quoted.
            if (quote.Sails) {
                string refusal = Sailing.Voyages.ReleaseRefusal(quote.From) ?? Sailing.Voyages.BerthRefusal(stored, quote.From);
                if (refusal != null) {
                    Notify.Show(refusal);
                    return false;
                }
                voyage = Sailing.Voyages.PlanJob(stored, quote, yard, out whyCarried);
            }
            // Paid after planning, so a refusal costs nothing; when payment fails the planned
            // voyage is not recorded.
            if (!PayBoth(quote)) {
                return false;
            }
            if (quote.Sails && voyage == null) {
                Log.Info("Sailing: " + Ships.NameOf(stored.saveIndex) + " is carried instead: " + whyCarried);
                Notify.Show(CarriedInstead);
            }
            // Mode 1 only with a voyage. Boarding starts after the record is added to the save.
            var booking = new TransportRecord {
                saveIndex = stored.saveIndex,
                from = quote.From.Name,
                to = quote.To.Name,
                orderedAt = quote.OrderedAt.Name,
                bookedHour = quote.Book,
                departHour = quote.Depart,
                arriveHour = quote.Arrive,
                mode = voyage != null ? 1 : 0,
                lengthM = stored.lengthM,
                feeUnits = stored.feeUnits,
                job = voyage?.ToRecord()
            };
            State.Save.transports.Add(booking);
            if (voyage != null) {
                Plugin.Instance.StartCoroutine(Sailing.Voyages.Board(booking, stored, yard));
            }
            Log.Info("Booked " + Ships.NameOf(stored.saveIndex) + " from " + quote.From.Name + " to " + quote.To.Name + (quote.FromOtherYard ? " at " + quote.OrderedAt.Name : "") + (voyage != null ? ", sailing" : ", on paper") + ": leaves on day " + GameClock.DayOf(quote.Depart).ToString() + ", arrives on day " + GameClock.DayOf(quote.Arrive).ToString() + ".");
            return true;
        }

        /// Pays the transport and the storage due, each in its own currency.
        private static bool PayBoth(Quote quote) {
            // With one currency the clamped Total is paid in one go.
            if (quote.OneCurrency) {
                return Money.Pay(quote.Currency, quote.Total);
            }
            int[] purse = PlayerGold.currency;
            // Both balances are checked before either fee is paid, so a shortfall in the second
            // currency is found before the first is charged.
            if (purse == null || purse[quote.Currency] < quote.TransportFee || purse[quote.StorageCurrency] < quote.StorageFee) {
                Notify.Show("Not enough money.");
                return false;
            }
            return Money.Pay(quote.Currency, quote.TransportFee) && Money.Pay(quote.StorageCurrency, quote.StorageFee);
        }

        /// Checked every two seconds, or at once when asked: tows are watched, and carried ships
        /// that are due are filed at their new shipyard.
        internal static void Tick(bool now = false) {
            // A forced call skips the two-second wait; the next check time is reset even when
            // there is no sun.
            if (State.Off || (!now && Time.time < nextCheck)) {
                return;
            }
            nextCheck = Time.time + 2f;
            if (!Sun.sun) {
                return;
            }
            double hours = GameClock.Hours;
            // A copy is walked because bookings are removed along the way.
            foreach (TransportRecord booking in State.Save.transports.ToArray()) {
                if (booking.tow) {
                    // A tow not yet taken is checked only on scheduled ticks, never on forced
                    // ones, and is not filed.
                    if (!Tow.PickedUp(booking)) {
                        if (!now) {
                            Tow.Check(booking, hours);
                        }
                        continue;
                    }
                    Tow.TellCrates(booking, hours, false);
                }
                // Sailed moves are filed elsewhere; the others wait for their arrival hour.
                if (booking.mode == 1 || hours < booking.arriveHour) {
                    continue;
                }
                State.Save.transports.Remove(booking);
                StoredShip stored = Storage.RecordOf(booking.saveIndex);
                // Without a stored record the booking is just dropped, and only non-tows are
                // logged.
                if (stored == null) {
                    if (!booking.tow) {
                        Log.Info(Ships.NameOf(booking.saveIndex) + "'s booking to " + booking.to + " ended; it wasn't stored, so it stays where it is.");
                    }
                    continue;
                }
                // For a tow the shipyard and day were already set at pickup; they are set again to
                // the same values.
                stored.shipyard = booking.to;
                stored.dayStored = GameClock.DayOf(booking.arriveHour);
                string name = Ships.NameOf(booking.saveIndex);
                Log.Info(name + " arrived in " + booking.to + ".");
                if (booking.tow) {
                    Tow.TellCrates(booking, hours, true);
                }
                Notify.Later(Arrived(name, booking.to));
            }
        }

        internal static string Arrived(string name, string shipyard) {
            return name + " arrived in\n" + shipyard + " shipyard.";
        }

        internal sealed class Quote {
            internal ShipyardInfo From;
            internal ShipyardInfo To;
            internal ShipyardInfo OrderedAt;
            internal int Miles;
            internal int Currency;
            internal int StorageCurrency;
            internal int TransportFee;
            internal int StorageFee;
            internal float Knots;
            internal double Book;
            internal double Depart;
            internal double Arrive;
            /// Why the ship is carried rather than sailed; null when it sails.
            internal string Carried;

            /// <summary>
            /// Compared by reference, so a stored shipyard resolved to the ordering one's object is
            /// not another yard.
            /// </summary>
            internal bool FromOtherYard => !ReferenceEquals(From, OrderedAt);

            internal bool OneCurrency => Currency == StorageCurrency;

            /// <summary>
            /// Summed in long and clamped to int.MaxValue.
            /// </summary>
            internal int Total => (int)Math.Min(int.MaxValue, (long)TransportFee + StorageFee);

            internal bool Sails => Carried == null;
        }
    }
}
