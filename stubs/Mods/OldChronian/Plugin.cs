// Stands in for OldChronian: only its plug-in, whose presence makes Chronos a served shipyard.
using BepInEx;

namespace OldChronian
{
    [BepInPlugin("com.chronianauthor.OldChronian", "OldChronian", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}
