/*
 * Builds pages of a board by cloning templates held in a BoardParts under parts.PageRoot: text
 * meshes, copies of the submit plate and row plates used as buttons, and map plates. Clear is
 * called before a new page is drawn; it destroys every child of the page root and every material
 * the page made. All text helpers go through Text, which clones a TextMesh template, places it in
 * the page root's local space and activates it. RouteMap and TowMap draw routes on map copies from
 * MapCopy. Each map copy gets its own material, which the page owns until the next Clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport {
    /// <summary>One page of the custom board: clears the previous page, writes text blocks,
    /// replaces the mission console copies with application buttons, and draws the location maps.</summary>
    internal sealed class BoardPage {
        /// <summary>
        /// Local coordinates on the page plane; Left is the x at which every body line from Line
        /// starts.
        /// </summary>
        internal const float Left = 0.676f, Right = -0.08f, TableAmount = -0.62f;
        /// <summary>
        /// Text scales by kind of text; FitLines rescales body lines as a fraction of LineScale,
        /// not of their current scale.
        /// </summary>
        internal static readonly Vector3 TitleScale = new Vector3(0.011122f, 0.013731f, 0.013731f);
        internal static readonly Vector3 LabelScale = new Vector3(0.008414f, 0.010388f, 0.010388f);
        internal static readonly Vector3 ValueScale = new Vector3(0.010388f, 0.010388f, 0.010388f);
        internal static readonly Vector3 SmallScale = new Vector3(0.0068f, 0.0085f, 0.0085f);
        internal static readonly Vector3 LineScale = new Vector3(0.009349f, 0.010388f, 0.010388f);
        internal static readonly Vector3 PriceLabelScale = new Vector3(0.0093f, 0.0104f, 0.0104f);
        internal static readonly Vector3 PriceScale = new Vector3(0.0125f, 0.0125f, 0.0125f);
        /// <summary>The price plate and its text are centred on the text column.</summary>
        internal const float Centre = -0.306f;
        /// <summary>
        /// With a hint, the title sits higher (y 0.892 rather than 0.851), leaving room for the
        /// hint line at y 0.76 below it.
        /// </summary>
        internal static readonly Vector3 TitleHint = new Vector3(0f, 0.892f, 0.621f);
        internal static readonly Vector3 TitlePlain = new Vector3(0f, 0.851f, 0.621f);
        internal static readonly Vector3 HintPosition = new Vector3(0f, 0.76f, 0.648f);
        /// <summary>
        /// Local position used by MainButton.
        /// </summary>
        internal static readonly Vector3 ButtonSpot = new Vector3(-0.433f, -0.602f, 0.639f);
        internal static readonly Vector3 TripMapPlace = new Vector3(-0.42f, 0.2f, 0.65f);
        /// <summary>
        /// The tug marker in TowMap is the destination marker's scale times this factor.
        /// </summary>
        internal const float TripMapScale = 0.6f;
        /// <summary>
        /// These ints are cast to Unity's TextAnchor and TextAlignment in Text, matching their enum
        /// order (MiddleLeft is 3, Center alignment is 1).
        /// </summary>
        internal const int AnchorMiddleLeft = 3, AnchorMiddleCenter = 4, AnchorMiddleRight = 5;
        internal const int AlignLeft = 0, AlignCenter = 1, AlignRight = 2;
        private readonly BoardParts parts;
        /// <summary>
        /// Materials created by MapCopy; they are owned by this page and destroyed by Clear.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        internal BoardPage(BoardParts parts) { this.parts = parts; }

        /// <summary>Removes the whole previous page and the materials that belonged to it.</summary>
        internal void Clear() {
            // Destroy only takes effect at the end of the frame, so the loop can keep iterating
            // the children, and deactivating first hides the old page at once.
            foreach (Transform child in parts.PageRoot) {
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // The Unity truth test skips materials that were already destroyed.
            foreach (Material material in materials) if (material) UnityEngine.Object.Destroy(material);
            materials.Clear();
        }

        /// <summary>Clones a text template onto the page.</summary>
        internal TextMesh Text(GameObject proto, string text, Vector3 position, Vector3 scale, int anchor, int alignment = AlignLeft) {
            // Passing false keeps the template's local values, so the position and scale set below
            // are relative to the page root.
            GameObject gameObject = UnityEngine.Object.Instantiate(proto, parts.PageRoot, false);
            gameObject.transform.localPosition = position;
            gameObject.transform.localScale = scale;
            TextMesh mesh = gameObject.GetComponent<TextMesh>();
            // Null text becomes an empty string.
            mesh.text = text ?? "";
            mesh.anchor = (TextAnchor)anchor;
            mesh.alignment = (TextAlignment)alignment;
            // The clone is activated explicitly, so it shows even if the template object is
            // inactive.
            gameObject.SetActive(true);
            return mesh;
        }

        internal TextMesh Title(string text, bool hint = false) { return Text(parts.Title, text, hint ? TitleHint : TitlePlain, TitleScale, AnchorMiddleCenter, AlignCenter); }
        internal TextMesh Hint(string text) { return Text(parts.Label, text, HintPosition, SmallScale, AnchorMiddleCenter, AlignCenter); }

        /// <summary>A value block with its label and an optional small note beneath it.</summary>
        internal void Block(float x, float y, string label, string value, string note = null) {
            // The value goes 0.076 below the label and the note 0.150 below it; for y = 0.5 they
            // land at 0.424 and 0.35, all at depth 0.648.
            Text(parts.Label, label, new Vector3(x, y, 0.648f), LabelScale, AnchorMiddleLeft, AlignLeft);
            if (value != null) Text(parts.Value, value, new Vector3(x, y - 0.076f, 0.648f), ValueScale, AnchorMiddleLeft, AlignLeft);
            if (note != null) Text(parts.Label, note, new Vector3(x, y - 0.150f, 0.648f), SmallScale, AnchorMiddleLeft, AlignLeft);
        }

        /// <summary>One short line at (x, y) on the board plane, anchored middle-left by default.</summary>
        internal TextMesh Small(string text, float x, float y, int anchor = AnchorMiddleLeft, int alignment = AlignLeft) {
            return Text(parts.Label, text, new Vector3(x, y, 0.648f), SmallScale, anchor, alignment);
        }

        /// <summary>A body line in the sequence instructions.</summary>
        internal TextMesh Line(int index, string text) {
            // Lines step down 0.089 from y -0.473, so index 0 is at -0.473 and index 2 at -0.651.
            return Text(parts.Note, text, new Vector3(Left, -0.473f - 0.089f * index, 0.648f), LineScale, AnchorMiddleLeft, AlignLeft);
        }

        /// <summary>A service price: its caption, the amount on the price plate, and an optional note.</summary>
        internal TextMesh Fee(string label, string amount, string note) {
            // The caption, amount and note are stacked at y -0.205, -0.305 and -0.385 on the
            // Centre column. The amount mesh is returned so the caller can change it later.
            Text(parts.PriceLabel, label, new Vector3(Centre, -0.205f, 0.6488f), PriceLabelScale, AnchorMiddleCenter, AlignCenter);
            TextMesh money = Text(parts.Price, amount, new Vector3(Centre, -0.305f, 0.651f), PriceScale, AnchorMiddleCenter, AlignCenter);
            if (note != null) Text(parts.Label, note, new Vector3(Centre, -0.385f, 0.648f), SmallScale, AnchorMiddleCenter, AlignCenter);
            return money;
        }

        /// <summary>An application button: a copy of the board's own submit plate whose mission-count
        /// label and plate are shown only when a count is given.</summary>
        internal BoardButton Button(string text, Vector3 position, Vector3 scale, Action clicked, string count = null) {
            GameObject gameObject = UnityEngine.Object.Instantiate(parts.Accept, parts.PageRoot, false);
            gameObject.transform.localPosition = position;
            gameObject.transform.localScale = scale;
            // The Accept template must have a child named "bg+trigger"; the click handler is
            // attached there, so Relabel looks for the text on that child's parent.
            BoardButton button = gameObject.transform.Find("bg+trigger").gameObject.AddComponent<BoardButton>();
            button.Clicked = clicked;

            Transform label = gameObject.transform.Find("text");
            if (label) label.GetComponent<TextMesh>().text = text;
            Transform mission = gameObject.transform.Find("text (mission count)");
            Transform plate = gameObject.transform.Find("bg (mission count)");
            // The count text and its plate are hidden when count is null; either child may be
            // absent.
            if (mission) { mission.gameObject.SetActive(count != null); if (count != null) mission.GetComponent<TextMesh>().text = count; }
            if (plate) plate.gameObject.SetActive(count != null);
            gameObject.SetActive(true);
            return button;
        }

        /// <summary>The page's single large action, in the board's own lower place.</summary>
        internal BoardButton MainButton(string text, Action clicked, string count = null) { return Button(text, ButtonSpot, Vector3.one, clicked, count); }

        /// <summary>Changes a button's printed face without disturbing its click target.</summary>
        internal static void Relabel(BoardButton button, string text) {
            // A null button, or a missing "text" sibling, makes the call do nothing.
            Transform label = button ? button.transform.parent.Find("text") : null;
            TextMesh mesh = label ? label.GetComponent<TextMesh>() : null;
            if (mesh) mesh.text = text;
        }

        /// <summary>The name box: a copy of the board's row plate used as a clickable field.</summary>
        internal MeshRenderer NameField(Action clicked) {
            // The holder is given the page root's layer, because a new GameObject otherwise starts
            // on the default layer.
            GameObject field = new GameObject("shipwright name field") { layer = parts.PageRoot.gameObject.layer };
            field.transform.SetParent(parts.PageRoot, false);
            field.transform.localPosition = new Vector3(0f, 0.888f, 0.643f);
            // The holder's scale sizes the field. The plate's fixed rotation and scale below lay
            // the row plate flat inside it.
            field.transform.localScale = new Vector3(0.8f, 0.620f, 1f);
            GameObject plate = UnityEngine.Object.Instantiate(parts.RowPlate, field.transform, false);
            StripOutlines(plate);
            plate.transform.localPosition = Vector3.zero;
            plate.transform.localRotation = new Quaternion(-0.4999995f, -0.4999995f, -0.5000005f, 0.5000005f);
            plate.transform.localScale = new Vector3(0.3632541f, 0.6287296f, 0.2387897f);
            BoardButton button = plate.GetComponent<BoardButton>() ?? plate.AddComponent<BoardButton>();
            button.Clicked = clicked;
            button.KeepsTyping = true; // opening the box is not committing or discarding a value
            MeshRenderer view = plate.GetComponent<MeshRenderer>();
            // The plate takes parts.Medium. The renderer is returned so the caller can reach its
            // material.
            view.sharedMaterial = parts.Medium;
            plate.SetActive(true);
            return view;
        }

        /// <summary>An arrow made from a copy of a board row, with its trigger wired to the action.</summary>
        internal BoardButton Arrow(BoardRow source, Vector3 position, Action clicked, float size = 1f) {
            GameObject holder = new GameObject("shipwright arrow") { layer = parts.PageRoot.gameObject.layer };
            holder.transform.SetParent(parts.PageRoot, false);
            holder.transform.localPosition = position;
            // The fixed holder scale is multiplied uniformly by size.
            holder.transform.localScale = new Vector3(1.708292f, 2.592593f, 3.703676f) * size;
            GameObject copy = UnityEngine.Object.Instantiate(source.Root, holder.transform, false);
            StripOutlines(copy);
            // The copy is lowered by an offset proportional to its own y scale.
            copy.transform.localPosition = new Vector3(0f, -0.0225f * copy.transform.localScale.y, 0f);
            Transform plate = copy.transform.Find("bg+trigger");
            // The source row must contain a "bg+trigger" child; an existing BoardButton there is
            // reused instead of adding a second one.
            BoardButton button = plate.GetComponent<BoardButton>() ?? plate.gameObject.AddComponent<BoardButton>();
            button.Clicked = clicked;
            copy.SetActive(true);
            return button;
        }

        /// <summary>Removes a cloned prefab's hover Outline components.</summary>
        internal static void StripOutlines(GameObject go) {
            // Inactive children are included. The Outline type is matched by its full name, so no
            // compile-time reference to it is needed; null entries, such as missing scripts, are
            // skipped.
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (behaviour == null) continue;
                // DestroyImmediate removes the outlines before the clone is activated.
                if (behaviour.GetType().FullName == "cakeslice.Outline") UnityEngine.Object.DestroyImmediate(behaviour);
            }
        }

        internal void RouteMap(Port origin, Port destination) {
            if (!origin || !destination) return;
            // The route counts as unmapped when either port has no map location at all, or when
            // the ports lie on different local maps and do not both have ocean locations. For
            // example, one port only on Alankh and the other only on Emerald is unmapped.
            bool unmapped = !((origin.oceanMapLocation || origin.localMapLocation) && (destination.oceanMapLocation || destination.localMapLocation))
                || origin.localMap != destination.localMap && !(origin.oceanMapLocation && destination.oceanMapLocation);
            if (unmapped) {
                // The destination's globe coordinates are used instead, or zero without a
                // FloatingOriginManager. They are rounded, then z is labelled N or S and x E or W
                // by sign.
                Vector3 point = FloatingOriginManager.instance ? FloatingOriginManager.instance.GetGlobeCoords(destination.transform) : Vector3.zero;
                int x = Mathf.RoundToInt(point.x), z = Mathf.RoundToInt(point.z);
                if (parts.Coords) {
                    GameObject caption = UnityEngine.Object.Instantiate(parts.Coords, parts.PageRoot, false);
                    caption.GetComponent<TextMesh>().text = "(map unavailable)\n\napproximate location:\n" + z
                        + " " + (z < 0 ? "S" : "N") + ", " + x + " " + (x < 0 ? "W" : "E");
                    caption.SetActive(true);
                }
                return;
            }
            bool ocean = origin.localMap != destination.localMap || origin.localMap == LocalMap.None || destination.localMap == LocalMap.None;
            Texture texture = ocean ? parts.OceanMap
                : origin.localMap == LocalMap.Alankh ? parts.AlankhMap
                : origin.localMap == LocalMap.Emerald ? parts.EmeraldMap
                : origin.localMap == LocalMap.Medi ? parts.MediMap
                : origin.localMap == LocalMap.Lagoon ? parts.LagoonMap : null;
            if (!texture) return;
            GameObject map = MapCopy(texture);
            // The chosen locations' localPosition values are copied straight into the line ends
            // and the destination marker. A missing location leaves the template line as it was.
            Transform originTransform = ocean ? origin.oceanMapLocation : origin.localMapLocation;
            Transform destinationTransform = ocean ? destination.oceanMapLocation : destination.localMapLocation;
            LineRenderer line = map.GetComponentInChildren<LineRenderer>(true);
            if (line && originTransform && destinationTransform) {
                line.SetPosition(0, originTransform.localPosition);
                line.SetPosition(1, destinationTransform.localPosition);
            }
            Transform destinationMarker = map.transform.Find("Line destination");
            if (destinationMarker && destinationTransform) destinationMarker.localPosition = destinationTransform.localPosition;
            map.SetActive(true);
        }

        /// <summary>
        /// Each map gets its own material copy, so setting its texture never changes the template's
        /// shared material. The copy is recorded so Clear can destroy it.
        /// </summary>
        private GameObject MapCopy(Texture texture) {
            GameObject gameObject = UnityEngine.Object.Instantiate(parts.Map, parts.PageRoot, false);
            Renderer renderer = gameObject.GetComponent<Renderer>();
            Material material = new Material(renderer.sharedMaterial);
            materials.Add(material);
            renderer.sharedMaterial = material;
            // The texture is set as both emission and main texture.
            material.SetTexture("_EmissionMap", texture);
            material.SetTexture("_MainTex", texture);
            return gameObject;
        }

        /// <summary>A read-only map reproduction: its children are hidden and its collider is
        /// disabled, so only the plate renderer remains.</summary>
        internal Renderer Picture(Vector3 position, Vector3 scale) {
            // This copy keeps the template's shared material; no material is created or recorded
            // here.
            GameObject picture = UnityEngine.Object.Instantiate(parts.Map, parts.PageRoot, false);
            picture.transform.localPosition = position;
            picture.transform.localScale = scale;
            // The route line and markers are hidden, and the disabled collider takes no clicks.
            foreach (Transform child in picture.transform) child.gameObject.SetActive(false);
            Collider collider = picture.GetComponent<Collider>();
            if (collider) collider.enabled = false;
            picture.SetActive(true);
            return picture.GetComponent<Renderer>();
        }

        /// <summary>The ocean map with the tow route from the yard through the ship to the
        /// destination, clipped to the map plate, and a tug marker at the given progress.</summary>
        internal void TowMap(Port yard, Vector3 her, Port destination, double progress, Vector3? place, float scale) {
            // Nothing is drawn without a MapFit, the ocean texture, or both ports.
            MapFit fit = MapFit.FromPorts();
            if (fit == null || !parts.OceanMap || !yard || !destination) return;
            // Ports are placed through fit.Marker, the ship's world position through fit.At, all
            // in map-plate coordinates.
            Vector3 start = fit.Marker(yard), ship = fit.At(her), finish = fit.Marker(destination);
            GameObject map = MapCopy(parts.OceanMap);
            // Without a place, the copy keeps the template's position and scale.
            if (place.HasValue) {
                map.transform.localPosition = place.Value;
                map.transform.localScale = Vector3.one * scale;
            }
            MeshFilter filter = map.GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            // The plate mesh's x and y bounds are the clipping rectangle. Without a mesh, the
            // bounds are unlimited, so nothing is clipped or hidden.
            Vector2 min = mesh ? (Vector2)mesh.bounds.min : new Vector2(float.MinValue, float.MinValue);
            Vector2 max = mesh ? (Vector2)mesh.bounds.max : new Vector2(float.MaxValue, float.MaxValue);
            LineRenderer line = map.GetComponentInChildren<LineRenderer>(true);
            if (line) {
                // Clipping the yard, ship and destination polyline can split it where it leaves
                // and re-enters the plate. Each piece gets its own LineRenderer.
                List<List<Vector3>> pieces = MapClip.Inside(new[] { start, ship, finish }, min, max);
                // Reset first so the template line draws nothing when no piece is inside.
                line.positionCount = 0;
                for (int i = 0; i < pieces.Count; i++) {
                    // The template line draws the first piece; LineLike makes the others.
                    LineRenderer piece = i == 0 ? line : LineLike(line, map);
                    piece.positionCount = pieces[i].Count;
                    piece.SetPositions(pieces[i].ToArray());
                }
            }
            Transform marker = map.transform.Find("Line destination");
            if (marker) {
                marker.localPosition = finish;
                // The destination marker is hidden when the destination falls off the plate.
                marker.gameObject.SetActive(MapClip.Contains(finish, min, max));
                // Progress 0 to 1 runs from yard to ship, and 1 to 2 from ship to destination. So
                // 0.25 is a quarter of the way to the ship, and 1.5 is midway from ship to
                // destination. Lerp clamps, so values above 2 stay at the destination.
                Vector3 tugAt = progress <= 1d ? Vector3.Lerp(start, ship, (float)progress) : Vector3.Lerp(ship, finish, (float)(progress - 1d));
                // Negative progress, or a tug position off the plate, draws no tug.
                if (progress >= 0d && MapClip.Contains(tugAt, min, max)) {
                    // The tug is a clone of the destination marker, scaled by TripMapScale and
                    // moved to the tug position.
                    GameObject tugMarker = UnityEngine.Object.Instantiate(marker.gameObject, map.transform, false);
                    tugMarker.name = "shipwright tug";
                    tugMarker.SetActive(true);
                    tugMarker.transform.localScale = marker.localScale * TripMapScale;
                    tugMarker.transform.localPosition = tugAt;
                }
            }
            map.SetActive(true);
        }

        /// <summary>A further route piece that draws like the given line.</summary>
        private static LineRenderer LineLike(LineRenderer line, GameObject map) {
            // A line on a child object is cloned as a sibling. A line on the map root cannot be
            // cloned without duplicating the whole map, so a new holder copies its drawing
            // settings instead.
            if (line.gameObject != map) {
                return UnityEngine.Object.Instantiate(line.gameObject, line.transform.parent, false).GetComponent<LineRenderer>();
            }
            GameObject holder = new GameObject("shipwright route piece") { layer = map.layer };
            holder.transform.SetParent(map.transform, false);
            LineRenderer piece = holder.AddComponent<LineRenderer>();
            piece.sharedMaterials = line.sharedMaterials;
            piece.useWorldSpace = line.useWorldSpace;
            piece.widthCurve = line.widthCurve;
            piece.widthMultiplier = line.widthMultiplier;
            piece.colorGradient = line.colorGradient;
            piece.alignment = line.alignment;
            piece.textureMode = line.textureMode;
            piece.numCapVertices = line.numCapVertices;
            piece.numCornerVertices = line.numCornerVertices;
            piece.shadowCastingMode = line.shadowCastingMode;
            piece.receiveShadows = line.receiveShadows;
            piece.sortingLayerID = line.sortingLayerID;
            piece.sortingOrder = line.sortingOrder;
            return piece;
        }

        /// <summary>Shrinks body lines together so the widest is no wider than the reference line.</summary>
        internal static void FitLines(params TextMesh[] lines) {
            // The reference width is a fixed sentence measured in the first line's font and size;
            // an empty array or a missing first line does nothing.
            if (lines.Length == 0 || !lines[0]) return;
            float reference = TextFit.Width(lines[0], "Cannot be cancelled.");
            float widest = 0f;
            foreach (TextMesh line in lines) if (line) widest = Math.Max(widest, TextFit.Width(line, line.text));
            // Lines are only ever shrunk, never enlarged.
            if (reference <= 0f || widest <= reference) return;
            // Every line gets the same factor. For example, a reference of 2.0 and a widest line
            // of 2.5 sets each line to LineScale times 0.8, so the lines keep their relative
            // sizes.
            foreach (TextMesh line in lines) if (line) line.transform.localScale = LineScale * (reference / widest);
        }
    }
}
