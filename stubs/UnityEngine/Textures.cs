// Stand-in for the Unity engine's textures, render textures, GL quads and PNG encoding (pixels are real, nothing is sampled).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity textures with real Color32 pixel arrays that GL quads fill, ReadPixels copies
    /// and EncodeToPNG writes out.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels;          // row 0 at the bottom
        internal Color32 fill;              // every pixel's colour until written
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        internal Color32[] Pixels { get { if (pixels == null) { pixels = new Color32[Math.Max(0, w * h)]; if (fill.a != 0 || fill.r != 0 || fill.g != 0 || fill.b != 0) Array.Fill(pixels, fill); } return pixels; } }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        /// <summary>
        /// The format, mip chain and linear flag are ignored; every texture holds Color32 pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { w = width; h = height; }
        public bool isReadable { get; internal set; } = true;
        internal override Object CopySelf() { Texture2D t = (Texture2D)base.CopySelf(); t.pixels = (Color32[])Pixels.Clone(); return t; }

        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        public void SetPixels32(Color32[] colors) { if (colors.Length != w * h) throw new ArgumentException("SetPixels32: wrong number of pixels"); pixels = (Color32[])colors.Clone(); }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        // Copies the rect of the active render texture to (destX, destY) of this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture, Unity reads from the screen, but this stub logs an
            // error and copies nothing.
            if (!rt) { Debug.LogError("ReadPixels: no active RenderTexture."); return; }
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.w || sy >= rt.h || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    Pixels[dy * w + dx] = rt.Pixels[sy * rt.w + sx];
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        static RenderTexture current;
        bool created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { w = width; h = height; }
        public int antiAliasing { get; set; } = 1;
        public static RenderTexture active { get => current; set { current = value; if (value) value.Create(); } }
        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void Release() { created = false; pixels = null; }
        /// <summary>
        /// Each call makes a new texture, unlike Unity, which reuses pooled temporaries;
        /// ReleaseTemporary then destroys it at once rather than returning it to a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) { temp.Release(); Object.DestroyImmediate(temp); } }
    }

    // Immediate drawing into the active RenderTexture: each quad fills the rectangle it spans with the current colour.
    public static class GL
    {
        public const int QUADS = 7;
        // pixel = (v - origin) * scale
        static float ox, oy, sx = 1f, sy = 1f;
        static readonly Stack<float[]> saved = new Stack<float[]>();
        static readonly List<Vector3> quad = new List<Vector3>();
        static Color32 colour = new Color32(255, 255, 255, 255);
        static int mode = -1;

        public static void PushMatrix() => saved.Push(new[] { ox, oy, sx, sy });
        public static void PopMatrix() { if (saved.Count > 0) { float[] m = saved.Pop(); ox = m[0]; oy = m[1]; sx = m[2]; sy = m[3]; } }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
            RenderTexture rt = RenderTexture.active;
            int w = rt ? rt.w : 1, h = rt ? rt.h : 1;
            ox = left; oy = bottom; sx = w / (right - left); sy = h / (top - bottom);
        }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            RenderTexture rt = RenderTexture.active;
            if (clearColor && rt) Array.Fill(rt.Pixels, (Color32)backgroundColor);
        }
        public static void Begin(int mode) { GL.mode = mode; quad.Clear(); }
        public static void End() { mode = -1; quad.Clear(); }
        public static void Color(Color c) => colour = c;
        public static void TexCoord(Vector3 v) { }
        public static void Vertex3(float x, float y, float z)
        {
            // Only QUADS draws here, and each quad fills its axis-aligned rectangle with one
            // colour, ignoring texture coordinates and depth; Unity also draws other modes such as
            // LINES and TRIANGLES.
            if (mode != QUADS) return;
            quad.Add(new Vector3((x - ox) * sx, (y - oy) * sy, z));
            if (quad.Count < 4) return;
            Vector3 a = quad[0], b = a;
            foreach (Vector3 v in quad) { a = Vector3.Min(a, v); b = Vector3.Max(b, v); }
            quad.Clear();
            RenderTexture rt = RenderTexture.active;
            if (!rt) return;
            // pixels whose centres lie inside the rectangle
            int x0 = Math.Max(0, (int)Math.Ceiling(a.x - 0.5f)), x1 = Math.Min(rt.w, (int)Math.Ceiling(b.x - 0.5f));
            int y0 = Math.Max(0, (int)Math.Ceiling(a.y - 0.5f)), y1 = Math.Min(rt.h, (int)Math.Ceiling(b.y - 0.5f));
            for (int py = y0; py < y1; py++) for (int px = x0; px < x1; px++) rt.Pixels[py * rt.w + px] = colour;
        }
    }

    public static class ImageConversion
    {
        // A real PNG: 8-bit RGBA, rows from the top, zlib-compressed.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.Pixels;
            MemoryStream raw = new MemoryStream();
            using (ZLibStream z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = h - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++) { Color32 c = px[y * w + x]; z.Write(new[] { c.r, c.g, c.b, c.a }); }
                }
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] head = new byte[13];
            Big(head, 0, w); Big(head, 4, h); head[8] = 8; head[9] = 6;
            Chunk(png, "IHDR", head);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Big(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] b = new byte[4];
            Big(b, 0, data.Length); s.Write(b);
            byte[] td = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(td, 0); data.CopyTo(td, 4);
            s.Write(td);
            Big(b, 0, (int)Crc(td)); s.Write(b);
        }

        static uint[] table;
        static uint Crc(byte[] data)
        {
            if (table == null)
            {
                table = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; table[n] = c; }
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte d in data) crc = table[(crc ^ d) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }
}
