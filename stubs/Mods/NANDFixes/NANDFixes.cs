// Stands in for NANDFixes: its plug-in and the clipping-surface input it registers on a hull's "newMask".
using BepInEx;
using UnityEngine;

namespace NANDFixes
{
    [BepInPlugin("NANDFixes", "NANDFixes", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }

    public class RegisterClipSurfaceInput : MonoBehaviour
    {
        // Registers the hull's clipping mask ("newMask", made with the game's interior trigger when missing).
        public static RegisterClipSurfaceInput Fit(GameObject hull)
        {
            var mask = hull.transform.Find("newMask");
            if (!mask)
            {
                mask = new GameObject("newMask").transform;
                mask.SetParent(hull.transform, false);
                mask.gameObject.AddComponent<BoxCollider>().isTrigger = true;
                mask.gameObject.AddComponent<InteriorEffectsTrigger>();
            }
            return mask.gameObject.AddComponent<RegisterClipSurfaceInput>();
        }
    }
}
