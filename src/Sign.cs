/*
 * Builds a sign under a given parent: two cubes without colliders form the post and the board, and
 * a quad carries a texture that Paint makes once. Materials are copied from the primitive's
 * default material once per part name and then reused by every later sign, so all signs share
 * three materials and one texture. Paint draws the two text lines through TextPixels into a
 * coverage buffer, then blends the frame and the lettering into a mipmapped RGBA texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // The SHIPWRIGHT sign over the area: a short post and a board, with the
    // message painted onto the board.
    internal static class Sign
    {
        internal static void Build(Transform parent)
        {
            GameObject sign = new GameObject("Shipwright sign");
            sign.transform.SetParent(parent, false);

            // The post is 1.3 tall with its centre at 0.65, so its foot rests on the parent's
            // origin. The board's centre at 1.12 sits near the top of the post.
            Box(sign.transform, "post", new Vector3(0.09f, 1.30f, 0.09f),
                new Vector3(0f, 0.65f, 0f), Colour(0x5f4129));
            Box(sign.transform, "board", new Vector3(0.80f, 0.44f, 0.045f),
                new Vector3(0f, 1.12f, 0.07f), Colour(0xa97c50));

            // the message, painted
            GameObject painted = GameObject.CreatePrimitive(PrimitiveType.Quad);
            painted.name = "painted";
            // The collider is removed so the sign blocks nothing; Destroy takes effect at the end
            // of the frame.
            Object.Destroy(painted.GetComponent<Collider>());
            painted.transform.SetParent(sign.transform, false);
            // The board's front face lies at 0.07 + 0.045/2 = 0.0925, so the quad at 0.0935 sits
            // just in front of it. The 180° turn points its visible side out along +z, and its
            // 0.76 × 0.42 size leaves a rim of the 0.80 × 0.44 board showing.
            painted.transform.localPosition = new Vector3(0f, 1.12f, 0.0935f);
            painted.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            painted.transform.localScale = new Vector3(0.76f, 0.42f, 1f);
            Renderer rend = painted.GetComponent<Renderer>();
            rend.sharedMaterial = Shared(rend, "painted", m => { m.mainTexture = Paint(); });
        }

        private static void Box(Transform parent, string name, Vector3 size,
            Vector3 position, Color colour)
        {
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = name;
            Object.Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(parent, false);
            o.transform.localPosition = position;
            o.transform.localScale = size;
            Renderer rend = o.GetComponent<Renderer>();
            rend.sharedMaterial = Shared(rend, name, m => { m.color = colour; });
        }

        private static readonly Dictionary<string, Material> materials =
            new Dictionary<string, Material>();

        /// <summary>
        /// Returns the cached material for a part. Otherwise it copies the renderer's current
        /// shared material, lets dress set the colour or texture, and zeroes the Standard shader's
        /// gloss, metallic and specular settings. A destroyed cached material fails the null check
        /// and is made again. Once a part is cached, the dress passed by later calls is ignored.
        /// </summary>
        private static Material Shared(Renderer renderer, string part,
            System.Action<Material> dress)
        {
            Material m;
            if (materials.TryGetValue(part, out m) && m != null) return m;
            m = new Material(renderer.sharedMaterial);
            m.name = "Shipwright sign " + part;
            dress(m);
            m.SetFloat("_Glossiness", 0f);
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_SpecularHighlights", 0f);
            m.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            m.SetFloat("_GlossyReflections", 0f);
            m.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            materials[part] = m;
            return m;
        }

        private const int W = 800;
        private const int H = 440;
        private static Texture2D paint;

        // The board's texture: a framed plate with the two lines of text,
        // built once.
        private static Texture2D Paint()
        {
            // The texture is built once and then reused by every sign.
            if (paint != null) return paint;
            Font immortal = Fonts.Find("IMMORTAL");
            float[] cov = new float[W * H];
            // Coverage rows count from the top: both lines are centred at x 400, at y 147 and 293
            // of 440. Because || stops at the first false, the second line is not drawn if the
            // first fails.
            if (!TextPixels.Draw(immortal, "SHIPWRIGHT", 92, W, H, 400f, 147f, cov) ||
                !TextPixels.Draw(immortal, "materials here", 88, W, H, 400f, 293f, cov))
            {
                Log.Warn("The SHIPWRIGHT sign's font IMMORTAL was not found: " +
                    "the sign shows its frame only.");
            }

            paint = new Texture2D(W, H, TextureFormat.RGBA32, true);
            Color32 gold = Colour(0xa97c50);
            Color32 border = new Color32(36, 20, 8, 230);
            Color32 ground = new Color32(28, 16, 6, 255);
            Color32[] px = new Color32[W * H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Texture rows run from the bottom, so cy flips y into the top-based rows of
                    // cov: y = 0 reads cy = 439.
                    int cy = H - 1 - y;
                    // The frame is a 13-pixel band around a rectangle inset 26 pixels. A pixel is
                    // in it when x is within 6 of 26 or 774, or cy is within 6 of 26 or 414, with
                    // x in [20, 780] and cy in [20, 420].
                    bool frame = InBand(x, 26, W - 26) && InBand(cy, 26, H - 26) &&
                        (System.Math.Abs(x - 26) <= 6 || System.Math.Abs(x - (W - 26)) <= 6 ||
                         System.Math.Abs(cy - 26) <= 6 || System.Math.Abs(cy - (H - 26)) <= 6);
                    // The frame colour is gold moved 230/255 of the way toward the border colour.
                    Color32 bg = frame ? Color32.Lerp(gold, border, border.a / 255f) : gold;
                    // Text coverage darkens the pixel toward ground, by at most 95% where coverage
                    // is full.
                    px[y * W + x] = Color32.Lerp(bg, ground, cov[cy * W + x] * 0.95f);
                }
            }
            paint.SetPixels32(px);
            // Passing true also recalculates the mipmap levels.
            paint.Apply(true);
            return paint;
        }

        /// <summary>
        /// True when v lies in the range widened by 6 on each side.
        /// </summary>
        private static bool InBand(int v, int from, int to)
        {
            return v >= from - 6 && v <= to + 6;
        }

        /// <summary>
        /// Splits 0xRRGGBB into bytes with full alpha: 0x102030 gives (16, 32, 48, 255).
        /// </summary>
        private static Color Colour(int rgb)
        {
            return new Color32(
                (byte)((rgb >> 16) & 0xff), (byte)((rgb >> 8) & 0xff),
                (byte)(rgb & 0xff), 255);
        }
    }
}
