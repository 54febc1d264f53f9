// Stands in for TowableBoats: its plug-in, the towing set it puts on a hull and the set's cleat.
using BepInEx;
using UnityEngine;

namespace TowableBoats
{
    [BepInPlugin("TowableBoats", "TowableBoats", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    // A hull's towing set: its parts hang under the "towing set" child.
    public class TowingSet : MonoBehaviour
    {
        // Puts a towing set on a hull: a cleat that is the tow's mooring beside the hull's own mooring point.
        public static TowingSet Fit(GameObject hull)
        {
            var parts = new GameObject("towing set");
            parts.transform.SetParent(hull.transform, false);
            var cleat = new GameObject("towing cleat");
            cleat.transform.SetParent(parts.transform, false);
            cleat.AddComponent<GPButtonDockMooring>();
            cleat.AddComponent<TowingCleat>();
            return hull.AddComponent<TowingSet>();
        }
    }

    // A mooring point another boat's tow line is tied to.
    public class TowingCleat : GPButtonDockMooring
    {
    }
}
