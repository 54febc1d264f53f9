/*
 * Builds a private copy of the game's mission board from its two singleton screens. Build runs
 * three steps in a fixed order. ReadVanilla takes materials and map textures from the live vanilla
 * objects. Copy clones three subtrees under a new inactive root, then removes the pointer and
 * outline behaviours and any children other mods added. Wire finds the rows, page buttons and
 * details fields in the copy and hides the details children. Any step that finds the layout
 * changed throws, and Build then destroys the half-made root and returns null.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// The cloned halves of the mission board: the list page with its rows and page buttons,
    /// and the details screen. Both are copied from the vanilla board and wired up when built.
    /// </summary>
    internal sealed class BoardParts
    {
        /// <summary>
        /// Parent of every cloned subtree, created inactive by Copy; Alive turns false once it is
        /// destroyed, since Unity's bool test fails on a destroyed object.
        /// </summary>
        internal GameObject Root;
        /// <summary>The list page: the cloned buttons.</summary>
        internal Transform List;
        /// <summary>
        /// The copied details UI; Wire switches off all its direct children and keeps references to
        /// the ones it recognises, so callers turn on what they need.
        /// </summary>
        internal Transform Details;
        /// <summary>The pivot the details screen is drawn under.</summary>
        internal Transform PageRoot;
        /// <summary>The vanilla step between two rows, and how many rows a page is allowed to show.</summary>
        internal const float RowStep = 0.0483f;
        internal const int PagedRows = 5;
        /// <summary>
        /// OrderTab wraps the copy of the vanilla local-missions button and ShipsTab the world
        /// button; Back, Next and Previous wrap the buttons named after them.
        /// </summary>
        internal BoardRow OrderTab, ShipsTab, Back, Next, Previous;
        internal TextMesh PageCount;
        /// <summary>
        /// The five copied rows plus the sixth that Wire clones, so Rows[i] is "mission button (i)"
        /// and Rows[0] is "mission button".
        /// </summary>
        internal readonly BoardRow[] Rows = new BoardRow[6];
        /// <summary>
        /// Details fields found by child name under the details UI; Label and PriceLabel share a
        /// name and are told apart by their text, while RowPlate is the first row's plate object.
        /// </summary>
        internal GameObject Title, Label, Value, PriceLabel, Price, Note, Coords, Accept, Map, RowPlate;
        /// <summary>
        /// Lit and Dark come from the row button's active and inactive materials, Medium from the
        /// accept button; any still null is then looked up by name among loaded materials.
        /// </summary>
        internal Material Lit, Medium, Dark;
        internal Texture OceanMap, AlankhMap, EmeraldMap, MediMap, LagoonMap;

        internal bool Alive { get { return Root; } }

        /// <summary>The clone's own child for a corner of the vanilla screen, dormant ones included.</summary>
        internal static Transform Part(Transform root, string path)
        {
            // A null root gives null, so nested Part calls fall through to null instead of
            // throwing.
            if (!root)
            {
                return null;
            }
            Transform exact = root.Find(path);
            if (exact)
            {
                return exact;
            }
            // When the exact path fails, the search uses its last segment: for
            // "mission_details_UI_bg/details UI" any descendant named "details UI" matches, as
            // does one named the whole path, which is how Copy names its clones.
            string wanted = path.Substring(path.LastIndexOf('/') + 1);
            // Passing true includes inactive descendants; the root itself is excluded and the
            // first match returned wins.
            return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(delegate (Transform t)
            {
                return t != root && (t.name == path || t.name == wanted);
            });
        }

        /// <summary>Copies the vanilla screens and wires the copy; null when the game's isn't there to copy.</summary>
        internal static BoardParts Build()
        {
            MissionListUI list = MissionListUI.instance;
            MissionDetailsUI details = MissionDetailsUI.instance;
            // Both singletons are needed: the list supplies the layout and row materials, the
            // details screen the map textures.
            if (!list || !details)
            {
                Log.Error("Board: the vanilla mission board was not found.");
                return null;
            }
            Transform vanilla = list.transform;
            BoardParts board = new BoardParts();
            try
            {
                board.ReadVanilla(vanilla, details);
                // The copy hangs under the anchor GameAccess gives for the list, or under the
                // vanilla list's parent when that is null.
                board.Copy(vanilla, GameAccess.MissionBoardAnchor(list) ?? vanilla.parent);
                board.Wire();
                return board;
            }
            catch (Exception ex)
            {
                Log.Error("Board: building it failed: " + ex);
                // Root exists only once Copy has started, so a failure in ReadVanilla leaves
                // nothing to destroy.
                if (board.Root)
                {
                    UnityEngine.Object.Destroy(board.Root);
                }
                return null;
            }
        }

        /// <summary>Borrows the vanilla's materials and map textures before the copy takes anything away.</summary>
        private void ReadVanilla(Transform vanilla, MissionDetailsUI details)
        {
            // Each level is searched only under the one before; a missing level yields null and
            // leaves these materials to the name scan below.
            Transform bg = Part(Part(vanilla, "current mission buttons/page buttons/mission button (world"), "bg+trigger");
            GPButtonMissionListWorld row = bg ? bg.GetComponent<GPButtonMissionListWorld>() : null;
            Lit = row ? row.activeMat : null;
            Dark = row ? row.inactiveMat : null;
            Transform accept = Part(Part(Part(vanilla, "mission_details_UI_bg/details UI"), "accept/cancel button"), "bg (mission count)");
            Medium = accept ? accept.GetComponent<Renderer>().sharedMaterial : null;
            // Only materials still null are filled, by exact name, and the first loaded material
            // of each name wins.
            foreach (Material loaded in UnityEngine.Resources.FindObjectsOfTypeAll<Material>())
            {
                if (!loaded)
                {
                    continue;
                }
                if (!Lit && loaded.name == "notification_UI_Lit")
                {
                    Lit = loaded;
                }
                else if (!Medium && loaded.name == "notification_UI_Lit Medium")
                {
                    Medium = loaded;
                }
                else if (!Dark && loaded.name == "notification_UI_Lit Dark")
                {
                    Dark = loaded;
                }
            }
            OceanMap = GameAccess.Get<Texture>(details, "oceanMap");
            AlankhMap = GameAccess.Get<Texture>(details, "alankhMap");
            EmeraldMap = GameAccess.Get<Texture>(details, "emeraldMap");
            MediMap = GameAccess.Get<Texture>(details, "mediMap");
            LagoonMap = GameAccess.Get<Texture>(details, "lagoonMap");
        }

        private void Copy(Transform vanilla, Transform anchor)
        {
            Root = new GameObject("Shipwright board") { layer = vanilla.gameObject.layer };
            // Root is made inactive before anything is cloned under it, so cloned behaviours run
            // no Awake or OnEnable before the unwanted ones are removed below.
            Root.SetActive(false);
            Root.transform.SetParent(anchor, false);
            Root.transform.localPosition = Vector3.zero;
            Root.transform.localRotation = Quaternion.identity;
            Root.transform.localScale = Vector3.one;

            foreach (string path in Copied)
            {
                Transform part = Part(vanilla, path);
                if (!part)
                {
                    throw new InvalidOperationException("mission UI/" + path + " is missing");
                }
                GameObject copy = UnityEngine.Object.Instantiate(part.gameObject, Root.transform, false);
                // Naming the clone after its path drops Unity's "(Clone)" suffix, so a later
                // Part(Root.transform, path) finds it by exact Find.
                copy.name = path;
                // This activates the copy itself; it only shows once Root is turned on.
                copy.SetActive(true);
            }

            foreach (MonoBehaviour behaviour in Root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is GoPointerButton || behaviour.GetType().FullName == "cakeslice.Outline")
                {
                    // DestroyImmediate rather than Destroy, so the components are already gone
                    // when RestoreList and Wire walk the hierarchy.
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }

            RestoreList(Part(Root.transform, "current mission buttons"));
        }

        internal static readonly string[] Copied = new string[]
        {
            "mission_list_UI_bg", "current mission buttons", "mission_details_UI_bg",
        };
        internal static readonly string[] ListParts = new string[]
        {
            "mission button", "mission button (1)", "mission button (2)", "mission button (3)",
            "mission button (4)", "page buttons",
        };
        internal static readonly string[] PageParts = new string[]
        {
            "mission button (back)", "mission button (next", "mission button (previous",
            "text (page count)", "mission button (world", "mission button (local)",
        };

        private static void RestoreList(Transform list)
        {
            Transform page = Part(list, "page buttons");
            if (!page)
            {
                throw new InvalidOperationException("a mission board button is missing");
            }
            // Reparenting comes before DropAdded: a page button moved directly under the list is
            // not in ListParts and would otherwise be deleted. SetParent(page, true) keeps its
            // world position.
            foreach (string path in PageParts)
            {
                Transform part = Part(list, path);
                if (part && part.parent != page)
                {
                    Log.Info("Board: the mission board's \"" + path + "\" was moved by another mod; the copy puts it back.");
                    part.SetParent(page, true);
                }
            }
            DropAdded(list, ListParts);
            DropAdded(page, PageParts);
        }

        private static void DropAdded(Transform parent, string[] vanilla)
        {
            // ToList takes a snapshot first, because destroying a child immediately changes the
            // child list being enumerated.
            foreach (Transform child in parent.Cast<Transform>().Where(c => !vanilla.Contains(c.name)).ToList())
            {
                Log.Info("Board: \"" + child.name + "\", added to the mission board by another mod, is left out of the copy.");
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        private void Wire()
        {
            List = Part(Root.transform, "current mission buttons");

            Transform source = Part(List, "mission button (4)");
            if (!source)
            {
                throw new InvalidOperationException("a mission board button is missing");
            }
            GameObject sixth = UnityEngine.Object.Instantiate(source.gameObject, List, false);
            sixth.name = "mission button (5)";
            // The sixth row sits one vanilla row step below row (4): its local position minus
            // 0.0483 on y.
            sixth.transform.localPosition = source.localPosition - new Vector3(0f, RowStep, 0f);

            for (int i = 0; i < Rows.Length; i++)
            {
                // i = 0 gives "mission button"; i = 5 gives "mission button (5)", the clone just
                // made.
                Rows[i] = Row(Part(List, i == 0 ? "mission button" : "mission button (" + i + ")"));
            }

            Transform page = Part(List, "page buttons");
            OrderTab = Row(Part(page, "mission button (local)"));
            ShipsTab = Row(Part(page, "mission button (world"));
            Back = Row(Part(page, "mission button (back)"));
            Next = Row(Part(page, "mission button (next"));
            Previous = Row(Part(page, "mission button (previous"));
            PageCount = Part(page, "text (page count)").GetComponent<TextMesh>();
            RowPlate = Rows[0].Plate.gameObject;

            // Only these four are switched on; OrderTab, Next, Previous and the rows keep the
            // active state they were cloned with.
            GameObject[] shown = { List.gameObject, page.gameObject, ShipsTab.Root, Back.Root };
            foreach (GameObject go in shown)
            {
                go.SetActive(true);
            }

            Details = Part(Root.transform, "mission_details_UI_bg/details UI");
            Details.gameObject.SetActive(true);
            // Every direct child is hidden after it is classified, unrecognised ones included.
            foreach (Transform child in Details)
            {
                TextMesh text = child.GetComponent<TextMesh>();
                switch (child.name)
                {
                    case "text name":
                        Title = child.gameObject;
                        break;
                    case "text (destination)":
                        Value = child.gameObject;
                        break;
                    case "text (total gold)":
                        Price = child.gameObject;
                        break;
                    case "text (distance)":
                        Note = child.gameObject;
                        break;
                    case "text (coords)":
                        Coords = child.gameObject;
                        break;
                    case "accept/cancel button":
                        Accept = child.gameObject;
                        break;
                    case "map":
                        Map = child.gameObject;
                        break;
                    // Several children may be named "static text"; the text content picks out the
                    // two labels, and the others stay unassigned.
                    case "static text":
                        if (text && text.text == "Origin port:") { Label = child.gameObject; }
                        else if (text && text.text == "Reward:") { PriceLabel = child.gameObject; }
                        break;
                }
                child.gameObject.SetActive(false);
            }
            // Coords is not part of this check, so it can be null while wiring still succeeds.
            if (!Title || !Label || !Value || !PriceLabel || !Price || !Note || !Accept || !Map)
            {
                throw new InvalidOperationException("details UI has changed");
            }
            // PageRoot is created after the loop, so it is not hidden like its siblings, and it
            // takes the details UI's layer.
            PageRoot = new GameObject("Shipwright page") { layer = Details.gameObject.layer }.transform;
            PageRoot.SetParent(Details, false);
        }

        /// <summary>One of the cloned board buttons, clickable.</summary>
        private static BoardRow Row(Transform root)
        {
            if (!root)
            {
                throw new InvalidOperationException("a mission board button is missing");
            }
            // Each button needs a "bg+trigger" child for its BoardButton and plate renderer; the
            // text child is optional, and its original scale is saved in TextScale when present.
            Transform plate = root.Find("bg+trigger");
            Transform text = root.Find("text");
            BoardRow row = new BoardRow
            {
                Root = root.gameObject,
                Button = plate.gameObject.AddComponent<BoardButton>(),
                Plate = plate.GetComponent<MeshRenderer>(),
                Text = text ? text.GetComponent<TextMesh>() : null,
            };
            if (row.Text)
            {
                row.TextScale = row.Text.transform.localScale;
            }
            return row;
        }
    }
}
