namespace ShipwrightAndTransport
{
    // Which regions the player has been in, and which plates a shipyard sells because of that. The
    // mask is saved so it survives a reload.
    internal static class PlateRegions
    {
        /// <summary>
        /// Bits 0 to 2 set, one for each region name.
        /// </summary>
        internal const int AllRegions = 7;

        static readonly string[] Names = { "Al'Ankh", "Emerald", "Aestrin" };

        // Whether shipyards also sell the plates of the regions the player has visited.
        internal static bool UnlockVisited => Plugin.UnlockVisitedPlates != null && Plugin.UnlockVisitedPlates.Value;

        internal static bool Visited(int mask, int region)
        {
            // Region n is bit 1 << n, so Aestrin (2) is 4; a region with no name is never visited.
            return region >= 0 && region < Names.Length && (mask & (1 << region)) != 0;
        }

        internal static int Mark(int mask, int region)
        {
            // A region outside the names leaves the mask unchanged.
            return region < 0 || region >= Names.Length ? mask : mask | (1 << region);
        }

        // The styles one shipyard will sell: its own region's, plus every visited region's when
        // unlocking is on.
        internal static System.Collections.Generic.List<int> SoldAt(int yardRegion, int visited, bool unlock)
        {
            // Indexes into PlateData.Styles, in that order; the yard's own region's styles are
            // included whether or not it was visited.
            System.Collections.Generic.List<int> result = new System.Collections.Generic.List<int>();
            for (int i = 0; i < PlateData.Styles.Length; i++)
            {
                int region = PlateData.Styles[i].Region;
                if (region == yardRegion || (unlock && Visited(visited, region))) result.Add(i);
            }
            return result;
        }

        internal static System.Collections.Generic.List<int> SoldAt(Shipyard yard)
            => SoldAt(yard.region, State.Save.visitedRegions, UnlockVisited);

        // Marks a shipyard's region as visited.
        internal static void Visit(Shipyard yard)
        {
            if (!yard || State.Off) return;
            int mask = Mark(State.Save.visitedRegions, yard.region);
            // Returning when nothing changed also keeps yard.region within Names below, since Mark
            // only changes the mask for a named region.
            if (mask == State.Save.visitedRegions) return;

            State.Save.visitedRegions = mask;
            Log.Info("Visited the " + Names[yard.region] + " region (" + (Shipyards.PortOf(yard) ?? yard.name)
                     + " shipyard); its name plates are sold at every shipyard "
                     + (UnlockVisited ? "now." : "once [Plates] Unlock visited regions is on."));
        }
    }
}
