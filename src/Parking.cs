/*
 * Lays stored ships out on one of two distant square grids of slots, and moves them to the other
 * grid when the player comes near. FreeSlot picks a slot number, and Unshifted and World turn a
 * field and a slot into a position. Tick polls every three seconds and starts SwitchFields.
 * SwitchFields flips State.Save.parkingField and teleports each slotted ship in turn. The
 * switching flag stops Tick from starting a second switch while one runs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Stable global parking fields map free slots to keep-alive positions.
    internal static class Parking
    {
        /// <summary>
        /// With 35 columns and a pitch of 200, a field spans 6800 units on each side.
        /// </summary>
        internal const int Columns = 35, SlotCount = 1225;        // 35 by 35
        internal const float Pitch = 200f;
        internal const float SwitchDistance = 5000f;
        private static float nextCheck;
        /// <summary>
        /// True while SwitchFields runs.
        /// </summary>
        private static bool switching;

        internal static Vector3 Unshifted(int field, int slot)
        {
            // Slots fill row by row. Slot 37 is column 2, row 1, which puts it at (-99400, 0,
            // 81200) in field 0. The main field grows towards -x and +z, and the backup field
            // towards +x and -z.
            int column = slot % Columns, row = slot / Columns;
            return field == 0
                ? new Vector3(-99000f - Pitch * column, 0f, 81000f + Pitch * row)
                : new Vector3(279000f + Pitch * column, 0f, -81000f - Pitch * row);
        }

        /// <summary>
        /// Returns the lowest slot no stored ship holds, or -1 when all 1225 are taken. Negative
        /// slots count as unparked.
        /// </summary>
        internal static int FreeSlot(IEnumerable<StoredShip> stored)
        {
            HashSet<int> taken = new HashSet<int>();
            foreach (StoredShip ship in stored)
            {
                if (ship.slot >= 0)
                {
                    taken.Add(ship.slot);
                }
            }
            for (int slot = 0; slot < SlotCount; slot++)
            {
                if (!taken.Contains(slot))
                {
                    return slot;
                }
            }
            return -1;
        }

        // Field positions follow the floating origin.
        internal static Vector3 Offset
        {
            get { return FloatingOriginManager.instance ? FloatingOriginManager.instance.outCurrentOffset : Vector3.zero; }
        }

        /// <summary>
        /// Adds the floating-origin offset, so the result is in the current world frame.
        /// </summary>
        internal static Vector3 World(int field, int slot) { return Unshifted(field, slot) + Offset; }

        internal static readonly Quaternion Heading = Quaternion.identity;

        internal static void Tick()
        {
            // Skips the check while a switch runs, outside play, while loading, or when the mod is
            // off.
            if (switching || Time.time < nextCheck || !GameState.playing || GameState.currentlyLoading || State.Off)
            {
                return;
            }
            nextCheck = Time.time + 3f;
            if (!Refs.observerMirror)
            {
                return;
            }
            // The observer's position is moved back into the unshifted frame to match Unshifted.
            Vector3 spot = Refs.observerMirror.transform.position - Offset;
            int field = State.Save.parkingField;
            foreach (StoredShip ship in State.Save.stored)
            {
                if (ship.slot < 0)
                {
                    continue;
                }
                Vector3 there = Unshifted(field, ship.slot);
                float dx = there.x - spot.x, dz = there.z - spot.z;
                // Only the horizontal distance counts, compared squared so no square root is
                // needed. One ship within 5000 units is enough to start a switch.
                if (dx * dx + dz * dz < SwitchDistance * SwitchDistance)
                {
                    Plugin.Instance.StartCoroutine(SwitchFields());
                    break;
                }
            }
        }

        private static IEnumerator SwitchFields()
        {
            switching = true;
            try
            {
                int field = 1 - State.Save.parkingField;
                State.Save.parkingField = field;          // new store-aways lay out this side from now
                Log.Info("The player came near the parking field: stored ships move to the "
                    + (field == 0 ? "main" : "backup") + " field.");
                // The loop runs over a copy, because the stored list may change between yields.
                foreach (StoredShip ship in new List<StoredShip>(State.Save.stored))
                {
                    if (ship.slot < 0)
                    {
                        continue;
                    }
                    PurchasableBoat boat = Ships.BoatOf(ship.saveIndex);
                    if (boat)
                    {
                        // Moves run one after another, each to completion before the next ship.
                        yield return Teleporter.Move(boat, World(field, ship.slot), Heading, false);
                    }
                }
            }
            finally { switching = false; }
        }
    }
}
