/*
 * Adjusts a hull template and its copies for other mods: TowableBoats, NANDFixes,
 * MoreSailwindSails, Dinghies and Shipyard Expansion. OnTemplate strips from the template what
 * those mods added to the original, BeforeActivation adds Dinghies' davits for the hulls in
 * DavitHulls, and AfterActivation registers the copy with Shipyard Expansion. Each step finds the
 * other mod's types and fields by name through Mods and AccessTools and catches its own
 * exceptions, logging a warning. Name-and-rank helpers map objects of the original to their places
 * in the template.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport.Compat
{
    // Other mods' additions to a hull that have to be removed from, or added to, a copy's template.
    internal static class ShipMods
    {
        /// <summary>
        /// The three strips are independent; each catches its own exceptions, so a failure in one
        /// still lets the next run.
        /// </summary>
        internal static void OnTemplate(GameObject template, GameObject original)
        {
            StripTowingSets(template);
            StripClipMaskTrigger(template);
            StripFishermansStays(template, original);
        }

        internal static void BeforeActivation(GameObject copy, int hull)
        {
            // Only hulls in DavitHulls get davits, and the name found there also selects the
            // Dinghies assets field.
            if (DavitHulls.TryGetValue(hull, out var name)) AddDavits(copy, name);
        }

        internal static void AfterActivation(GameObject copy, int hull)
        {
            RegisterWithShipyardExpansion(copy, hull);
        }

        // The copy gets the same davits Dinghies gives the hull it copies.
        static void AddDavits(GameObject copy, string name)
        {
            var patches = Mods.TypeNamed("Dinghies.DinghiesPatches");
            if (patches == null) return;
            try
            {
                var add = AccessTools.Method(patches, "AddDavitsOptions",
                    new[] { typeof(GameObject), typeof(GameObject), typeof(string) });
                // The assets are read from a static field named after the hull, for example "brig"
                // gives brigAssets.
                var assets = AccessTools.Field(patches, name + "Assets")?.GetValue(null) as GameObject;
                if (add == null || !assets) { Log.Warn("Dinghies: davits for copies are not available."); return; }
                add.Invoke(null, new object[] { copy, assets, name });
            }
            catch (Exception e) { Log.Warn("Dinghies: adding davits to a copy failed: " + e.Message); }
        }

        // Removes TowableBoats' towing sets from the template and keeps one GPButtonDockMooring
        // per node of the set's parts, the cleat's own where there is one.
        static void StripTowingSets(GameObject template)
        {
            var towingSet = Mods.TypeNamed("TowableBoats.TowingSet");
            if (towingSet == null) return;
            try
            {
                var cleatType = Mods.TypeNamed("TowableBoats.TowingCleat");
                foreach (var set in template.GetComponentsInChildren(towingSet, true))
                {
                    // The parts child is found before the set is destroyed, and its moorings are
                    // pruned after.
                    var parts = set.transform.Find("towing set");
                    UnityEngine.Object.DestroyImmediate(set);
                    if (!parts) continue;
                    foreach (var node in parts.GetComponentsInChildren<Transform>(true))
                    {
                        var moorings = node.GetComponents<GPButtonDockMooring>();
                        // Nodes with zero or one mooring are left as they are.
                        if (moorings.Length < 2) continue;
                        // With two moorings where the second is a TowingCleat, the cleat is kept
                        // and the first destroyed; with no cleat the first one stays.
                        var keep = Array.Find(moorings, b => cleatType != null && cleatType.IsInstanceOfType(b))
                            ?? moorings[0];
                        foreach (var behaviour in moorings)
                            if (behaviour != keep) UnityEngine.Object.DestroyImmediate(behaviour);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("TowableBoats: preparing a hull template failed; copies of it may not be admitted at a shipyard: " + e.Message);
            }
        }

        // Removes the interior trigger and its collider from the template's clipping mask, as
        // NANDFixes does on its own hulls.
        static void StripClipMaskTrigger(GameObject template)
        {
            int stripped = 0;
            try
            {
                foreach (var node in template.GetComponentsInChildren<Transform>(true))
                {
                    // Only a node named newMask that has an InteriorEffectsTrigger and a component
                    // named RegisterClipSurfaceInput is stripped; the latter is matched by short
                    // type name through HasComponent.
                    var trigger = node.name == "newMask" ? node.GetComponent<InteriorEffectsTrigger>() : null;
                    if (!trigger || !HasComponent(node, "RegisterClipSurfaceInput")) continue;
                    UnityEngine.Object.DestroyImmediate(trigger);
                    var collider = node.GetComponent<Collider>();
                    if (collider) UnityEngine.Object.DestroyImmediate(collider);
                    stripped++;
                }
            }
            catch (Exception e)
            {
                Log.Warn("NANDFixes: preparing the " + template.name + " template failed; its copies may have a second interior trigger: " + e.Message);
            }
            // The count is logged whenever something was stripped, even if the loop threw partway.
            if (stripped > 0)
                Log.Info("NANDFixes: the " + template.name + " template's clipping mask lost the interior trigger NANDFixes removes from its own (" + stripped + ").");
        }

        // MoreSailwindSails registers Fisherman's Stays on the original; the template loses the
        // parts and objects the original got, so its copies can register their own.
        static void StripFishermansStays(GameObject template, GameObject original)
        {
            var registry = Mods.TypeNamed("MoreSailwindSails.Stays.FishermansStay.FishermansStayRegistry");
            // Nothing happens unless the original has the registry component.
            var reg = registry != null && original ? original.GetComponent(registry) : null;
            if (!reg) return;
            int parts = 0, objects = 0, missing = 0;
            try
            {
                var stay = Mods.TypeNamed("MoreSailwindSails.Stays.FishermansStay.FishermansStay");
                var stays = AccessTools.Field(registry, "Stays")?.GetValue(reg) as IEnumerable;
                var all = AccessTools.Field(registry, "Parts")?.GetValue(reg) as IEnumerable;
                var aux = AccessTools.Field(registry, "AuxiliaryObjects")?.GetValue(reg) as IEnumerable<GameObject>;
                var mountField = stay != null ? AccessTools.Field(stay, "Mount") : null;
                var walkField = stay != null ? AccessTools.Field(stay, "WalkObject") : null;
                var root = original.GetComponent<BoatRefs>();
                var copyRoot = template.GetComponent<BoatRefs>();
                var custom = original.GetComponent<BoatCustomParts>();
                var copyCustom = template.GetComponent<BoatCustomParts>();
                // Any missing field, value or component aborts before the template is changed.
                if (stays == null || all == null || aux == null || mountField == null || walkField == null
                    || !root || !copyRoot || !custom || !copyCustom)
                {
                    Log.Warn("MoreSailwindSails changed; copies of " + template.name + " may not be admitted at a shipyard.");
                    return;
                }
                var indices = new List<int>();
                // Indices are taken in the original's list and removed from the template's, so
                // both lists must be in the same order; a part not found gives -1, which
                // RemoveAtIndices skips.
                foreach (BoatPart part in all)
                    indices.Add(custom.availableParts.IndexOf(part));
                parts = RemoveAtIndices(copyCustom.availableParts, indices);
                var stayObjects = new List<GameObject>(aux);
                foreach (var value in stays)
                {
                    // Each stay adds its mount mast and its walk object to the objects to remove,
                    // beside the registry's auxiliary objects.
                    var mast = mountField.GetValue(value) as Mast;
                    if (mast) stayObjects.Add(mast.gameObject);
                    var walk = walkField.GetValue(value) as GameObject;
                    // ReferenceEquals bypasses Unity's null check, so a destroyed walk object is
                    // still added; the !item test in the next loop skips it.
                    if (!ReferenceEquals(walk, null)) stayObjects.Add(walk);
                }
                var deck = CopyEngine.DeckOf(original);
                foreach (var item in stayObjects)
                {
                    if (!item) continue;
                    // The template's deck is taken as copyRoot.walkCol and paired with the
                    // original's deck from CopyEngine.DeckOf.
                    var counterpart = Counterpart(item.transform, original.transform, template.transform, deck, copyRoot.walkCol);
                    if (!counterpart)
                    {
                        // Objects that are not direct children of root or deck, or have no
                        // same-named counterpart, are only counted.
                        missing++;
                        continue;
                    }
                    var copyMast = counterpart.GetComponent<Mast>();
                    // The mast's slot in the template's masts array is set to null before
                    // destruction, so the array keeps no destroyed reference.
                    if (copyMast && copyRoot.masts != null)
                        for (int i = 0; i < copyRoot.masts.Length; i++)
                            if (copyRoot.masts[i] == copyMast) copyRoot.masts[i] = null;
                    UnityEngine.Object.DestroyImmediate(counterpart.gameObject);
                    objects++;
                }
                // The template's own registry and any WinchControls component go too; the original
                // keeps its own.
                UnityEngine.Object.DestroyImmediate(template.GetComponent(registry));
                var winchType = Mods.TypeNamed("MoreSailwindSails.Controls.WinchControls");
                var winch = winchType != null ? template.GetComponent(winchType) : null;
                if (winch) UnityEngine.Object.DestroyImmediate(winch);
            }
            catch (Exception e)
            {
                Log.Warn("MoreSailwindSails: preparing the " + template.name + " template failed; its copies may not be admitted at a shipyard: " + e);
                // Returning here skips the success log; the message includes the whole exception,
                // stack trace too.
                return;
            }
            Log.Info("MoreSailwindSails: the " + template.name + " template lost the Fisherman's Stays its original got (" + parts + " parts, " + objects + " objects"
                + (missing > 0 ? ", " + missing + " not found" : "") + "); its copies register their own.");
        }

        // The template's object in the same place as an object of the original: under the root
        // or the deck, by name and by its rank among siblings of the same name.
        static Transform Counterpart(Transform item, Transform originalRoot, Transform templateRoot,
            Transform originalDeck, Transform templateDeck)
        {
            var parent = item.parent;
            // Only direct children of the original's root or deck are mapped; anything deeper
            // returns null.
            var copyParent = parent == originalRoot ? templateRoot
                : parent && parent == originalDeck ? templateDeck : null;
            if (!copyParent) return null;
            // Example: an item that is the third child named Stay gets rank 2, and the result is
            // the third child named Stay under the template parent, wherever it sits.
            int index = NthWithName(Names(copyParent), item.name, SameNameRank(Names(parent), item.GetSiblingIndex()));
            return index < 0 ? null : copyParent.GetChild(index);
        }

        static List<string> Names(Transform parent)
        {
            var names = new List<string>(parent.childCount);
            foreach (Transform child in parent) names.Add(child.name);
            return names;
        }

        internal static int SameNameRank(IList<string> siblings, int index)
        {
            // Counts earlier siblings with the same name: for a, b, a, a and index 3 the rank is
            // 2.
            int rank = 0;
            for (int i = 0; i < index; i++)
                if (siblings[i] == siblings[index]) rank++;
            return rank;
        }

        internal static int NthWithName(IList<string> siblings, string name, int rank)
        {
            for (int i = 0; i < siblings.Count; i++)
                if (siblings[i] == name && rank-- == 0) return i;
            return -1;
        }

        internal static int RemoveAtIndices<T>(List<T> list, IEnumerable<int> indices)
        {
            // The set drops duplicates and sorts, and removing from the highest index down keeps
            // the lower ones valid. Example: five items and indices 3, -1, 1, 3 remove item 3 then
            // item 1, skip -1 and return 2.
            var sorted = new SortedSet<int>(indices);
            int removed = 0;
            foreach (var index in sorted.Reverse())
            {
                if (index < 0 || index >= list.Count) continue;
                list.RemoveAt(index);
                removed++;
            }
            return removed;
        }

        static bool HasComponent(Component on, string typeName)
        {
            foreach (var component in on.GetComponents<Component>())
                if (component && component.GetType().Name == typeName) return true;
            return false;
        }

        // Shipyard Expansion keeps its modded boats and their stock parts per boat; the copy is
        // added beside its original, with the stock parts mapped by their index.
        static void RegisterWithShipyardExpansion(GameObject copy, int hull)
        {
            var plugin = Mods.TypeNamed("ShipyardExpansion.Plugin");
            if (plugin == null) return;
            try
            {
                var original = Ships.OriginalBoat(hull);
                var originalParts = original ? original.GetComponent<BoatCustomParts>() : null;
                var copyParts = copy.GetComponent<BoatCustomParts>();
                if (!originalParts || !copyParts) return;
                var moddedBoats = AccessTools.Field(plugin, "moddedBoats")?.GetValue(null) as List<BoatCustomParts>;
                // The copy is listed only when its original is, and only once.
                if (moddedBoats != null && moddedBoats.Contains(originalParts) && !moddedBoats.Contains(copyParts))
                    moddedBoats.Add(copyParts);
                var stockParts = AccessTools.Field(plugin, "stockParts")?.GetValue(null)
                    as Dictionary<BoatRefs, Dictionary<BoatPart, int>>;
                var originalRefs = original.GetComponent<BoatRefs>();
                var copyRefs = copy.GetComponent<BoatRefs>();
                // Nothing is mapped if the original has no stock entry or the copy already has
                // one, so a second call changes nothing.
                if (stockParts == null || !originalRefs || !copyRefs
                    || !stockParts.TryGetValue(originalRefs, out var originalStock) || stockParts.ContainsKey(copyRefs))
                    return;
                var copyStock = new Dictionary<BoatPart, int>();
                foreach (var pair in originalStock)
                {
                    // Each stock part is found by its index in the original's list, and the part
                    // at that index in the copy takes its value; indices past the copy's list are
                    // dropped.
                    int index = originalParts.availableParts.IndexOf(pair.Key);
                    if (index >= 0 && index < copyParts.availableParts.Count)
                        copyStock[copyParts.availableParts[index]] = pair.Value;
                }
                stockParts[copyRefs] = copyStock;
            }
            catch (Exception e) { Log.Warn("Shipyard Expansion: registering a copy failed: " + e.Message); }
        }

        /// <summary>
        /// Hull indices that get davits, each mapped to the name used for the Dinghies assets field
        /// and passed to AddDavitsOptions.
        /// </summary>
        static readonly Dictionary<int, string> DavitHulls = new Dictionary<int, string>
        {
            { 50, "brig" }, { 20, "sanbuq" }, { 80, "junk" }, { 70, "jong" }
        };
    }
}
