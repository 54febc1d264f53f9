using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShipwrightAndTransport
{
    // Two numbers shown wherever a ship can be had: what it weighs, and what it
    // is carrying. Read from the game's own bookkeeping rather than kept by ours.
    internal static class Weights
    {
        /// <summary>
        /// Both convert held contents to weight: 100 energy in a soup adds 100 / 20 = 5, and 10 of
        /// tea or salt adds 10 * 0.1 = 1.
        /// </summary>
        private const float EnergyPerPound = 20f, PoundsPerTeaOrSalt = 0.1f;

        /// <summary>
        /// Private game members found by name. A null here sends ShipMass to the rigidbody
        /// fallback, or drops that one term.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SelfMass =
            AccessTools.Field(typeof(BoatMass), "selfMass");
        private static readonly System.Reflection.FieldInfo PartsMass =
            AccessTools.Field(typeof(BoatMass), "partsMass");
        private static readonly System.Reflection.MethodInfo SailMass =
            AccessTools.Method(typeof(BoatMass), "GetSailMass");

        // The ship's mass with its active parts and their sails. BoatMass is the game's
        // own count of its parts; the rigidbody's is the fallback when it is not there.
        internal static float ShipMass(PurchasableBoat boat)
        {
            var rb = boat ? boat.GetComponent<Rigidbody>() : null;
            var bm = boat ? boat.GetComponent<BoatMass>() : null;
            // Without BoatMass or a readable selfMass the rigidbody's mass is used, and 0 when
            // there is no boat at all.
            if (!bm || SelfMass == null) return rb ? rb.mass : 0f;
            try
            {
                var pounds = (float)SelfMass.GetValue(bm) + (PartsMass != null ? (float)PartsMass.GetValue(bm) : 0f);
                var parts = boat.GetComponent<BoatCustomParts>();
                if (parts && parts.availableParts != null)
                    foreach (var part in parts.availableParts)
                    {
                        // Only a part's active option weighs, and a part with none adds nothing.
                        var option = part?.GetActiveOption();
                        if (!option) continue;
                        pounds += option.mass;
                        var mast = option.GetComponent<Mast>();
                        if (mast && mast.sails != null && SailMass != null)
                            foreach (var sail in mast.sails)
                            {
                                var comp = sail ? sail.GetComponent<Sail>() : null;
                                // The game's own GetSailMass gives each sail's weight. An
                                // exception thrown inside it arrives wrapped and is caught below.
                                if (comp) pounds += (float)SailMass.Invoke(bm, new object[] { comp });
                            }
                    }
                return pounds;
            }
            catch (Exception ex)
            {
                // A failure partway through discards the partial sum rather than report a ship
                // lighter than it is.
                Log.Warn("Reading " + boat.name + "'s mass failed: " + ex.Message);
                return rb ? rb.mass : 0f;
            }
        }

        // The cargo's weight: the items parented to the boat in the scene and the
        // items cached aboard it, each with whatever it holds.
        internal static float CargoPounds(int index, BoatLocalItems cache = null)
        {
            double pounds = 0;
            var spawned = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            // Only a positive index is matched against scene items. Cached items below are still
            // counted.
            if (index > 0 && spawned != null)
                foreach (var prefab in spawned)
                {
                    var item = prefab && prefab.GetParentObject() == index ? prefab.GetComponent<ShipItem>() : null;
                    if (item)
                        pounds += ItemPounds(item, item.amount, item.health, item.GetComponent<ShipItemSoup>());
                }
            var cached = cache ? cache.GetCachedItems() : null;
            if (cached != null)
                foreach (var data in cached)
                {
                    var prefab = data != null ? Storage.PrefabOf(data.prefabIndex) : null;
                    var item = prefab ? prefab.GetComponent<ShipItem>() : null;
                    // Cached items pass no soup, so a cached soup's water and energy add nothing.
                    if (item) pounds += ItemPounds(item, data.itemAmount, data.itemHealth, null);
                }
            return (float)pounds;
        }

        // One item's own weight and whatever it holds.
        private static float ItemPounds(ShipItem item, float amount, float health, ShipItemSoup soup)
        {
            var pounds = item.mass;
            var crate = item as ShipItemCrate;
            var contained = crate ? crate.GetContainedPrefab() : null;
            var inside = contained ? contained.GetComponent<ShipItem>() : null;
            // A crate weighs its own mass plus its contents' mass times the amount.
            if (inside) pounds += inside.mass * amount;
            if (item.GetComponent<ShipItemBottle>()) pounds += health;
            if (item.GetComponent<ShipItemTea>() || item.GetComponent<ShipItemSalt>())
                pounds += amount * PoundsPerTeaOrSalt;
            if (soup)
                pounds += soup.currentWater + soup.currentEnergy / EnergyPerPound
                    + soup.currentUncookedEnergy / EnergyPerPound;
            // Clamped so no item ever lowers the total.
            return Math.Max(0f, pounds);
        }

        internal static string Text(float massLb, float cargoLb)
        {
            return "ship " + Mathf.RoundToInt(massLb) + " lb, cargo " + Mathf.RoundToInt(cargoLb) + " lb";
        }
    }
}
