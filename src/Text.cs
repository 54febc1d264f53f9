/*
 * Fonts finds a loaded Font by its exact name, and TextPixels renders a string in that font into a
 * float coverage grid. Draw renders each glyph as a white quad on a black temporary render
 * texture, reads the result back, and merges its red channel into the caller's array. Because of
 * this, several calls can fill one buffer with several lines.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // The loaded Font assets, looked up by name and cached.
    internal static class Fonts
    {
        private static readonly Dictionary<string, Font> cache =
            new Dictionary<string, Font>();

        internal static Font Find(string name)
        {
            Font f;
            // Misses are not cached, so every failed lookup scans again. FindObjectsOfTypeAll also
            // finds loaded assets that are not in any scene.
            if (cache.TryGetValue(name, out f) && f != null) return f;
            foreach (Font candidate in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (candidate == null || candidate.name != name) continue;
                cache[name] = candidate;
                return candidate;
            }
            return null;
        }
    }

    internal static class TextPixels
    {
        // The text's coverage of an image of (w, h) pixels, with the string
        // centred at (centreX, centreY) counted from the image's top. Each
        // pixel keeps the larger of its old and new coverage, so lines stack.
        internal static bool Draw(Font font, string text, int px, int w, int h,
            float centreX, float centreY, float[] coverage)
        {
            if (font == null || string.IsNullOrEmpty(text)) return false;
            // This puts the glyphs into the font's texture at this size before their character
            // info and UVs are read.
            font.RequestCharactersInTexture(text, px);
            PlateFaces.Metrics metrics = PlateFaces.Measure(font, text, px);
            // The pen starts half the advance left of the centre: centreX 400 with an advance of
            // 300 starts at 100.
            float x = centreX - metrics.Advance / 2f;
            float baseline = centreY + (metrics.InkTop + metrics.InkBottom) / 2f;

            RenderTexture target = RenderTexture.GetTemporary(w, h, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // The previously active target is restored in finally.
            RenderTexture lastTarget = RenderTexture.active;
            Texture2D read = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            try
            {
                RenderTexture.active = target;
                GL.Clear(true, true, Color.black);
                GL.PushMatrix();
                // Top is 0 and bottom is h, so y grows downward, matching the top-based centreY
                // and coverage rows.
                GL.LoadPixelMatrix(0, w, h, 0);
                font.material.SetPass(0);
                GL.Begin(GL.QUADS);
                GL.Color(Color.white);
                foreach (char c in text)
                {
                    CharacterInfo info;
                    if (!font.GetCharacterInfo(c, out info, px)) continue;
                    float left = x + info.minX;
                    float right = x + info.maxX;
                    // Glyph y values count up from the baseline, so they are subtracted for this
                    // downward y.
                    float top = baseline - info.maxY;
                    float bottom = baseline - info.minY;
                    GL.TexCoord(info.uvTopLeft); GL.Vertex3(left, top, 0);
                    GL.TexCoord(info.uvTopRight); GL.Vertex3(right, top, 0);
                    GL.TexCoord(info.uvBottomRight); GL.Vertex3(right, bottom, 0);
                    GL.TexCoord(info.uvBottomLeft); GL.Vertex3(left, bottom, 0);
                    x += info.advance;
                }
                GL.End();
                GL.PopMatrix();

                // Reads from the active render texture. Rows come back bottom-up, which is why t
                // flips the row.
                read.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                Color32[] pixels = read.GetPixels32();
                for (int row = 0; row < h; row++)
                {
                    for (int col = 0; col < w; col++)
                    {
                        int t = (h - 1 - row) * w + col;
                        float c = pixels[row * w + col].r / 255f;
                        coverage[t] = System.Math.Max(coverage[t], c);
                    }
                }
                // Returns true even when some characters had no glyph; those characters were
                // skipped.
                return true;
            }
            finally
            {
                RenderTexture.active = lastTarget;
                RenderTexture.ReleaseTemporary(target);
                Object.Destroy(read);
            }
        }
    }
}
