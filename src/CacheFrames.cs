namespace ShipwrightAndTransport
{
    internal static class CacheFrames
    {
        internal static int IndexOf(BoatLocalItems items)
        {
            SaveableObject saveable = items ? items.GetComponent<SaveableObject>() : null;
            // Returns 0 without items or a SaveableObject. Every method here treats an index of 0
            // or below as none.
            return saveable ? saveable.sceneIndex : 0;
        }

        internal static CacheFrame Of(int index)
        {
            return index <= 0 ? null : State.Save.cacheFrames.Find(f => f.saveIndex == index);
        }

        internal static void Packed(int index, UnityEngine.Quaternion rotation) { Set(index, true, rotation); }

        // Keeps a frame for a cache that holds items and drops it for one that does not.
        internal static void KeepIfPacked(int index, BoatLocalItems items, UnityEngine.Quaternion rotation)
        {
            if (index <= 0)
            {
                return;
            }
            bool holding = GameAccess.CacheHoldsItems(items);
            CacheFrame frame = Of(index);
            // A frame is added only when items are held and none exists. An existing frame keeps
            // its old rotation.
            if (frame != null && !holding)
            {
                State.Save.cacheFrames.Remove(frame);
            }
            else if (frame == null && holding)
            {
                Set(index, true, rotation);
            }
        }

        internal static void Forget(int index)
        {
            State.Save.cacheFrames.RemoveAll(f => f.saveIndex == index);
        }

        // Gives every stored ship, and every transport that is not a tow and has
        // no frame yet, a frame that is not known; returns how many were written.
        internal static int FromOlderSave()
        {
            int count = 0;
            foreach (StoredShip ship in State.Save.stored)
            {
                // Stored ships are always rewritten, and Set clears their old frame. Transports
                // get a frame only if they have none.
                Set(ship.saveIndex, false, UnityEngine.Quaternion.identity);
                count++;
            }
            foreach (TransportRecord record in State.Save.transports)
            {
                if (!record.tow && Of(record.saveIndex) == null)
                {
                    Set(record.saveIndex, false, UnityEngine.Quaternion.identity);
                    count++;
                }
            }
            return count;
        }

        // The item's rotation turned by how far the frame has turned since: now
        // times the old frame's inverse.
        internal static UnityEngine.Quaternion Turned(UnityEngine.Quaternion frame, UnityEngine.Quaternion now,
            UnityEngine.Quaternion item)
        {
            // Example: frame identity, now 90° about y; the item is turned 90° about y.
            return now * Conjugate(frame) * item;
        }

        internal static UnityEngine.Quaternion Conjugate(UnityEngine.Quaternion q)
        {
            // Equals the inverse only for a unit quaternion.
            return new UnityEngine.Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        private static void Set(int index, bool known, UnityEngine.Quaternion rotation)
        {
            if (index <= 0)
            {
                return;
            }
            // Forget first, so each index has at most one frame.
            Forget(index);
            State.Save.cacheFrames.Add(new CacheFrame { saveIndex = index, known = known,
                x = rotation.x, y = rotation.y, z = rotation.z, w = rotation.w });
        }
    }
}
