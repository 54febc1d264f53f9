using System;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport.Compat
{
    // Asks whether SwappableStaysail's sailmaker session is active. The check is behind a call
    // rather than written out here because this mod may not be installed at all.
    internal static class SwappableStaysail
    {
        static bool resolved;
        static Func<bool> active;

        internal static bool SailMakerOn
        {
            get
            {
                if (!resolved)
                {
                    // Looked up once. If the property is missing, not static or not a bool, the
                    // session always reads as inactive.
                    resolved = true;
                    var type = Mods.TypeNamed("SwappableStaysail.SailmakerSession");
                    var getter = type != null ? AccessTools.PropertyGetter(type, "Active") : null;
                    if (getter != null && getter.IsStatic && getter.ReturnType == typeof(bool))
                        active = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
                }
                // Any exception from the getter counts as inactive.
                try { return active != null && active.Invoke(); }
                catch { return false; }
            }
        }
    }
}
