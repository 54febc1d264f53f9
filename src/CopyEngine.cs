/*
 * Makes extra, separately saved ships from the game's own hulls. CaptureTemplates clones each
 * vanilla hull once under an inactive holder. Spawn instantiates that template, moves its
 * saveables into the copy's block of ten indices, and wires up its deck, paint, horizon and splash
 * set. Around the game's save, HideFromSave swaps the save manager's lists for filtered ones and
 * CaptureForSave writes each built copy into its CopyRecord. RestoreAfterSave then puts the live
 * lists back, so every HideFromSave must be followed by it. After a load, RestoreAll rebuilds each
 * spawned copy and loads its state one frame later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using ShipwrightAndTransport.Compat;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Extra ships: owned copies of a hull, each built from a captured template of the hull and given its
    // own block of save indices above the game's own objects.
    internal static class CopyEngine
    {
        /// <summary>
        /// Copy k owns indices IndexOf(k) to IndexOf(k)+9. For example, k = 3 owns 1030..1039, and
        /// the hull's root saveable always sits at the block base.
        /// </summary>
        internal const int FirstIndex = 1000;
        internal const int BlockSize = 10;
        /// <summary>
        /// The last allowed copy, k = 103, owns 2030..2039, which still fits under RegistrySize.
        /// </summary>
        internal const int MaxCopies = 103;
        /// <summary>
        /// Upper bound, exclusive, for any index that InCopyBlock or IsCopyIndex accepts.
        /// </summary>
        internal const int RegistrySize = 2048;

        // One template per hull, kept under a holder that stays inactive.
        private static readonly Dictionary<int, HullTemplate> templates = new Dictionary<int, HullTemplate>();
        /// <summary>
        /// Destroyed and recreated by CaptureTemplates. Because it is inactive, nothing cloned
        /// under it runs Awake or Update.
        /// </summary>
        private static GameObject holder;

        // The live arrays while the save runs on the filtered ones, and which block owns each item.
        internal static SaveableObject[] RealObjects;
        /// <summary>
        /// These are non-null only between HideFromSave and RestoreAfterSave. In that window
        /// CaptureForSave reads them instead of the manager's filtered lists.
        /// </summary>
        internal static List<SaveablePrefab> RealPrefabs;
        /// <summary>
        /// The owner map built in HideFromSave, reused by CaptureForSave so both use the same
        /// item-to-block split.
        /// </summary>
        private static Dictionary<int, int> SaveOwners;

        // The hull's custom paint materials, given a per-copy instance at each spawn.
        private static readonly Type PaintType = typeof(SaveableObject).Assembly.GetType("BoatCustomColors");
        /// <summary>
        /// Collects the public instance Material fields whose names start with "painted". If the
        /// paint type is missing from the game assembly, the array is empty and OwnPaint does
        /// nothing.
        /// </summary>
        private static readonly FieldInfo[] PaintMaterials = PaintType == null ? new FieldInfo[0]
            : Array.FindAll(PaintType.GetFields(BindingFlags.Public | BindingFlags.Instance),
                f => f.FieldType == typeof(Material) && f.Name.StartsWith("painted", StringComparison.Ordinal));

        /// <summary>
        /// With k = 0 this gives 1000, which IsCopyIndex and InCopyBlock both reject because they
        /// start at FirstIndex + BlockSize.
        /// </summary>
        internal static int IndexOf(int k) => FirstIndex + BlockSize * k;

        /// <summary>
        /// True only for a block base. For example, 1040 is accepted, 1043 is inside a block but
        /// not its base, and 1005 is below the first block.
        /// </summary>
        internal static bool IsCopyIndex(int index) =>
            index >= FirstIndex + BlockSize && index < RegistrySize && (index - FirstIndex) % BlockSize == 0;

        /// <summary>
        /// Any index in any copy block, base or not, from 1010 up to 2047.
        /// </summary>
        internal static bool InCopyBlock(int index) => index >= FirstIndex + BlockSize && index < RegistrySize;

        /// <summary>
        /// Only a block base resolves; a member index such as 1034 returns null here, so use
        /// RecordOfBlock for that.
        /// </summary>
        internal static CopyRecord RecordOfIndex(int index)
        {
            if (!IsCopyIndex(index)) return null;
            return State.Save.copies.Find(c => IndexOf(c.k) == index);
        }

        /// <summary>
        /// Rounds down to the block base first: 1034 becomes 1000 + 34/10*10 = 1030, so the record
        /// with k = 3 is found.
        /// </summary>
        internal static CopyRecord RecordOfBlock(int index)
        {
            if (!InCopyBlock(index)) return null;
            return State.Save.copies.Find(c => IndexOf(c.k) == FirstIndex + (index - FirstIndex) / BlockSize * BlockSize);
        }

        /// <summary>
        /// The template's Root is checked with Unity's bool conversion, so a destroyed template
        /// counts as absent.
        /// </summary>
        internal static bool CanSpawn(CopyRecord copy) =>
            copy != null && templates.TryGetValue(copy.hull, out var t) && t.Root;

        /// <summary>
        /// Returns null both for an unknown hull and for a template whose root object has been
        /// destroyed.
        /// </summary>
        internal static HullTemplate Template(int hull)
        {
            templates.TryGetValue(hull, out var t);
            return t != null && t.Root ? t : null;
        }

        /// <summary>
        /// Clears the old templates before recapturing. A hull whose capture throws or comes back
        /// incomplete is left out, and Spawn then refuses to build it.
        /// </summary>
        internal static void CaptureTemplates()
        {
            templates.Clear();
            // Destroy is deferred to the end of the frame, so the old holder may briefly coexist
            // with the new one.
            if (holder) UnityEngine.Object.Destroy(holder);
            holder = new GameObject("Shipwright hull templates");
            holder.SetActive(false);
            foreach (int hull in ShipTypes.VanillaHulls)
            {
                try
                {
                    var t = Capture(hull);
                    if (t != null) templates[hull] = t;
                }
                catch (Exception e) { Log.Error($"Copies: capturing the template of hull {hull} failed: {e}"); }
            }
            Log.Info($"Copies: {templates.Count} of {ShipTypes.VanillaHulls.Length} hull templates captured.");
        }

        // The loaded boat with a hull's scene index: the registered one, else any scene object carrying
        // that index with a PurchasableBoat and BoatRefs.
        private static PurchasableBoat Original(int hull)
        {
            // The registered boat is preferred; the scene scan is only a fallback.
            var boat = Ships.BoatOf(hull);
            if (boat) return boat;
            // FindObjectsOfTypeAll also returns inactive objects and assets. The scene.IsValid
            // check below keeps only objects that live in a loaded scene.
            foreach (var s in Resources.FindObjectsOfTypeAll<SaveableObject>())
            {
                if (!s || s.sceneIndex != hull) continue;
                if (s.gameObject.scene.IsValid() && s.GetComponent<PurchasableBoat>() && s.GetComponent<BoatRefs>()) return s.GetComponent<PurchasableBoat>();
            }
            return null;
        }

        // A boat's walk deck: the one its BoatRefs names, else the one all its embark colliders agree on.
        internal static Transform DeckOf(GameObject boat)
        {
            if (!boat) return null;
            var refs = boat.GetComponent<BoatRefs>();
            var roots = new List<Transform>();
            // The true argument includes inactive children, so embark colliders that are switched
            // off still vote for the deck.
            foreach (var embark in boat.GetComponentsInChildren<BoatEmbarkCollider>(true))
                if (embark && embark.walkCollider) roots.Add(embark.walkCollider);
            return DeckRule(refs && refs.walkCol ? refs.walkCol : null, roots);
        }

        // The named deck wins; otherwise the embark decks must all be the same one, or there is none.
        internal static T DeckRule<T>(T refsDeck, IEnumerable<T> embarkDecks) where T : class
        {
            // When the BoatRefs deck is set, the embark colliders are never consulted.
            if (refsDeck != null) return refsDeck;
            T found = null;
            // Null entries are skipped. The first non-null deck is kept, and any later one that
            // differs makes the answer null. For example, decks A, A, B give null, decks A, null,
            // A give A, and no decks at all also give null.
            foreach (var deck in embarkDecks)
            {
                if (deck == null) continue;
                if (found == null) found = deck;
                else if (!found.Equals(deck)) return null;
            }
            return found;
        }

        private static HullTemplate Capture(int hull)
        {
            var boat = Original(hull);
            var refs = boat ? boat.GetComponent<BoatRefs>() : null;
            var walk = boat ? DeckOf(boat.gameObject) : null;
            // The template needs a BoatRefs with a model and a deck that DeckOf can find. Without
            // all three the hull is not copyable.
            if (!refs || !walk || !refs.boatModel)
            {
                Log.Warn($"Copies: hull {hull} was not found complete; it can't be copied.");
                return null;
            }
            // The deck and the mooring anchor are moved under the boat for the Instantiate, so the template
            // carries its own, and put back afterwards.
            var parent = walk.parent;
            var position = walk.localPosition;
            var scale = walk.localScale;
            var rotation = walk.localRotation;
            var ropes = boat ? boat.GetComponent<BoatMooringRopes>() : null;
            var anchor = ropes && ropes.anchor ? ropes.anchor.transform : null;
            var anchorParent = anchor ? anchor.parent : null;
            // worldPositionStays keeps the deck and anchor exactly where they are in the world.
            // Only their parent changes, so the clone gets them at the right pose relative to the
            // hull.
            walk.SetParent(boat.transform, true);
            if (anchor) anchor.SetParent(refs.boatModel, true);
            GameObject go;
            try
            {
                // With true, the clone keeps the original's world pose under the holder. Because
                // the holder is inactive, the clone does not run its scripts.
                go = UnityEngine.Object.Instantiate(boat.gameObject, holder.transform, true);
            }
            finally
            {
                // This runs even if Instantiate throws, so the original boat always gets its deck
                // and anchor back in their former place. The deck's local pose is reapplied after
                // reparenting with false.
                walk.SetParent(parent, false);
                walk.localPosition = position;
                walk.localRotation = rotation;
                walk.localScale = scale;
                if (anchor) anchor.SetParent(anchorParent, true);
            }
            // Deactivates the clone itself as well, so it stays inactive even if the holder's
            // state changes. Copies instantiated from it start inactive until Spawn turns them on.
            go.SetActive(false);
            // Drops Unity's "(Clone)" suffix, so the template carries the original's name.
            go.name = boat.gameObject.name;
            // A template whose BoatRefs names no deck gets the one its embark colliders agree on.
            var templateRefs = go.GetComponent<BoatRefs>();
            if (templateRefs && !templateRefs.walkCol)
            {
                templateRefs.walkCol = DeckOf(go);
                Log.Info($"Copies: the {go.name} template's BoatRefs had no deck; given its own from its embark colliders ({(templateRefs.walkCol ? templateRefs.walkCol.name : "none")}).");
            }
            // The mooring joints point at the world's own moorings; a copy does not share them.
            var templateRopes = go.GetComponent<BoatMooringRopes>();
            if (templateRopes) { templateRopes.mooringFront = null; templateRopes.mooringBack = null; }
            // Bare "trapdoor" colliders (a transform and the collider only) are removed from the template's deck.
            if (templateRefs && templateRefs.walkCol)
            {
                // A collider counts as bare only when its object has exactly two components, the
                // Transform and the BoxCollider itself. DestroyImmediate removes it from the
                // template right away, before any copy is made from it.
                foreach (var col in templateRefs.walkCol.GetComponentsInChildren<BoxCollider>(true))
                    if (col && col.gameObject.name == "trapdoor" && col.GetComponents<Component>().Length == 2)
                        UnityEngine.Object.DestroyImmediate(col.gameObject);
            }
            ShipMods.OnTemplate(go, boat.gameObject);
            // WalkColsRoot, DeckRotation and DeckScale come from the original deck's former parent
            // and local pose. PlaceDeck uses them to put each copy's deck beside the original's.
            return new HullTemplate
            {
                Hull = hull, Root = go, Name = boat.gameObject.name, Price = boat.price,
                Length = Storage.LengthOf(boat, hull),
                WalkColsRoot = parent, DeckRotation = rotation, DeckScale = scale,
            };
        }

        /// <summary>
        /// Each painted material is replaced by a new Material built from the current one. Later
        /// paint changes on this copy then do not reach the template or other copies that shared
        /// the same instance.
        /// </summary>
        private static void OwnPaint(GameObject go)
        {
            if (PaintType == null) return;
            var paint = go.GetComponent(PaintType);
            if (!paint) return;
            foreach (var field in PaintMaterials)
            {
                var m = field.GetValue(paint) as Material;
                // The first check is a plain C# null check; the second is Unity's check for a
                // destroyed object.
                if (m != null && m) field.SetValue(paint, new Material(m));
            }
        }

        // The copy's deck goes beside the hull's own, spaced along its axis until its colliders overlap no other.
        private static void PlaceDeck(Transform deck, HullTemplate template, int k)
        {
            // false keeps the local values, which are then overwritten from the template so every
            // copy's deck has the original deck's rotation and scale.
            deck.SetParent(template.WalkColsRoot, false);
            deck.localRotation = template.DeckRotation;
            deck.localScale = template.DeckScale;
            // The first try is at 250 + 150k along local z. For k = 2 that is 550, then 700, 850
            // and so on, for up to 40 tries. If every try overlaps, the deck stays at the last
            // offset tried.
            const float spacing = 150f, north = 250f;
            var offset = north + spacing * k;
            for (int step = 0; step < 40; step++)
            {
                deck.localPosition = new Vector3(0f, 0f, offset);
                if (!Overlaps(deck)) return;
                offset += spacing;
            }
            Log.Warn("Copies: no free spot found for a deck; it may overlap another.");
        }

        /// <summary>
        /// Only decks under the same parent are compared, so decks elsewhere in the scene are never
        /// checked.
        /// </summary>
        private static bool Overlaps(Transform deck)
        {
            var siblings = deck.parent;
            if (!siblings) return false;
            var mine = ColliderBounds(deck);
            // A deck with no enabled colliders counts as never overlapping, so PlaceDeck keeps the
            // first spot for it.
            if (mine == null) return false;
            foreach (Transform other in siblings)
            {
                if (other == deck) continue;
                var bounds = ColliderBounds(other);
                if (bounds != null && bounds.Value.Intersects(mine.Value)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the union of the world bounds of the enabled colliders on active objects, or
        /// null when there are none.
        /// </summary>
        private static Bounds? ColliderBounds(Transform t)
        {
            Bounds? total = null;
            foreach (var col in t.GetComponentsInChildren<Collider>())
            {
                // GetComponentsInChildren without true already skips inactive objects; this line
                // also skips disabled colliders on active ones.
                if (!col.enabled) continue;
                if (total == null) total = col.bounds;
                else
                {
                    var b = total.Value;
                    b.Encapsulate(col.bounds);
                    total = b;
                }
            }
            return total;
        }

        // Adds the copy's horizon to the performance switcher and its splash set to the camera's sets.
        private static void Register(GameObject go)
        {
            // Each array is replaced by a copy one element longer rather than changed in place.
            // The membership checks make a second call for the same copy a no-op.
            var switcher = UnityEngine.Object.FindObjectOfType<BoatHorizonPerformanceSwitcher>();
            var horizon = FindHorizon(go);
            if (switcher && horizon && switcher.horizons != null && Array.IndexOf(switcher.horizons, horizon) < 0)
            {
                var list = new BoatHorizon[switcher.horizons.Length + 1];
                switcher.horizons.CopyTo(list, 0);
                list[list.Length - 1] = horizon;
                switcher.horizons = list;
            }
            try
            {
                var cam = BoatCamera.instance;
                // The camera's splashAnimSets is read and written through reflection. A failure
                // there is caught and logged, and the horizon registration above still stands.
                var setsField = AccessTools.Field(typeof(BoatCamera), "splashAnimSets");
                var set = go.transform.Find("anim splash set");
                if (!cam || setsField == null || !set) return;
                // The pattern match also rejects a null or wrongly typed field value.
                if (!(setsField.GetValue(cam) is Transform[] sets) || Array.IndexOf(sets, set) >= 0) return;
                var list = new Transform[sets.Length + 1];
                sets.CopyTo(list, 0);
                list[list.Length - 1] = set;
                setsField.SetValue(cam, list);
            }
            catch (Exception e) { Log.Warn($"Copies: the splash set was not registered: {e.Message}"); }
        }

        // The boat's own horizon: a direct child only.
        private static BoatHorizon FindHorizon(GameObject go)
        {
            foreach (var h in go.GetComponentsInChildren<BoatHorizon>(true))
                if (h.transform.parent == go.transform) return h;
            return null;
        }

        /// <summary>
        /// The boat is switched off and its block cleared, but its GameObject is not destroyed.
        /// Without a record in State.Save.copies, neither CaptureForSave nor RestoreAll touches it
        /// again.
        /// </summary>
        internal static void Retire(CopyRecord copy, string why = "sold")
        {
            if (copy == null) return;
            // The record is removed first, so a later save already leaves this copy out even if
            // the boat lookup below finds nothing.
            State.Save.copies.Remove(copy);
            int index = IndexOf(copy.k);
            CacheFrames.Forget(index);
            var boat = Ships.BoatOf(index);
            if (boat)
            {
                var go = boat.gameObject;
                var switcher = UnityEngine.Object.FindObjectOfType<BoatHorizonPerformanceSwitcher>();
                var horizon = FindHorizon(go);
                if (switcher && horizon && switcher.horizons != null && Array.IndexOf(switcher.horizons, horizon) >= 0)
                    switcher.horizons = Array.FindAll(switcher.horizons, h => h != horizon);
                // The deck and the mooring anchor are switched off where they are.
                var refs = go.GetComponent<BoatRefs>();
                // The deck and anchor are switched off separately because the template capture
                // moved them outside the hull's own hierarchy. Deactivating the hull alone would
                // leave them active.
                if (refs && refs.walkCol) refs.walkCol.gameObject.SetActive(false);
                var ropes = go.GetComponent<BoatMooringRopes>();
                if (ropes && ropes.anchor) ropes.anchor.gameObject.SetActive(false);
                var saveable = go.GetComponent<SaveableObject>();
                if (saveable) saveable.extraSetting = false;
                go.SetActive(false);
            }
            // Nulling the whole block in the live list means the save and the GetObject lookups no
            // longer see the copy's saveables. The Length bound keeps a short list from being
            // overrun.
            var current = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
            if (current != null)
                for (int i = index; i < index + BlockSize && i < current.Length; i++) current[i] = null;
            Log.Info($"Copies: copy {copy.k} (hull {copy.hull}) {why}" + (boat ? "; switched off where it lay, gone from the next load." : "; it was never built."));
        }

        /// <summary>
        /// nextCopy only grows here, so this method never hands out the same k twice. Once it
        /// passes MaxCopies, every call returns null and nothing is recorded.
        /// </summary>
        internal static CopyRecord NewRecord(int hull)
        {
            int k = State.Save.nextCopy;
            if (k > MaxCopies) return null;
            State.Save.nextCopy = k + 1;
            var copy = new CopyRecord { k = k, hull = hull };
            State.Save.copies.Add(copy);
            return copy;
        }

        // The base of an index's block; 0 for anything below the copies.
        internal static int BlockOfParent(int parent) =>
            parent < FirstIndex ? 0 : FirstIndex + (parent - FirstIndex) / BlockSize * BlockSize;

        // The block each item belongs to, following the crates it sits in.
        private static Dictionary<int, int> ItemOwners(SaveableObject[] objects, List<SaveablePrefab> prefabs)
        {
            // Each item is paired with the block of its parent, where BlockOfParent maps 1037 to
            // 1030 and anything below 1000 to 0. The result keeps CrateRule.Owners' map as it is,
            // keyed by instance id, which is the key OwnerOf looks up.
            var items = new List<CrateRule.Item>(prefabs.Count);
            foreach (var p in prefabs)
                if (p) items.Add(new CrateRule.Item(p.instanceId, BlockOfParent(p.GetParentObject()), p.currentCrateId));
            for (int s = 0; s < objects.Length; s++)
            {
                // Cached local items sit on saveable slot s, so their parent block is taken from
                // that slot index.
                var local = objects[s] ? objects[s].localItems : null;
                if (!local || !local.HasLocalItems()) continue;
                foreach (var d in local.GetCachedItems())
                    if (d != null) items.Add(new CrateRule.Item(d.instanceId, BlockOfParent(s), d.crateId));
            }
            return CrateRule.Owners(items);
        }

        // An item's ship: its saved slot, through the overrides — else its own block.
        private static int OwnerOf(Dictionary<int, int> owners, SaveablePrefab prefab) =>
            owners.TryGetValue(prefab.instanceId, out var owner) ? owner : BlockOfParent(prefab.GetParentObject());

        // Swaps the save manager's lists for ones without the copies' objects and items for the game's
        // save; RestoreAfterSave puts the live lists back.
        internal static object[] HideFromSave()
        {
            // With no copies this returns null, which RestoreAfterSave treats as nothing to undo,
            // and the game's lists stay untouched.
            var manager = SaveLoadManager.instance;
            if (!manager || State.Save.copies.Count == 0) return null;
            var objects = (SaveableObject[])CurrentObjects.GetValue(manager);
            var prefabs = (List<SaveablePrefab>)CurrentPrefabs.GetValue(manager);
            var filteredObjects = (SaveableObject[])objects.Clone();
            // Every index from FirstIndex up is nulled in the clone, not just copy blocks. The
            // live array itself is left whole.
            for (int i = FirstIndex; i < filteredObjects.Length; i++) filteredObjects[i] = null;
            // Owners are computed before LeaveForTheirCrates moves anything, and the same map then
            // decides which prefabs the game's save keeps.
            var owners = ItemOwners(objects, prefabs);
            LeaveForTheirCrates(prefabs, owners);
            var filteredPrefabs = new List<SaveablePrefab>(prefabs.Count);
            foreach (var p in prefabs)
                if (!p || OwnerOf(owners, p) == 0) filteredPrefabs.Add(p);
            RealObjects = objects;
            RealPrefabs = prefabs;
            SaveOwners = owners;
            CurrentObjects.SetValue(manager, filteredObjects);
            CurrentPrefabs.SetValue(manager, filteredPrefabs);
            // The caller must hand this array unchanged to RestoreAfterSave; element 0 is the live
            // objects and element 1 the live prefabs.
            return new object[] { objects, prefabs };
        }

        // Items parented to a copy but owned by no copy through their crates leave the copy before the save.
        private static void LeaveForTheirCrates(List<SaveablePrefab> prefabs, Dictionary<int, int> owners)
        {
            // Only items parented at or above FirstIndex whose owner is 0 are candidates. Moves
            // are gathered first and applied afterwards, so the prefab list is not changed during
            // the loop.
            var moves = new List<KeyValuePair<SaveablePrefab, int>>();
            Dictionary<int, SaveablePrefab> byId = null;
            foreach (var p in prefabs)
            {
                if (!p || p.GetParentObject() < FirstIndex || OwnerOf(owners, p) != 0) continue;
                // The id lookup is built lazily, on the first candidate, and then reused.
                if (byId == null)
                {
                    byId = new Dictionary<int, SaveablePrefab>();
                    foreach (var q in prefabs)
                        if (q) byId[q.instanceId] = q;
                }
                SaveablePrefab crate = null;
                // A crate counts only if the item has a crate id other than 0 and other than its
                // own id, and that crate is found and still alive.
                var crateInWorld = p.currentCrateId != 0 && p.currentCrateId != p.instanceId && byId.TryGetValue(p.currentCrateId, out crate) && crate;
                // A null result means the item stays where it is. Otherwise the value is its new
                // parent, where 0 or below means the world.
                var newParent = CrateRule.LeavingParent(p.GetParentObject(), 0, crateInWorld, crateInWorld ? crate.GetParentObject() : 0);
                if (newParent.HasValue) moves.Add(new KeyValuePair<SaveablePrefab, int>(p, newParent.Value));
            }
            if (moves.Count == 0) return;
            var names = new List<string>();
            foreach (var m in moves)
            {
                names.Add($"{m.Key.name} (off {Ships.NameOf(BlockOfParent(m.Key.GetParentObject()))}, now {(m.Value > 0 ? "aboard " + m.Value : "in the world")})");
                GameAccess.LeaveShip(m.Key, m.Value);
            }
            Log.Info($"Copies: {moves.Count} item(s) in crates off a copy left it before the save, as at a store: {string.Join(", ", names.ToArray())}.");
        }

        /// <summary>
        /// Restores the live lists and clears the save-window fields, so CaptureForSave goes back
        /// to reading the manager's own lists.
        /// </summary>
        internal static void RestoreAfterSave(object[] state)
        {
            if (state == null) return;
            var manager = SaveLoadManager.instance;
            if (manager)
            {
                CurrentObjects.SetValue(manager, state[0]);
                CurrentPrefabs.SetValue(manager, state[1]);
            }
            RealObjects = null;
            RealPrefabs = null;
            SaveOwners = null;
        }

        // Writes each built copy's objects and items into its record.
        internal static void CaptureForSave()
        {
            // Outside a save window, when RealObjects is null, the manager's current lists are
            // used instead.
            var objects = RealObjects ?? (SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null);
            var prefabs = RealPrefabs ?? (SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null);
            if (objects == null || prefabs == null) return;
            // Positions are stored relative to the floating origin; RestoreAll adds the offset
            // back when it spawns the copy.
            var offset = FloatingOriginManager.instance ? FloatingOriginManager.instance.outCurrentOffset : Vector3.zero;
            var manager = SaveLoadManager.instance;
            // While the save's filtered list is in place, the live one is put back for the duration.
            var filtered = RealObjects != null && manager ? CurrentObjects.GetValue(manager) : null;
            if (filtered != null) CurrentObjects.SetValue(manager, RealObjects);
            try
            {
                // Inside a save window the map from HideFromSave is reused; otherwise the owners
                // are recomputed from the lists read above.
                var owners = RealObjects != null && SaveOwners != null ? SaveOwners : ItemOwners(objects, prefabs);
                foreach (var copy in State.Save.copies)
                {
                    if (!copy.spawned) continue;
                    int index = IndexOf(copy.k);
                    // A copy is skipped when its block does not fit in the array or its root slot
                    // is empty. Its record then keeps its previous strings.
                    if (index + BlockSize > objects.Length || !objects[index]) continue;
                    try
                    {
                        var data = new List<SaveObjectData>();
                        for (int i = index; i < index + BlockSize; i++)
                            if (objects[i]) data.Add(ObjectData(objects[i], offset));
                        var items = new List<SavePrefabData>();
                        int foreign = 0;
                        foreach (var p in prefabs)
                        {
                            // Items go to the copy that owns them through its crates, even if
                            // their parent lies in another block. Those are the ones counted as
                            // foreign below.
                            if (!p || OwnerOf(owners, p) != index) continue;
                            items.Add(p.PrepareSaveData());
                            if (BlockOfParent(p.GetParentObject()) != index) foreign++;
                        }
                        if (foreign > 0) Log.Debug($"Copies: copy {copy.k} keeps {foreign} items in its crates that aren't counted aboard it.");
                        var local = objects[index].localItems;
                        if (local && local.HasLocalItems()) items.AddRange(local.GetCachedItems());
                        // Both strings are replaced only after the whole copy has been gathered,
                        // so a failure partway keeps the old pair intact.
                        copy.objects = Encode(data.ToArray());
                        copy.items = Encode(items.ToArray());
                    }
                    catch (Exception e) { Log.Error($"Copies: saving copy {copy.k} failed (its last saved state stays): {e}"); }
                }
            }
            finally
            {
                if (filtered != null) CurrentObjects.SetValue(manager, filtered);
            }
        }

        // A saveable's save data, built the way the game builds it, relative to the floating origin.
        private static SaveObjectData ObjectData(SaveableObject saveable, Vector3 offset)
        {
            // Each texture is stored as PNG bytes; unset dirt slots stay null inside the array.
            var texture = saveable.extraTexture ? ImageConversion.EncodeToPNG(saveable.extraTexture) : null;
            byte[][] dirt = null;
            if (ExtraDirt != null && ExtraDirt.GetValue(saveable) is Texture2D[] textures)
            {
                dirt = new byte[textures.Length][];
                for (int i = 0; i < textures.Length; i++)
                    if (textures[i]) dirt[i] = ImageConversion.EncodeToPNG(textures[i]);
            }
            var customization = saveable.customization ? saveable.customization.GetData() : null;
            var sinkRotation = default(Quaternion);
            // The damage and anchor state is written into the saveable's own extra fields before
            // they are read into the argument list below.
            if (saveable.damage)
            {
                saveable.extraValue = saveable.damage.waterLevel;
                saveable.extraValue1 = saveable.damage.hullDamage;
                saveable.extraValue2 = saveable.damage.oakum;
                sinkRotation = saveable.damage.GetSinkRotation();
            }
            if (saveable.anchor)
            {
                saveable.extraSetting = saveable.anchor.IsSet();
                saveable.extraValue = saveable.anchor.GetRopeLength();
            }
            // Both argument lists match the constructor's order. The dirt array is added only when
            // the constructor takes 11 parameters.
            var args = ConstructorTakesExtraDirt
                ? new object[] { saveable.transform.position - offset, saveable.transform.rotation, sinkRotation, saveable.sceneIndex, saveable.extraSetting, saveable.extraValue, saveable.extraValue1, saveable.extraValue2, texture, dirt, customization }
                : new object[] { saveable.transform.position - offset, saveable.transform.rotation, sinkRotation, saveable.sceneIndex, saveable.extraSetting, saveable.extraValue, saveable.extraValue1, saveable.extraValue2, texture, customization };
            return (SaveObjectData)ObjectDataConstructor.Invoke(args);
        }

        // Called once after the game has loaded the save: each copy that was built is rebuilt from its record.
        internal static void RestoreAll()
        {
            // Each copy's spawned flag is cleared before the attempt, and only a successful Spawn
            // sets it again. Failures set it back to true, so the copy keeps its saved strings for
            // the next save.
            foreach (var copy in State.Save.copies)
            {
                if (!copy.spawned) continue;
                copy.spawned = false;
                try
                {
                    var data = Decode<SaveObjectData[]>(copy.objects);
                    var items = Decode<SavePrefabData[]>(copy.items);
                    int index = IndexOf(copy.k);
                    SaveObjectData own = null;
                    if (data != null)
                        foreach (var d in data) if (d.sceneIndex == index) own = d;
                    // Without the hull's own entry, spawned stays false and the copy goes to
                    // storage instead of the sea.
                    if (own == null) { BackToStorage(copy); continue; }
                    var offset = FloatingOriginManager.instance ? FloatingOriginManager.instance.outCurrentOffset : Vector3.zero;
                    var boat = Spawn(copy, (Vector3)own.position + offset, (Quaternion)own.rotation, fresh: false);
                    if (!boat) { copy.spawned = true; continue; }
                    // The coroutine runs on the plugin's MonoBehaviour and loads the saved state
                    // one frame after the spawn.
                    Plugin.Instance.StartCoroutine(LoadAfterStart(copy, boat, data, items));
                }
                catch (Exception e) { copy.spawned = true; Log.Error($"Copies: restoring copy {copy.k} failed (its saved state is kept): {e}"); }
            }
        }

        // A copy without saved state is put into storage at the yard that builds its hull.
        private static void BackToStorage(CopyRecord copy)
        {
            // The strings are emptied, so Decode returns null for them until the copy is saved
            // again.
            int index = IndexOf(copy.k);
            copy.objects = "";
            copy.items = "";
            CacheFrames.Forget(index);
            var kept = Storage.RecordOf(index);
            // An existing stored record is reused; otherwise one is made. Without a template, the
            // length defaults to 10.
            if (kept == null)
            {
                var template = Template(copy.hull);
                kept = new StoredShip
                {
                    saveIndex = index, shipyard = BuildingYard(copy.hull),
                    dayStored = GameClock.Day, lengthM = template != null ? template.Length : 10f,
                    feeUnits = Fees.DailyUnits(Orders.Price(copy.hull)),
                };
                State.Save.stored.Add(kept);
            }
            // Whether reused or new, the record is reset to slot -1 with no cargo and zero mass.
            kept.slot = -1;
            kept.cargoUnits = 0;
            kept.massLb = kept.cargoLb = 0f;
            Log.Warn($"Copies: {Ships.NameOf(index)} (copy {copy.k}) has no saved state; it is stored at {kept.shipyard} as a new ship of its hull, built at its next take-out.");
        }

        // The yard that builds a hull; with an unknown hull, the first yard.
        internal static string BuildingYard(int hull)
        {
            // The first yard whose Builds list contains the hull wins, so table order decides
            // between two yards that build the same hull.
            foreach (var yard in Shipyards.Table)
                if (Array.IndexOf(yard.Builds, hull) >= 0) return yard.Name;
            return Shipyards.Table[0].Name;
        }

        // One frame after the spawn, the copy's saved objects and items are loaded onto it.
        private static IEnumerator LoadAfterStart(CopyRecord copy, PurchasableBoat boat, SaveObjectData[] data, SavePrefabData[] items)
        {
            // Waiting one frame lets the newly activated copy finish its startup before saved
            // values are applied over it.
            yield return null;
            if (!boat) { Log.Error($"Copies: copy {copy.k} was gone before its state was loaded."); yield break; }
            foreach (var d in data)
            {
                // Objects are found by the scene indices that Spawn gave them. An index with no
                // live object is skipped, and each load failure is logged without stopping the
                // rest.
                var s = SaveLoadManager.instance.GetObject(d.sceneIndex);
                if (!s) continue;
                try { s.Load(d); }
                catch (Exception e) { Log.Error($"Copies: loading {s.name} ({d.sceneIndex}) of copy {copy.k} failed: {e}"); }
            }
            var local = boat.GetComponent<BoatLocalItems>();
            if (items != null && local)
                foreach (var d in items) local.AddCachedItemFromSaveData(d);
            EconomyOverhaul.HandBackIfSeized(boat);
        }

        // Builds a copy from its hull's template at the given place.
        internal static PurchasableBoat Spawn(CopyRecord copy, Vector3 position, Quaternion rotation, bool fresh = true)
        {
            // Returns null both for a missing template and for a failed build; copy.spawned is set
            // only on success.
            var template = Template(copy.hull);
            if (template == null)
            {
                Log.Error($"Copies: no template for hull {copy.hull}; copy {copy.k} can't be built.");
                return null;
            }
            int index = IndexOf(copy.k);
            GameObject go = null;
            try
            {
                // Because the template is inactive, the clone starts inactive too. Renumbering,
                // paint and ShipMods.BeforeActivation therefore all happen before any of its
                // scripts wake.
                go = UnityEngine.Object.Instantiate(template.Root, Refs.shiftingWorld ? Refs.shiftingWorld : null, false);
                go.name = template.Name + "(Clone)";
                go.transform.position = position;
                go.transform.rotation = rotation;
                // Each saveable takes its offset from the hull in the copy's block; others get 5..8 in
                // hierarchy order, the rest share 8.
                int next = index + 5;
                foreach (var s in go.GetComponentsInChildren<SaveableObject>(true))
                {
                    int o = s.sceneIndex - copy.hull;
                    // For example, with hull 20 and index 1020, a saveable at 23 gets 1023.
                    // Saveables outside 20..29 get 1025, 1026, 1027 and 1028 in hierarchy order,
                    // and any further ones all get 1028.
                    s.sceneIndex = o >= 0 && o < BlockSize ? index + o
                        : (next < index + 9 ? next++ : index + 8);
                }
                var saveable = go.GetComponent<SaveableObject>();
                // The root is forced to the block base whatever the mapping above gave it.
                // extraSetting true is what Retire later turns off.
                saveable.sceneIndex = index;
                saveable.extraSetting = true;
                OwnPaint(go);
                ShipMods.BeforeActivation(go, copy.hull);
                go.SetActive(true);
                var refs = go.GetComponent<BoatRefs>();
                // The deck is placed only after activation, so Overlaps can see its colliders
                // enabled.
                if (refs && refs.walkCol) PlaceDeck(refs.walkCol, template, copy.k);
                // The deck's bilge pumps work on the copy's own damage.
                var damage = go.GetComponent<BoatDamage>();
                if (refs && refs.walkCol && damage)
                    foreach (var pump in refs.walkCol.GetComponentsInChildren<BilgePump>(true))
                        pump.damage = damage;
                Register(go);
                ShipMods.AfterActivation(go, copy.hull);
                var boat = go.GetComponent<PurchasableBoat>();
                var ui = GameAccess.Get<GameObject>(boat, "purchaseUI");
                if (ui) ui.SetActive(false);
                // Only a new copy gets its jibs reset; a restored one keeps what LoadAfterStart
                // applies.
                if (fresh) Storage.ResetJibs(boat);
                copy.spawned = true;
                Log.Info($"Copies: built {Ships.NameOf(index)} (copy {copy.k}, hull {copy.hull}).");
                return boat;
            }
            catch (Exception e)
            {
                Log.Error($"Copies: building copy {copy.k} failed: {e}");
                // A partly built copy is destroyed, leaving nothing half-registered under the
                // world.
                if (go) UnityEngine.Object.Destroy(go);
                return null;
            }
        }

        private static string Encode(object value)
        {
            using (var stream = new MemoryStream())
            {
                // Serialises with BinaryFormatter and stores the bytes as Base64 text in the
                // record.
                new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(stream, value);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        private static T Decode<T>(string text) where T : class
        {
            // An empty or null string gives null. A payload of another type also gives null
            // through the as cast rather than throwing.
            if (string.IsNullOrEmpty(text)) return null;
            using (var stream = new MemoryStream(Convert.FromBase64String(text)))
                return new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(stream) as T;
        }

        /// <summary>
        /// The manager's private lists, read and replaced through reflection by HideFromSave,
        /// RestoreAfterSave and CaptureForSave.
        /// </summary>
        private static readonly FieldInfo CurrentObjects = AccessTools.Field(typeof(SaveLoadManager), "currentObjects");
        private static readonly FieldInfo CurrentPrefabs = AccessTools.Field(typeof(SaveLoadManager), "currentPrefabs");

        // The save data's constructor takes the extra dirt textures only where the game has them.
        private static readonly ConstructorInfo ObjectDataConstructor = typeof(SaveObjectData).GetConstructors()[0];
        /// <summary>
        /// This relies on ObjectDataConstructor being declared earlier, since static fields
        /// initialise in textual order. The first public constructor is the one used.
        /// </summary>
        private static readonly bool ConstructorTakesExtraDirt = ObjectDataConstructor.GetParameters().Length == 11;
        /// <summary>
        /// This is null when SaveableObject has no public extraTextures field, and ObjectData then
        /// stores no dirt.
        /// </summary>
        private static readonly FieldInfo ExtraDirt = typeof(SaveableObject).GetField("extraTextures");
    }
}
