/*
 * Builds one text report of how the mod sees the current save, logs it at info level and shows a
 * short on-screen note. Write prints the header and exchange rates, brings wharves and the trade
 * fleet up to date, then takes the list of your ships once; that list is shared by the shipyard
 * section, to name boats in each yard's area, and by the ship section. An exception from any part
 * of the report is caught in Write and logged as an error instead of the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// A quick report of where every one of your ships stands, written to the BepInEx log: each
    /// shipyard and whether it is loaded in this save, each of your ships and where it is, the value
    /// of the cargo it is carrying and its storage fee, and the exchange rates.
    /// </summary>
    internal static class Status
    {
        /// <summary>
        /// Keeps the hour, rates and miles printed with a dot decimal whatever the player's locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>Build the report and post it to the log.</summary>
        internal static void Write()
        {
            try
            {
                StringBuilder text = new StringBuilder();
                text.AppendLine("Shipwright status, day " + GameClock.Day + " (absolute hour " + GameClock.Hours.ToString("0.0", Invariant) + ")");
                if (State.Off)
                    text.AppendLine("  OFF for this save: its Shipwright data is newer or unreadable (see the error logged when it loaded)");

                text.Append("  rates:");
                // Rates are listed for four currencies, indices 0 to 3, while the storage fee
                // further down is priced in the first three only.
                for (int currency = 0; currency < 4; currency++)
                    text.Append(' ').Append(Money.Short[currency]).Append(' ').Append(Money.Rate(currency).ToString("0.####", Invariant));
                text.AppendLine();

                List<PurchasableBoat> rented = new List<PurchasableBoat>();
                // Wharves and the trade fleet are updated before Owned is called; Owned fills
                // rented with boats it keeps off the returned list, and those are printed at the
                // end of the ship section.
                Wharves.Refresh();
                FleetKeeping.Check();
                List<OwnedShip> ships = Ships.Owned(rented);

                WriteShipyards(text, ships);
                WriteShips(text, ships, rented);

                Log.Info(text.ToString().TrimEnd());
                Notify.Show("Shipwright status\nwritten to the log.");
            }
            catch (Exception caught) { Log.Error("Status failed: " + caught); }
        }

        private static void WriteShipyards(StringBuilder text, List<OwnedShip> ships)
        {
            Shipyard[] loaded = Shipyards.Loaded();
            foreach (ShipyardInfo info in Shipyards.Table)
            {
                text.Append("  shipyard ").Append(info.Name).Append(", ").Append(Money.Names[info.Currency]);
                // A yard that is not present gets a one-line reason and no further checks: a wharf
                // entry is a trade office's wharf, any other entry needs Old Chronian.
                if (!Shipyards.Present(info))
                {
                    text.AppendLine(info.Wharf ? ": a trade office's wharf (EconomyOverhaul), not standing"
                                                : ": needs Old Chronian, not installed");
                    continue;
                }
                Shipyard yard = null;
                // The first loaded yard whose table entry is this one is taken; none found reads
                // as not loaded.
                foreach (Shipyard found in loaded)
                    if (Shipyards.InfoOf(found) == info) { yard = found; break; }
                if (yard == null) { text.AppendLine(": not loaded"); continue; }

                text.Append(": loaded");
                // A yard whose region differs from the table's currency is reported as it is, not
                // corrected.
                if (yard.region != info.Currency) text.Append(", but its currency index is ").Append(yard.region);

                List<string> inArea = new List<string>();
                foreach (GameObject boat in Shipyards.BoatsInArea(yard))
                    if (boat) inArea.Add(NameOf(boat, ships));
                text.Append(", in its area: ").AppendLine(inArea.Count == 0 ? "none" : string.Join(", ", inArea.ToArray()));
            }
            // Loaded yards with no table entry are listed apart, with their nearby port or "no
            // port".
            foreach (Shipyard yard in loaded)
                if (Shipyards.InfoOf(yard) == null)
                    text.Append("  a shipyard Shipwright doesn't serve: ").Append(yard.name)
                        .Append(", near ").AppendLine(Shipyards.PortOf(yard) ?? "no port");
        }

        private static void WriteShips(StringBuilder text, List<OwnedShip> ships, List<PurchasableBoat> rented)
        {
            text.AppendLine("  ships you own: " + ships.Count);
            foreach (OwnedShip ship in ships)
            {
                // Passing null as the place means no yard counts as here: Decide can then never
                // return StoredHere, LeavingHere or ArrivingHere, so a stored ship reads as
                // StoredElsewhere and one in transport as OnTheWay.
                ShipFacts facts = Ships.Facts(ship, null);
                Where where = Whereabouts.Decide(facts, null);
                text.Append("    ").Append(ship.Name).Append(" (save index ").Append(ship.Index).Append(", ")
                    .Append(ship.Boat ? ship.Boat.name : "not built yet").Append("): ")
                    .Append(Whereabouts.Line(where, facts)).Append(" [row note \"").Append(Whereabouts.Note(where, facts)).Append("\"");
                if (facts.NearestPort != null)
                    text.Append("; ").Append(facts.NearestPort).Append(' ').Append(facts.NearestPortMiles.ToString("0.0", Invariant)).Append(" miles");
                if (facts.RopeTied) text.Append("; rope tied");
                if (facts.AnchorSet) text.Append("; anchor set");
                text.Append(']');
                if (Compat.EconomyOverhaul.IsPledged(ship.Index))
                    text.Append(", pledged for a bottomry loan");
                StoredShip record = Storage.RecordOf(ship.Index);
                if (Storage.Trading(record))
                    text.Append(", trading in EconomyOverhaul's fleet as trader ").Append(record.fleetTrader)
                        .Append(" (kept stored, off the ship list; its fleet reads ")
                        .Append(Compat.EconomyOverhaul.FleetKept(ship.Index)).Append(')');
                // A stored ship uses the cargo value fixed in its record; any other ship has its
                // cargo valued now.
                int cargoUnits = record != null ? record.cargoUnits : Storage.CargoValue(ship.Index);
                // The fee base is the record's fee units when stored, else daily units from the
                // ship's price; either way cargo is added in by StorageUnits.
                int units = record != null ? Fees.StorageUnits(record.feeUnits, cargoUnits)
                                           : Fees.StorageUnits(Fees.DailyUnits(ship.Price), cargoUnits);
                text.Append("; cargo worth ").Append(cargoUnits).Append(" units");
                // Free storage at the keeping yard ends the line early, still giving the daily
                // rate charged elsewhere for reference.
                if (record != null && Fees.FreeStorage(record.shipyard))
                {
                    text.AppendLine("; storage free at " + record.shipyard + "'s wharf ("
                        + units + " units a day elsewhere)");
                    continue;
                }
                text.Append("; storage ").Append(units).Append(" units a day = ");
                // For example, with units at 5 the line reads the coins for 5 units at each of the
                // first three rates, comma-separated.
                for (int currency = 0; currency < 3; currency++)
                    text.Append(currency > 0 ? ", " : "").Append(Fees.Coins(units, Money.Rate(currency)))
                        .Append(' ').Append(Money.Short[currency]);
                text.AppendLine();
            }
            foreach (PurchasableBoat boat in rented)
                text.Append("    not listed, rented from EconomyOverhaul: ").AppendLine(boat.name);
        }

        private static string NameOf(GameObject boat, List<OwnedShip> ships)
        {
            // Boats are matched by game object; a boat in a yard's area matching none of your
            // ships is marked not yours.
            foreach (OwnedShip ship in ships)
                if (ship.Boat && ship.Boat.gameObject == boat) return ship.Name;
            return boat.name + " (not yours)";
        }
    }
}
