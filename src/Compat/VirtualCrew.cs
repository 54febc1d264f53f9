using HarmonyLib;

namespace ShipwrightAndTransport.Compat
{
    // Part of the sailing transport, switched off: every entry point does nothing.
    internal static class VirtualCrew
    {
        internal static void Apply(Harmony harmony)
        {
        }
    }
}
