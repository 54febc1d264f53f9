// Stand-in for the Unity engine's drawing state: meshes, materials, shaders, renderers, cameras and lights (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's materials, meshes, renderers, cameras and lights as stored properties;
    /// nothing is drawn.
    /// </summary>
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    // Holds the ambient colour added to it.
    public struct SphericalHarmonicsL2
    {
        Color ambient;
        public void AddAmbientLight(Color color) => ambient = new Color(ambient.r + color.r, ambient.g + color.g, ambient.b + color.b, 1f);
        public void Clear() => ambient = default;
    }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal Shader(string name) { this.name = name; }
        // The same shader each time for a name.
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out Shader s) || !s) found[name] = s = new Shader(name) { isAsset = true };
            return s;
        }
    }

    public class Material : Object
    {
        static Material standard;
        internal static Material Default => standard ? standard : standard = new Material(Shader.Find("Standard")) { name = "Default-Material", isAsset = true };
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        List<string> keywords = new List<string>();
        int queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; queue = source.queue;
            floats = new Dictionary<string, float>(source.floats); colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures); keywords = new List<string>(source.keywords);
        }
        internal override Object CopySelf() => new Material(this);

        public Shader shader { get; set; }
        public Color color { get => colors.TryGetValue("_Color", out Color c) ? c : Color.white; set => colors["_Color"] = value; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// With no queue set, this stub reports 2000, while Unity reports the queue of the
        /// material's shader.
        /// </summary>
        public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>(value ?? new string[0]); }
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void SetFloat(string n, float v) => floats[n] = v;
        public void SetTexture(string n, Texture v) => textures[n] = v;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out Texture v) ? v : null;
        public bool SetPass(int pass) => true;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])(value ?? new Vector3[0]).Clone(); RecalculateBounds(); } }
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])(value ?? new int[0]).Clone(); }
        public Bounds bounds { get; set; }
        public bool isReadable { get; internal set; } = true;
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        internal override Object CopySelf()
        {
            Mesh m = (Mesh)base.CopySelf();
            m.verts = (Vector3[])verts.Clone(); m.tris = (int[])tris.Clone(); m.isReadable = true;
            return m;
        }
        // A box (or flat quad when a side is 0) of this size around the origin.
        internal static Mesh Box(Vector3 size)
        {
            Vector3 h = size * 0.5f;
            List<Vector3> v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
            Mesh m = new Mesh();
            m.vertices = v.ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return m;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool ownMaterials;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        // The renderer's own copies, made on first use.
        public Material material { get => materials.Length > 0 ? mats[0] : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!ownMaterials) { for (int i = 0; i < mats.Length; i++) if (mats[i]) mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" }; ownMaterials = true; }
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
        // World box of the mesh's bounds, or a point at the transform.
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                return m ? PhysicsStep.WorldBox(transform, m.bounds.center, m.bounds.size) : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class AnimationCurve
    {
        public AnimationCurve() { }
    }
    public sealed class Gradient { }
    public enum LineAlignment { View, TransformZ, Local = 1 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i]; }
        public bool useWorldSpace { get; set; } = true;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor, Depth, Nothing }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }

    public sealed class Camera : Behaviour
    {
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float aspect { get; set; } = 16f / 9f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float fieldOfView { get; set; } = 60f;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public void Render() { }   // draws nothing
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public int cullingMask { get; set; } = -1;
        public float intensity { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public LightType type { get; set; } = LightType.Point;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
        public static bool fog { get; set; }
    }
}
