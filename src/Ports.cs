/*
 * Finds the game's ports, skipping the development port and any destroyed entry, either the
 * nearest to a point or by exact name; both lookups walk All() and so share its filter.
 */
using System.Collections.Generic;

using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// The game's ports by what they're called.
    /// </summary>
    internal static class Ports
    {
        /// <summary>
        /// The development port, left out of every lookup.
        /// </summary>
        internal const int TestPort = 7;

        internal static IEnumerable<Port> All()
        {
            // With no port list, both lookups find nothing and return null.
            if (Port.ports == null) yield break;

            foreach (Port port in Port.ports)
            {
                if (port && port.portIndex != TestPort) yield return port;
            }
        }

        internal static Port Nearest(Vector3 position)
        {
            Port best = null;
            float bestSqr = float.MaxValue;

            foreach (Port port in All())
            {
                Vector3 offset = port.transform.position - position;
                // Squared distance on the ground plane only: height is ignored, and comparing
                // squares needs no square root.
                float sqr = offset.x * offset.x + offset.z * offset.z;

                // Strict less-than keeps the earlier port on a tie.
                if (sqr < bestSqr)
                {
                    best = port;
                    bestSqr = sqr;
                }
            }

            return best;
        }

        internal static Port ByName(string name)
        {
            foreach (Port port in All())
            {
                // Case-sensitive exact match; the first port so named wins.
                if (port.GetPortName() == name) return port;
            }

            return null;
        }
    }
}
