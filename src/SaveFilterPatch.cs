/*
 * Hides copies from the registry while DoSaveGame's enumerator runs and restores them afterwards.
 * The patch targets MoveNext, so Prefix and Finalizer wrap each step of the save coroutine and
 * pass the hidden state from one to the other.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ShipwrightAndTransport
{
    [HarmonyPatch]
    internal static class SaveFilterPatch
    {
        private static readonly AccessTools.FieldRef<SaveLoadManager, bool> Busy = BusyField();

        private static MethodBase TargetMethod()
        {
            return AccessTools.EnumeratorMoveNext(
                AccessTools.Method(typeof(SaveLoadManager), "DoSaveGame"));
        }

        private static AccessTools.FieldRef<SaveLoadManager, bool> BusyField()
        {
            try
            {
                return AccessTools.FieldRefAccess<SaveLoadManager, bool>("busy");
            }
            catch (Exception ex)
            {
                Log.Warn("Copies: SaveLoadManager.busy not found (" + ex.Message
                    + "); copies are hidden on every step of a save.");
                return null;
            }
        }

        internal static bool Writes(bool? busy)
        {
            // Only a known false skips hiding; true or an unknown state (null) both hide.
            return busy != false;
        }

        private static void Prefix(out object[] __state)
        {
            __state = null;
            try
            {
                var manager = SaveLoadManager.instance;
                // Busy state counts as unknown when the field lookup failed or there is no
                // manager.
                if (Writes(Busy == null || !manager ? (bool?)null : Busy(manager)))
                    __state = CopyEngine.HideFromSave();
            }
            catch (Exception ex)
            {
                Log.Error("Copies: hiding copies from the save failed: " + ex);
            }
        }

        private static Exception Finalizer(Exception __exception, object[] __state)
        {
            // Runs even when the step throws. Returning __exception unchanged rethrows it, and a
            // failed restore is only logged, so it never replaces that exception. __state is null
            // when nothing was hidden or Prefix failed.
            try
            {
                CopyEngine.RestoreAfterSave(__state);
            }
            catch (Exception ex)
            {
                Log.Error("Copies: restoring the registry after the save failed: " + ex);
            }
            return __exception;
        }
    }
}
