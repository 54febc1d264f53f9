/*
 * Wraps each enumerator that the shipyard's MoveShip returns, so only the newest move for a ship
 * keeps running. Wrap is not an iterator, so it claims the ship the moment it is called. It stores
 * a new number for the ship and returns Run. Run advances the game's move only while that number
 * is still the latest.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Abandons MoveShip continuations superseded by a newer admit/discharge.
    internal static class LatestMove
    {
        private static readonly Dictionary<int, int> latest = new Dictionary<int, int>();
        private static int count;

        internal static IEnumerator Wrap(IEnumerator move, int ship)
        {
            // Each wrap gets a unique number. A later wrap for the same ship overwrites the entry,
            // and the older Run stops at its next step without advancing its move again.
            int number = ++count;
            latest[ship] = number;
            return Run(move, ship, number);
        }

        private static IEnumerator Run(IEnumerator move, int ship, int number)
        {
            try
            {
                while (IsLatest(ship, number) && move.MoveNext())
                {
                    yield return move.Current;
                }
            }
            finally
            {
                // The entry is removed only if it is still this run's, so an older run that ends
                // cannot erase a newer one's claim.
                if (IsLatest(ship, number))
                {
                    latest.Remove(ship);
                }
            }
        }

        private static bool IsLatest(int ship, int number)
        {
            int held;
            return latest.TryGetValue(ship, out held) && held == number;
        }
    }

    [HarmonyPatch(typeof(Shipyard), "MoveShip")]
    internal static class MoveShipPatch
    {
        private static void Postfix(Transform ship, ref IEnumerator __result)
        {
            if (ship && __result != null)
            {
                // Ships are keyed by Unity instance ID, which is unique among live objects.
                __result = LatestMove.Wrap(__result, ship.GetInstanceID());
            }
        }
    }
}
