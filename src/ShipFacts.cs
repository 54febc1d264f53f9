namespace ShipwrightAndTransport
{
    /// <summary>
    /// What Ships.Facts learns of one ship, read by Whereabouts to word where it is.
    /// </summary>
    internal sealed class ShipFacts
    {
        internal bool HeldUp;
        internal string GoingTo;
        internal int ArrivesDay;
        internal bool UnderTow;
        internal string TowTo;
        internal string StoredAt;
        internal bool WaitingForSailors;
        internal int LeavesDay;
        internal bool InThisShipyard;
        internal bool Sunk;
        internal bool RopeTied;
        internal bool AnchorSet;
        internal string NearestPort;
        internal float NearestPortMiles;
    }

    /// <summary>The word for where a ship is, as Whereabouts.Decide picks it.</summary>
    internal enum Where
    {
        TowBooked,
        InShipyard,
        StoredHere,
        LeavingHere,
        ArrivingHere,
        StoredElsewhere,
        OnTheWay,
        Sunk,
        Moored,
        Anchored,
        AtSea,
        New
    }
}
