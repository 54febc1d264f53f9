/*
 * Harmony patches on the game's Recovery class that keep the rescue away from ships the mod counts
 * as away. The prefix clears the last owned boat before RecoverPlayer uses it. The FindClosestBoat
 * postfix swaps an away result for the nearest ship that is not away, or for none.
 */
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Keeps the game's rescue from sending the player to a ship that is
    // stored or on its way.
    [HarmonyPatch(typeof(Recovery), "RecoverPlayer")]
    internal static class RecoveryStartPatch
    {
        private static void Prefix()
        {
            // Clears the reference before the game's own rescue logic reads it.
            if (GameState.lastOwnedBoat && Storage.IsAway(GameState.lastOwnedBoat))
            {
                GameState.lastOwnedBoat = null;
            }
        }
    }

    [HarmonyPatch(typeof(Recovery), "FindClosestBoat")]
    internal static class RecoveryClosestBoatPatch
    {
        // A ship that is away is swapped for the closest ship that is not.
        private static void Postfix(ref Transform __result)
        {
            if (__result && Storage.IsAway(__result))
            {
                __result = null;
                float best = float.MaxValue;
                // A candidate must be a saved object with extraSetting set and BoatRefs on it, and
                // it must not be away. Distance is measured from the observer.
                SaveableObject[] all = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
                if (all != null && Refs.observerMirror)
                {
                    foreach (SaveableObject candidate in all)
                    {
                        if (candidate && candidate.extraSetting && candidate.GetComponent<BoatRefs>()
                            && !Storage.IsAway(candidate.sceneIndex))
                        {
                            float dist = Vector3.Distance(candidate.transform.position, Refs.observerMirror.transform.position);
                            if (dist < best) { best = dist; __result = candidate.transform; }
                        }
                    }
                }
                // Every candidate was away, or there was no scene list or observer. The result
                // stays null and the game is told the boat counts as recovered.
                if (!__result)
                {
                    Log.Warn("Rescue: every ship is stored or on its way; the player is rescued without a ship.");
                    GameAccess.SetBoatRecovered();
                }
            }
        }
    }
}
