using System;
using System.Collections.Generic;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// What a ship's hull is called.
    /// </summary>
    internal static class ShipTypes
    {
        /// <summary>
        /// Keys are hull indexes; Shipyards' Builds and VanillaHulls use the same numbers.
        /// </summary>
        private static readonly Dictionary<int, string> ByIndex = new Dictionary<int, string>
        {
            { 10, "Dhow" },
            { 20, "Sanbuq" },
            { 30, "Baghlah" },
            { 40, "Cog" },
            { 50, "Brig" },
            { 70, "Jong" },
            { 80, "Junk" },
            { 90, "Kakam" },
            { 144, "Happy Bay boat" },
            { 153, "Clipper" },
            { 160, "Sh'ba" },
            { 182, "Gloriana" },
            { 187, "Chronian" },
            { 192, "Caelanor" },
            { 197, "Gallus" },
            { 207, "Leopard" },
            { 212, "Leopard rowboat" }
        };

        /// <summary>
        /// The hull indexes of the game's own ships.
        /// </summary>
        internal static readonly int[] VanillaHulls = { 10, 20, 30, 40, 50, 70, 80, 90 };

        internal static bool IsVanillaHull(int index) => Array.IndexOf(VanillaHulls, index) >= 0;

        /// <summary>
        /// The ship's name by its hull index, else by its saved object's name, else "Ship".
        /// </summary>
        internal static string Name(int index, string objectName = null)
        {
            string clean = Clean(objectName);

            // Checked before the table, so a dinghy cutter is named by its object whatever its
            // index.
            if (clean == "DNG Cutter") return "Dinghy cutter";

            // The table wins over the object name; "Ship" is used only when the cleaned name is
            // empty.
            return ByIndex.TryGetValue(index, out string name) ? name : SentenceCase(clean.Length > 0 ? clean : "Ship");
        }

        /// <summary>
        /// Strips "(Clone)", numbered suffixes like "(1)" and "BOAT ". "BOAT CUTTER (1)" gives
        /// "CUTTER", which becomes "Cutter".
        /// </summary>
        internal static string Clean(string objectName) =>
            System.Text.RegularExpressions.Regex.Replace(objectName ?? "", @"\(Clone\)|\(\d+\)", "").Replace("BOAT ", "").Trim();

        /// <summary>
        /// An all-caps name is put in sentence case; anything else is kept.
        /// </summary>
        private static string SentenceCase(string name)
        {
            // A single character, or a name with any lowercase letter, is returned unchanged.
            return name.Length > 1 && name.ToUpperInvariant() == name ? name.Substring(0, 1) + name.Substring(1).ToLowerInvariant() : name;
        }
    }
}
