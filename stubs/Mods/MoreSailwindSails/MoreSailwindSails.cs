// Stands in for MoreSailwindSails: its plug-in, the Fisherman's Stays it registers on a hull and the winch controls.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace MoreSailwindSails
{
    [BepInPlugin("MoreSailwindSails", "MoreSailwindSails", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
    }
}

namespace MoreSailwindSails.Controls
{
    // The winches the hull's stays are worked with.
    public class WinchControls : MonoBehaviour
    {
    }
}

namespace MoreSailwindSails.Stays.FishermansStay
{
    // One stay: the mast it is set on and the deck object the player works it from.
    public class FishermansStay
    {
        public Mast Mount;
        public GameObject WalkObject;
    }

    // The stays registered on a hull, the parts it added to the hull and the other objects it made.
    public class FishermansStayRegistry : MonoBehaviour
    {
        public List<FishermansStay> Stays = new List<FishermansStay>();
        public List<BoatPart> Parts = new List<BoatPart>();
        public List<GameObject> AuxiliaryObjects = new List<GameObject>();

        // Registers a Fisherman's Stay on a hull: a stay mast (a part of the hull) under its root,
        // its walk object on the deck, a block beside it, and the winch controls.
        public static FishermansStay Fit(GameObject hull)
        {
            var refs = hull.GetComponent<BoatRefs>();
            var registry = hull.GetComponent<FishermansStayRegistry>();
            if (!registry) registry = hull.AddComponent<FishermansStayRegistry>();
            var mastGo = Node("fishermans stay", hull.transform);
            var mast = mastGo.AddComponent<Mast>();
            mast.sails = new[] { Node("fishermans staysail", mastGo.transform) };
            var part = mastGo.AddComponent<BoatPart>();
            part.partOptions = new[] { mastGo.AddComponent<BoatPartOption>() };
            hull.GetComponent<BoatCustomParts>().availableParts.Add(part);
            refs.masts = (refs.masts ?? new Mast[0]).Concat(new[] { mast }).ToArray();
            var stay = new FishermansStay { Mount = mast, WalkObject = Node("fishermans stay walk", refs.walkCol) };
            registry.Stays.Add(stay);
            registry.Parts.Add(part);
            registry.AuxiliaryObjects.Add(Node("fishermans stay block", hull.transform));
            if (!hull.GetComponent<Controls.WinchControls>()) hull.AddComponent<Controls.WinchControls>();
            return stay;
        }

        static GameObject Node(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }
    }
}
