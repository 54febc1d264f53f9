using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // What the wood of a name plate says: the face wood with the name inscribed in the chosen font
    // and size inside the style's text box, the ornaments over it, and brass letters on the styles
    // that have them. Faces are painted a little each frame and kept by key.
    internal static class PlateFaces
    {
        // The inscription on plain wood, and the letters on the brass styles.
        static readonly Color32 Ink = new Color32(34, 20, 9, 255);
        static readonly Color32 Brass = new Color32(196, 154, 72, 255);

        // One dressed face. Its materials are made when it is first dressed and get their
        // textures once it is painted; until then they show the slot's own, bare wood.
        sealed class Face
        {
            internal Texture2D Wood, Letters;
            internal Material Material, LettersMaterial;
            internal bool Done;
            internal Action Then;
            internal IEnumerator Painting;
        }

        static readonly Dictionary<string, Face> faces = new Dictionary<string, Face>();
        // The newest face is painted first, since that is the one on the board's picture.
        static readonly List<Face> queue = new List<Face>();

        internal struct Metrics
        {
            internal float Advance;     // the text's width, in pixels
            internal float InkTop;      // the highest ink above the baseline
            internal float InkBottom;   // the lowest, negative below the baseline
        }

        internal static string Key(string styleKey, string fontAsset, int size, string name)
            => styleKey + "/" + fontAsset + "/" + size + "/" + name;

        // The font's pixel size on a style's canvas: BasePixels at the default size.
        static int Pixels(PlateStyle style, int size)
            => Math.Max(1, Mathf.RoundToInt(style.BasePixels * size / (float)PlateData.DefaultSize));

        // A copy of the renderer's materials with the face slot, and the letters slot on brass
        // styles, given the face's own materials.
        internal static Material[] Dress(PlateStyle style, Material[] materials, string fontAsset, int size, string name)
        {
            Face face = Get(style, fontAsset, size, name);
            Material[] dressed = (Material[])materials.Clone();
            if (!face.Material) face.Material = Copy(materials[style.FaceSlot], face.Wood);
            dressed[style.FaceSlot] = face.Material;
            if (style.BrassLetters && style.LettersSlot < dressed.Length)
            {
                if (!face.LettersMaterial) face.LettersMaterial = Copy(materials[style.LettersSlot], face.Letters);
                dressed[style.LettersSlot] = face.LettersMaterial;
            }
            return dressed;
        }

        static Material Copy(Material source, Texture2D painted)
        {
            Material material = new Material(source) { name = source.name + " (name plate)" };
            if (painted) material.mainTexture = painted;
            return material;
        }

        internal static bool Done(string key) => faces.TryGetValue(key, out Face face) && face.Done;

        // Calls back once the face is painted, at once when it already is.
        internal static void WhenDone(PlateStyle style, string fontAsset, int size, string name, Action then)
        {
            Face face = Get(style, fontAsset, size, name);
            if (face.Done) then();
            else face.Then += then;
        }

        // The face for these choices, queued for painting when it is new.
        static Face Get(PlateStyle style, string fontAsset, int size, string name)
        {
            string key = Key(style.Key, fontAsset, size, name);
            if (faces.TryGetValue(key, out Face face)) return face;
            face = new Face();
            face.Painting = Paint(face, style, PlateData.Font(fontAsset), size, name ?? "");
            faces[key] = face;
            queue.Add(face);
            return face;
        }

        // One step of painting a frame. A face whose painting fails is still finished, bare, so
        // nothing waits on it for ever.
        internal static void Tick()
        {
            if (queue.Count == 0) return;
            Face face = queue[queue.Count - 1];
            try { if (face.Painting.MoveNext()) return; }
            catch { Finish(face); throw; }
            Finish(face);
        }

        static void Finish(Face face)
        {
            queue.Remove(face);
            face.Done = true;
            if (face.Material && face.Wood) face.Material.mainTexture = face.Wood;
            if (face.LettersMaterial && face.Letters) face.LettersMaterial.mainTexture = face.Letters;
            Action then = face.Then;
            face.Then = null;
            then?.Invoke();
        }

        static IEnumerator Paint(Face face, PlateStyle style, PlateFont font, int size, string name)
        {
            int w = style.CanvasWidth, h = style.CanvasHeight, px = Pixels(style, size);
            byte[] wood = PlateBundle.FaceWood(style);
            // Without its wood the face keeps the slot's own material.
            if (wood == null) yield break;
            byte[] ornaments = PlateBundle.Ornaments(style);

            // The name's coverage, top row first, centred in the text box.
            float[] ink = new float[w * h];
            TextPixels.Draw(Fonts.Find(font.Asset), name, px, w, h,
                style.BoxX + style.BoxWidth / 2f, style.BoxY + style.BoxHeight / 2f, ink);
            yield return null;

            // The font's stroke: each pixel takes the strongest ink within its reach, across
            // and then down; a light script reaches less far than a heavy capital.
            int reach = Mathf.RoundToInt(font.StrokeWeight * px / 40f);
            if (reach > 0)
            {
                ink = Thicken(ink, w, h, reach, true);
                yield return null;
                ink = Thicken(ink, w, h, reach, false);
                yield return null;
            }

            // The wood, darkened by the ink and the ornament mask's red (zero is bare wood); brass
            // styles show their letters in brass.
            Color32 colour = style.BrassLetters ? Brass : Ink;
            Color32[] pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w;   // textures count rows from the bottom
                for (int x = 0; x < w; x++)
                {
                    int at = y * w + x;
                    float cover = Math.Max(ink[at], ornaments != null ? ornaments[at] / 255f : 0f);
                    Color32 bare = new Color32(wood[at * 4], wood[at * 4 + 1], wood[at * 4 + 2], wood[at * 4 + 3]);
                    pixels[row + x] = Color32.Lerp(bare, colour, cover);
                }
                if (y % 128 == 127) yield return null;
            }
            face.Wood = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = style.Key + " name plate face" };
            face.Wood.SetPixels32(pixels);
            face.Wood.Apply(true);
            if (!style.BrassLetters) yield break;

            // The brass letters: the ink within the letters' rectangle (x, y, width and height
            // from the canvas's top-left), brass where the name is and clear elsewhere.
            int[] r = style.LettersRect;
            Color32[] letters = new Color32[r[2] * r[3]];
            for (int y = 0; y < r[3]; y++)
                for (int x = 0; x < r[2]; x++)
                    letters[(r[3] - 1 - y) * r[2] + x] = new Color32(Brass.r, Brass.g, Brass.b,
                        (byte)Mathf.RoundToInt(255f * ink[(r[1] + y) * w + r[0] + x]));
            face.Letters = new Texture2D(r[2], r[3], TextureFormat.RGBA32, true) { name = style.Key + " name plate letters" };
            face.Letters.SetPixels32(letters);
            face.Letters.Apply(true);
        }

        // Each pixel's strongest ink within reach along one direction.
        static float[] Thicken(float[] ink, int w, int h, int reach, bool across)
        {
            float[] thick = new float[ink.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float most = 0f;
                    for (int d = -reach; d <= reach; d++)
                    {
                        int u = across ? x + d : x, v = across ? y : y + d;
                        if (u >= 0 && u < w && v >= 0 && v < h) most = Math.Max(most, ink[v * w + u]);
                    }
                    thick[y * w + x] = most;
                }
            return thick;
        }

        // The largest size whose name fits the style's text box, and its ellipse where it has
        // one; 0 when none does.
        internal static int MaxFittingSize(PlateStyle style, string fontAsset, string name)
        {
            Font font = Fonts.Find(PlateData.Font(fontAsset).Asset);
            for (int size = PlateData.MaxSize; size >= PlateData.MinSize; size--)
            {
                Metrics m = Measure(font, name, Pixels(style, size));
                float across = m.Advance, high = m.InkTop - m.InkBottom;
                if (across > style.BoxWidth || high > style.BoxHeight) continue;
                // On an elliptic border the text's corners must lie inside the ellipse too.
                if (style.EllipseX > 0f && style.EllipseY > 0f
                    && Sq(across / 2f / style.EllipseX) + Sq(high / 2f / style.EllipseY) > 1f) continue;
                return size;
            }
            return 0;
        }

        static float Sq(float v) => v * v;

        // The text's advance and its ink above and below the baseline, at px pixels.
        internal static Metrics Measure(Font font, string text, int px)
        {
            Metrics m = new Metrics();
            if (!font || string.IsNullOrEmpty(text)) return m;
            font.RequestCharactersInTexture(text, px);
            bool any = false;
            foreach (char c in text)
            {
                if (!font.GetCharacterInfo(c, out CharacterInfo info, px)) continue;
                m.Advance += info.advance;
                m.InkTop = any ? Math.Max(m.InkTop, info.maxY) : info.maxY;
                m.InkBottom = any ? Math.Min(m.InkBottom, info.minY) : info.minY;
                any = true;
            }
            return m;
        }
    }
}
