/*
 * Answers whether a ship carries a dinghy by reading the Dinghies mod's static list of davits
 * through reflection. The two fields are looked up once and cached, and without them every call
 * answers false.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport.Compat
{
    // Asks whether a ship carries a dinghy on its davits.
    internal static class Dinghies
    {
        static bool resolved;
        static FieldInfo list;
        static FieldInfo boat;

        // Reads Dinghies' list of davits in place; nothing goes onto it.
        internal static bool Stowed(PurchasableBoat ship)
        {
            if (!resolved)
            {
                // Set before the lookup, so a missing mod or type is not searched for again on
                // later calls.
                resolved = true;
                if (Mods.Installed(Mods.DinghiesGuid))
                {
                    var davits = Mods.TypeNamed("DinghiesScripts.Davits");
                    // nameof yields the strings "list" and "boat", the field names looked up on
                    // Davits.
                    list = davits != null ? AccessTools.Field(davits, nameof(list)) : null;
                    boat = davits != null ? AccessTools.Field(davits, nameof(boat)) : null;
                }
            }
            if (list == null || boat == null || !ship) return false;
            try
            {
                if (!(list.GetValue(null) is IList all)) return false;
                foreach (var item in all)
                {
                    var davits = item as Component;
                    var dinghy = davits ? boat.GetValue(davits) as GameObject : null;
                    if (!dinghy) continue;
                    // Any of three parent links counts: the davits or the dinghy under the ship,
                    // or the ship under the dinghy.
                    if (davits.transform.IsChildOf(ship.transform) || dinghy.transform.IsChildOf(ship.transform)
                        || ship.transform.IsChildOf(dinghy.transform))
                        return true;
                }
            }
            catch (Exception e) { Log.Warn("Reading Dinghies' davits failed: " + e.Message); }
            return false;
        }
    }
}
