// Stands in for Shipyard Expansion: the boats it adds parts to and each one's stock choice of parts.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ShipyardExpansion
{
    [BepInPlugin("ShipyardExpansion", "ShipyardExpansion", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static List<BoatCustomParts> moddedBoats = new List<BoatCustomParts>();
        public static Dictionary<BoatRefs, Dictionary<BoatPart, int>> stockParts = new Dictionary<BoatRefs, Dictionary<BoatPart, int>>();

        // Adds a part (two options, the first chosen) to a hull and records its stock choice of every part.
        public static BoatPart AddParts(GameObject hull)
        {
            var refs = hull.GetComponent<BoatRefs>();
            var parts = hull.GetComponent<BoatCustomParts>();
            var part = new GameObject("expansion part").AddComponent<BoatPart>();
            part.transform.SetParent(refs.boatModel ? refs.boatModel : hull.transform, false);
            part.partOptions = new BoatPartOption[2];
            for (int i = 0; i < 2; i++)
            {
                var option = new GameObject("expansion option " + i);
                option.transform.SetParent(part.transform, false);
                option.SetActive(i == 0);
                part.partOptions[i] = option.AddComponent<BoatPartOption>();
            }
            parts.availableParts.Add(part);
            if (!moddedBoats.Contains(parts)) moddedBoats.Add(parts);
            var stock = new Dictionary<BoatPart, int>();
            foreach (var p in parts.availableParts) stock[p] = p.activeOption;
            stockParts[refs] = stock;
            return part;
        }
    }
}
