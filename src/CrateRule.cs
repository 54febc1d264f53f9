/*
 * Works out which owner applies to items that can be packed into crates, where an item's Crate
 * field names another item's Id. Owners resolves effective owners, InCrate and FilledCrates test
 * crate membership against a set of Ids, and LeavingParent picks a parent for an unowned item.
 */
using System;
using System.Collections.Generic;

namespace ShipwrightAndTransport
{
    internal static class CrateRule
    {
        internal struct Item
        {
            internal int Id;
            internal int Owner;
            internal int Crate;
            internal Item(int id, int owner, int crate) { Id = id; Owner = owner; Crate = crate; }
        }

        /// <summary>
        /// Two passes let a crate listed after its contents still be found, and a repeated Id keeps
        /// its last entry. Only one level is followed: item 5 in crate 3, where 3 has owner 7 and
        /// sits in crate 9 owned by 2, gets 7.
        /// </summary>
        internal static Dictionary<int, int> Owners(IList<Item> items)
        {
            var own = new Dictionary<int, int>();
            foreach (var item in items) own[item.Id] = item.Owner;
            var effective = new Dictionary<int, int>();
            foreach (var item in items)
            {
                int crateOwner;
                // A Crate of 0 or the item's own Id means no crate, and a crate missing from the
                // list leaves the item's own owner.
                effective[item.Id] = item.Crate != 0 && item.Crate != item.Id
                    && own.TryGetValue(item.Crate, out crateOwner)
                    ? crateOwner : item.Owner;
            }
            return effective;
        }

        internal static bool InCrate(Item item, ICollection<int> crates)
        {
            return item.Crate != 0 && item.Crate != item.Id && crates.Contains(item.Crate);
        }

        internal static HashSet<int> FilledCrates(ICollection<int> shipItems, IEnumerable<Item> items)
        {
            var filled = new HashSet<int>();
            foreach (var item in items)
                if (InCrate(item, shipItems)) filled.Add(item.Crate);
            return filled;
        }

        internal static int? LeavingParent(int parent, int owner, bool crateInWorld, int crateParent)
        {
            // Null when the item has an owner or its parent is below FirstIndex; otherwise
            // crateParent when the crate is in the world and 0 < crateParent < FirstIndex, else
            // -1.
            if (owner != 0 || parent < CopyEngine.FirstIndex) return null;
            return crateInWorld && crateParent > 0 && crateParent < CopyEngine.FirstIndex ? crateParent : -1;
        }
    }
}
