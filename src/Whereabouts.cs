namespace ShipwrightAndTransport
{
    /// <summary>The reading of where a ship is, turned into words.</summary>
    internal static class Whereabouts
    {
        /// <summary>Within this far of a port, a moored ship reads as at it rather than near it.</summary>
        internal const float MooredAtMiles = 30f;

        /// <summary>Within this far of a port and with its anchor set, a ship reads as anchored near it.</summary>
        internal const float AnchoredNearMiles = 80f;
        internal const float AtSeaNearMiles = 1f;

        internal const string HeldUp = "held up";

        /// <summary>Which word a ship is, for the place it is being looked at.</summary>
        internal static Where Decide(ShipFacts f, string here)
        {
            // The first match wins, so the order matters: a booked tow outranks everything, and
            // storage and transport outrank sunk, moored and anchored. With here null, as Status
            // passes it, a stored ship reads as StoredElsewhere and one in transport as OnTheWay.
            if (f.TowTo != null) return Where.TowBooked;
            if (f.InThisShipyard) return Where.InShipyard;
            if (f.StoredAt != null && f.StoredAt == here) return f.WaitingForSailors ? Where.LeavingHere : Where.StoredHere;
            if (f.GoingTo != null && f.GoingTo == here) return Where.ArrivingHere;
            if (f.StoredAt != null) return Where.StoredElsewhere;
            if (f.GoingTo != null) return Where.OnTheWay;
            if (f.Sunk) return Where.Sunk;
            if (f.RopeTied) return Where.Moored;
            // Anchored needs a nearest port within 80 miles; with no port, or farther out, an
            // anchored ship reads as at sea.
            if (f.AnchorSet && f.NearestPort != null && f.NearestPortMiles <= AnchoredNearMiles) return Where.Anchored;
            return Where.AtSea;
        }

        /// <summary>Label and value of a word in one line, such as "Stored: at a port".</summary>
        internal static string Line(Where where, ShipFacts f)
        {
            string label = Label(where, f), value = Value(where, f);
            // a label with no value drops its colon
            return value.Length == 0 ? label.TrimEnd(':') : label + " " + value;
        }

        /// <summary>The label, ending in a colon.</summary>
        internal static string Label(Where where, ShipFacts f)
        {
            switch (where)
            {
                case Where.InShipyard: case Where.Moored: return "Moored:";
                case Where.StoredElsewhere: return "Stored:";
                case Where.OnTheWay: return f.UnderTow ? "Under tow:" : "On the way:";
                case Where.TowBooked: return "Tow booked:";
                case Where.Sunk: return "Sunk:";
                case Where.Anchored: return "Anchored:";
                case Where.AtSea: return "At sea:";
                // StoredHere, LeavingHere and ArrivingHere have no label or value here, so Line
                // returns "" for them.
                default: return "";
            }
        }

        /// <summary>Just the value, for rows that show their own label.</summary>
        internal static string Value(Where where, ShipFacts f)
        {
            switch (where)
            {
                case Where.InShipyard: return "in the shipyard";
                case Where.StoredElsewhere: return "at " + f.StoredAt;
                case Where.OnTheWay: return "to " + f.GoingTo + (f.HeldUp ? ", " + HeldUp : ", day " + f.ArrivesDay);
                case Where.TowBooked: return "to " + f.TowTo;
                case Where.Sunk: return f.NearestPort != null ? "near " + f.NearestPort : "";
                case Where.Moored: return f.NearestPort != null ? AtOrNear(f) : "";
                case Where.Anchored: return "near " + f.NearestPort;
                // Under one mile reads "near" the port; from one mile on, the distance is spelled
                // out by Miles.Text.
                case Where.AtSea: return f.NearestPort == null ? ""
                                        : f.NearestPortMiles < AtSeaNearMiles ? "near " + f.NearestPort
                                                                  : Miles.Text(f.NearestPortMiles) + " from " + f.NearestPort;
                default: return "";
            }
        }

        /// <summary>The short note shown on a ship's row.</summary>
        internal static string Note(Where where, ShipFacts f)
        {
            switch (where)
            {
                case Where.InShipyard: return "in the shipyard";
                case Where.LeavingHere: return f.HeldUp ? HeldUp : "leaves day " + f.LeavesDay;
                case Where.ArrivingHere: return f.HeldUp ? HeldUp : "arrives day " + f.ArrivesDay;
                case Where.StoredElsewhere: return f.WaitingForSailors ? "leaves day " + f.LeavesDay : "stored at " + f.StoredAt;
                case Where.OnTheWay: return (f.UnderTow ? "under tow to " : "to ") + f.GoingTo + (f.HeldUp ? ", " + HeldUp : "");
                case Where.TowBooked: return "tow to " + f.TowTo;
                case Where.Sunk: return "sunk";
                case Where.Moored: return f.NearestPort != null ? AtOrNear(f) : "moored";
                case Where.Anchored: return "near " + f.NearestPort;
                case Where.AtSea: return "at sea";
                default: return "";
            }
        }

        private static string AtOrNear(ShipFacts f)
        {
            // The limit is inclusive: at 30 miles the ship reads "at" the port, at 30.1 "near" it.
            return (f.NearestPortMiles <= MooredAtMiles ? "at " : "near ") + f.NearestPort;
        }
    }
}
