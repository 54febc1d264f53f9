using System;
using UnityEngine;

namespace ShipwrightAndTransport {
    /// <summary>Measures text with the font's own character advances and shrinks it to fit its
    /// plate, so long text never leaves its board rows.</summary>
    internal static class TextFit {
        internal static float Width(TextMesh mesh, string text) {
            Font font = mesh ? mesh.font : null;
            if (!font || string.IsNullOrEmpty(text)) return 0f;
            int size = mesh.fontSize > 0 ? mesh.fontSize : font.fontSize;
            // Dynamic fonts only report glyph metrics for characters already in the texture, so
            // they are requested first.
            font.RequestCharactersInTexture(text, size, mesh.fontStyle);
            float total = 0f;
            // Characters without glyph info add no width.
            foreach (char c in text) if (font.GetCharacterInfo(c, out CharacterInfo info, size, mesh.fontStyle)) total += info.advance;
            // The result excludes the transform's scale, and callers multiply by it.
            return total * 0.1f * mesh.characterSize;
        }

        /// <summary>The plate's width across its own label direction, in the plate's local space.</summary>
        internal static float PlateWidth(Transform plate, MeshFilter filter, Transform text) {
            Mesh mesh = filter ? filter.sharedMesh : null;
            if (!mesh) return 0f;
            Bounds b = mesh.bounds;
            Vector3 axis = text.localRotation * Vector3.right;
            float min = float.MaxValue, max = float.MinValue;
            // All eight bounding-box corners are projected onto the text's reading axis, so a
            // rotated or scaled plate still measures correctly.
            for (int i = 0; i < 8; i++) {
                Vector3 corner = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y,
                    (i & 4) == 0 ? b.min.z : b.max.z);
                float projected = Vector3.Dot(plate.localPosition + plate.localRotation * Vector3.Scale(plate.localScale, corner), axis);
                min = Math.Min(min, projected);
                max = Math.Max(max, projected);
            }
            return max - min;
        }

        /// <summary>Sets a row's text and shrinks its scale on the plate's axis until it fits.</summary>
        internal static void Fit(BoardRow row, string text) {
            row.Text.text = text;
            // Reset first so a shrink made for earlier text does not carry over.
            row.Text.transform.localScale = row.TextScale;
            // Keeps a 10% margin inside the plate.
            float limit = PlateWidth(row.Plate.transform, row.Plate.GetComponent<MeshFilter>(), row.Text.transform) * 0.9f;
            // Abs allows a mirrored, negative x scale.
            float width = Width(row.Text, text) * Mathf.Abs(row.TextScale.x);
            if (limit > 0f && width > limit) {
                float shrink = limit / width;
                // Width and height shrink together and depth stays. For example, a limit of 0.9
                // against a width of 1.2 gives 0.75.
                row.Text.transform.localScale = new Vector3(row.TextScale.x * shrink, row.TextScale.y * shrink, row.TextScale.z);
            }
        }
    }

    /// <summary>A board button. Unless KeepsTyping is set, a click first commits the name being
    /// edited; then the click action runs and its failures are logged.</summary>
    internal sealed class BoardButton : GoPointerButton {
        internal Action Clicked;
        internal bool KeepsTyping;
        public override void OnActivate() {
            // The edited name is committed before the action runs, so the action sees it.
            if (!KeepsTyping) NameEditor.Commit();
            if (Clicked == null) return;
            // A failing action is logged and does not escape into input handling.
            try { Clicked(); } catch (Exception e) { Log.Error("Board button failed: " + e); }
        }
    }

    /// <summary>A board row: its root, its button, the plate, its TextMesh, and TextScale, the
    /// scale that fills the plate, kept so any text fits back to it.</summary>
    internal sealed class BoardRow {
        internal GameObject Root;
        internal BoardButton Button;
        internal MeshRenderer Plate;
        internal TextMesh Text;
        internal Vector3 TextScale;
    }
}
