// Stands in for SwappableStaysail: its plug-in and the sail maker's session, open while Active.
using BepInEx;

namespace SwappableStaysail
{
    [BepInPlugin("SwappableStaysail", "SwappableStaysail", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public static class SailmakerSession
    {
        // Set true when the player opens the sail maker, false when it closes.
        public static bool Active { get; set; }
    }
}
