using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport {
    /// A ship's packed (cached) items keep the rotation they were packed at. When the ship has
    /// turned since then, each item is turned by the same amount before the game spawns them,
    /// so the cargo comes back lying as it lay on the ship. A ship's packing frame is used once.
    [HarmonyPatch(typeof(BoatLocalItems), nameof(BoatLocalItems.SpawnCachedItems))]
    internal static class CacheTurnPatch {
        private static void Prefix(BoatLocalItems __instance) {
            try {
                int index = CacheFrames.IndexOf(__instance);
                CacheFrame frame = CacheFrames.Of(index);
                if (frame == null) {
                    return;
                }
                // The frame is forgotten before any other check, so a frame with no known
                // rotation, or a ship with nothing packed, still uses up its one frame and cannot
                // turn a later spawn.
                CacheFrames.Forget(index); // one boot, one frame
                List<SavePrefabData> cached = __instance.GetCachedItems();
                if (!frame.known || cached == null || cached.Count == 0) {
                    return;
                }
                // The packing rotation is kept as four separate floats and rebuilt here. The turn
                // is from that rotation to the ship's rotation now.
                Quaternion packed = new Quaternion(frame.x, frame.y, frame.z, frame.w);
                Quaternion live = __instance.transform.rotation;
                foreach (SavePrefabData item in cached) {
                    if (item != null) {
                        item.rotation = (SerializableQuaternion)CacheFrames.Turned(packed, live, (Quaternion)item.rotation);
                    }
                }
                Log.Info(Ships.NameOf(index) + ": its " + cached.Count.ToString() + " packed item(s) turned " + Quaternion.Angle(packed, live).ToString("F2") + " degrees with the ship since they were packed.");
            } catch (Exception e) {
                // A failure partway through can leave some items turned and others not.
                Log.Warn("Packed items' turn failed (" + e.Message + "); they come back as in vanilla.");
            }
        }
    }
}
