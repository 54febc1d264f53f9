// Stands in for Dinghies: its plug-in, the davits a ship carries a dinghy on, and the davits it gives hulls.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Dinghies
{
    [BepInPlugin("dinghyauthor.dinghies", "Dinghies", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // The davits models of the four hulls it fits, kept out of the scene as its assets.
        void Awake()
        {
            DinghiesPatches.brigAssets = Asset("brig");
            DinghiesPatches.sanbuqAssets = Asset("sanbuq");
            DinghiesPatches.junkAssets = Asset("junk");
            DinghiesPatches.jongAssets = Asset("jong");
        }

        static GameObject Asset(string name)
        {
            var go = new GameObject(name + " davits");
            go.SetActive(false);
            DontDestroyOnLoad(go);
            go.AddComponent<DinghiesScripts.Davits>();
            return go;
        }
    }

    public static class DinghiesPatches
    {
        public static GameObject brigAssets, sanbuqAssets, junkAssets, jongAssets;

        // Rigs a boat with the hull's davits.
        public static void AddDavitsOptions(GameObject boat, GameObject assets, string name)
        {
            var davits = Object.Instantiate(assets, boat.transform);
            davits.name = name + " davits";
            davits.SetActive(true);
        }
    }
}

namespace DinghiesScripts
{
    // Davits on a ship, with the dinghy hoisted on them (boat).
    public class Davits : MonoBehaviour
    {
        public static List<Davits> list = new List<Davits>();
        public GameObject boat;

        void Awake() => list.Add(this);
        void OnDestroy() => list.Remove(this);

        // The player hoists a dinghy onto the ship's davits (rigging plain davits when it has none).
        public static void Stow(GameObject ship, GameObject dinghy)
        {
            var davits = ship.GetComponentInChildren<Davits>(true);
            if (!davits)
            {
                var go = new GameObject("davits");
                go.transform.SetParent(ship.transform, false);
                davits = go.AddComponent<Davits>();
            }
            davits.boat = dinghy;
        }
    }
}
