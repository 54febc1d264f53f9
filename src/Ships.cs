using System;
using System.Collections.Generic;

using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// One of the player's ships in the world.
    /// </summary>
    internal sealed class OwnedShip
    {
        /// <summary>
        /// SaveableObject.sceneIndex: the key the save file is kept under.
        /// </summary>
        internal int Index;

        /// <summary>
        /// For a copy, the hull it was made from; otherwise the same as Index.
        /// </summary>
        internal int Hull;

        /// <summary>
        /// The world object, when the ship is in the scene.
        /// </summary>
        internal PurchasableBoat Boat;

        /// <summary>
        /// Named after the hull.
        /// </summary>
        internal string Type;

        /// <summary>
        /// A copy's number; 1 for any other ship.
        /// </summary>
        internal int Number;

        /// <summary>
        /// The ship's display name.
        /// </summary>
        internal string Name;

        /// <summary>
        /// The ship's own price if it's in the scene, else a copy's original's price if that is, else 0.
        /// </summary>
        internal int Price;

        internal bool IsCopy => CopyEngine.IsCopyIndex(Index);
    }

    /// <summary>
    /// The player's ships as the panel should see them: owned, and not rented out.
    /// </summary>
    internal static class Ships
    {
        /// <summary>
        /// Every ship in the save. rented (when given) collects the ships that are rented out.
        /// </summary>
        internal static List<OwnedShip> Owned(List<PurchasableBoat> rented = null)
        {
            List<OwnedShip> owned = new List<OwnedShip>();

            SaveableObject[] saveables = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;

            if (saveables != null)
            {
                foreach (SaveableObject saveable in saveables)
                {
                    // Only entries with a sceneIndex above 0 and extraSetting set are looked at.
                    if (!saveable || saveable.sceneIndex <= 0 || !saveable.extraSetting) continue;

                    PurchasableBoat boat = saveable.GetComponent<PurchasableBoat>();

                    // Houses, and objects without BoatRefs, aren't ships here.
                    if (!boat || boat.isHouse || !saveable.GetComponent<BoatRefs>()) continue;

                    // Rented ships are left out of the list and only collected when a list is
                    // passed in.
                    if (Compat.EconomyOverhaul.IsRented(saveable.sceneIndex))
                    {
                        if (rented != null) rented.Add(boat);

                        continue;
                    }

                    owned.Add(Describe(saveable.sceneIndex, boat));
                }
            }

            // A copy that isn't in the scene counts while it is stored.
            foreach (CopyRecord copy in State.Save.copies)
            {
                // A spawned copy is already found through the scene objects.
                if (copy.spawned) continue;
                // An unspawned copy with no storage record isn't listed.
                if (Storage.RecordOf(CopyEngine.IndexOf(copy.k)) == null) continue;

                owned.Add(Describe(CopyEngine.IndexOf(copy.k), null));
            }

            // Ordered by type name, then number. List.Sort isn't stable, so ships with the same
            // type and number can swap.
            owned.Sort((a, b) => a.Type != b.Type ? string.CompareOrdinal(a.Type, b.Type) : a.Number.CompareTo(b.Number));

            return owned;
        }

        /// <summary>
        /// Rebuilds the whole list on every call.
        /// </summary>
        internal static OwnedShip Find(int index)
        {
            foreach (OwnedShip ship in Owned()) if (ship.Index == index) return ship;

            return null;
        }

        internal static OwnedShip Describe(int index, PurchasableBoat boat)
        {
            OwnedShip owned = new OwnedShip { Index = index, Hull = index, Boat = boat, Number = 1 };

            CopyRecord copy = CopyEngine.RecordOfIndex(index);

            if (copy != null)
            {
                owned.Hull = copy.hull;
                owned.Number = copy.number;
                owned.Type = ShipTypes.Name(copy.hull, null);

                PurchasableBoat original = OriginalBoat(copy.hull);

                // A copy with no scene object takes its original's price, or 0.
                owned.Price = boat ? boat.price : (original ? original.price : 0);
            }
            else
            {
                owned.Type = ShipTypes.Name(index, boat ? boat.name : null);
                owned.Price = boat ? boat.price : 0;
            }

            // Uses the resolved type and number, so copies get their own display names.
            owned.Name = ShipNames.Display(State.Save, index, owned.Type, owned.Number);

            return owned;
        }

        internal static string NameOf(int index) => Describe(index, BoatOf(index)).Name;

        /// <summary>
        /// The saved object a hull index names, in the scene if it's there.
        /// </summary>
        internal static PurchasableBoat BoatOf(int index)
        {
            SaveLoadManager manager = SaveLoadManager.instance;

            // Indexes 0 and below never name a ship.
            if (!manager || index <= 0) return null;

            SaveableObject[] objects = manager.GetCurrentObjects();

            // sceneIndex is used as a position in GetCurrentObjects; anything past its end gives
            // null.
            return objects != null && index < objects.Length && objects[index] ? objects[index].GetComponent<PurchasableBoat>() : null;
        }

        /// <summary>
        /// The saved object a copy was made from, in the scene if its hull is there.
        /// </summary>
        internal static PurchasableBoat OriginalBoat(int hull) => BoatOf(hull);

        internal static int IndexOf(Component boat)
        {
            SaveableObject saveable = boat ? boat.GetComponent<SaveableObject>() : null;

            // -1 when the object has no SaveableObject.
            return saveable ? saveable.sceneIndex : -1;
        }

        /// <summary>
        /// What's known about a ship: its voyage or storage, or else where it lies.
        /// </summary>
        internal static ShipFacts Facts(OwnedShip ship, Shipyard here)
        {
            ShipFacts facts = new ShipFacts();

            StoredShip stored = Storage.RecordOf(ship.Index);
            TransportRecord transport = Transport.RecordOf(ship.Index);

            facts.HeldUp = Transport.HeldUp(transport);

            // Checked in order: a voyage under way, then a tow not yet left, then storage or
            // waiting.
            if (transport != null && Transport.HasLeft(transport))
            {
                facts.GoingTo = transport.to;
                facts.ArrivesDay = GameClock.DayOf(Transport.ExpectedArrival(transport));
                facts.UnderTow = transport.tow;
            }
            else if (transport != null && transport.tow)
            {
                facts.TowTo = transport.to;
            }
            else if (stored != null || (transport != null && transport.mode == 1))
            {
                // A mode 1 transport that hasn't left and has no storage record shows as stored at
                // its origin.
                facts.StoredAt = stored != null ? stored.shipyard : transport.from;

                if (transport != null)
                {
                    facts.WaitingForSailors = true;
                    facts.LeavesDay = GameClock.DayOf(transport.departHour);
                }
            }

            PurchasableBoat boat = ship.Boat;

            // A ship in the scene with no record is described by where it lies.
            if (!boat || stored != null || transport != null) return facts;

            // Left false when no shipyard is given.
            if (here) facts.InThisShipyard = Shipyards.BoatsInArea(here).Contains(boat.gameObject);

            BoatDamage damage = boat.GetComponent<BoatDamage>();

            facts.Sunk = damage && damage.sunk;

            BoatMooringRopes moorings = boat.GetComponent<BoatMooringRopes>();

            if (moorings)
            {
                if (moorings.ropes != null)
                {
                    foreach (PickupableBoatMooringRope rope in moorings.ropes)
                    {
                        if (rope && rope.IsMoored())
                        {
                            facts.RopeTied = true;
                            break;
                        }
                    }
                }

                // Set only when the mooring component has an anchor that reports set.
                facts.AnchorSet = moorings.anchor && moorings.anchor.IsSet();
            }

            Port port = Ports.Nearest(boat.transform.position);

            if (port)
            {
                // Filled only for a ship in the scene with no record.
                facts.NearestPort = port.GetPortName();
                facts.NearestPortMiles = Miles.ExactBetween(port.transform.position, boat.transform.position);
            }

            return facts;
        }

        /// <summary>
        /// The player's ships in the order the Shipwright's dialog shows them:
        /// stored or leaving here, arriving here, new, then the rest.
        /// </summary>
        internal static List<KeyValuePair<OwnedShip, ShipFacts>> ListFor(string shipyard, Shipyard here)
        {
            // Bands 0 to 3: here, arriving here, new, the rest.
            List<KeyValuePair<OwnedShip, ShipFacts>>[] bands = { new List<KeyValuePair<OwnedShip, ShipFacts>>(), new List<KeyValuePair<OwnedShip, ShipFacts>>(), new List<KeyValuePair<OwnedShip, ShipFacts>>(), new List<KeyValuePair<OwnedShip, ShipFacts>>() };

            foreach (OwnedShip ship in Owned())
            {
                // Out of the list while it is being traded.
                if (Storage.Trading(Storage.RecordOf(ship.Index))) continue;

                ShipFacts facts = Facts(ship, here);
                Where where = Whereabouts.Decide(facts, shipyard);
                // Stored here and leaving here share the first band.
                int band = where == Where.StoredHere || where == Where.LeavingHere ? 0 :
                    where == Where.ArrivingHere ? 1 :
                    where == Where.New ? 2 : 3;

                bands[band].Add(new KeyValuePair<OwnedShip, ShipFacts>(ship, facts));
            }

            List<KeyValuePair<OwnedShip, ShipFacts>> list = new List<KeyValuePair<OwnedShip, ShipFacts>>();

            // Within a band, ships keep the order Owned sorted them into.
            foreach (List<KeyValuePair<OwnedShip, ShipFacts>> band in bands) list.AddRange(band);

            return list;
        }
    }
}
