/*
 * Holds a hull's scene objects, name, price, length and deck transform as plain data, with no
 * behaviour.
 */
using UnityEngine;

namespace ShipwrightAndTransport
{
    internal sealed class HullTemplate
    {
        internal int Hull;
        internal GameObject Root;
        internal string Name;
        internal int Price;
        internal float Length;
        internal Transform WalkColsRoot;
        internal Quaternion DeckRotation;
        internal Vector3 DeckScale;
    }
}
