// Stand-in for the Unity engine's AssetBundle, reading the stand-in's own JSON bundle format:
// {"assets":[...]}, one object an asset with its "type" (Mesh, Texture2D, Font, Material, GameObject) and "name";
// a GameObject lists its "components" by full type name with their field values ("@NAME" for another asset) and its "children".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();
        readonly Dictionary<string, Object> named = new Dictionary<string, Object>();
        readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Unlike Unity, which reads a built archive and loads its assets only when asked, this
        /// stub builds every asset in the JSON file at once. A file it cannot parse, or one that
        /// names an unknown asset type or a missing member, logs an error and gives null. Unity
        /// also refuses, with an error and null, a second load of a bundle that is still loaded;
        /// this stub has no such check and builds a fresh copy each time.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            bool was = loadingAssets;
            loadingAssets = true;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                JsonElement list = doc.RootElement.GetProperty("assets");
                // meshes, textures and fonts first, then materials, then the GameObjects that use them
                foreach (string pass in new[] { "", "Material", "GameObject" })
                    foreach (JsonElement e in list.EnumerateArray())
                    {
                        string type = e.GetProperty("type").GetString();
                        if (type == pass || pass == "" && type != "Material" && type != "GameObject") bundle.Add(bundle.Build(type, e));
                    }
                bundle.isAsset = false;
                return bundle;
            }
            catch (Exception e)
            {
                Debug.LogError("Unable to read archive file " + path + ": " + e.Message);
                DestroyImmediate(bundle);
                return null;
            }
            finally { loadingAssets = was; }
        }

        void Add(Object asset) { assets.Add(asset); named[asset.name] = asset; }

        public T[] LoadAllAssets<T>() where T : Object { List<T> l = new List<T>(); foreach (Object o in assets) if (o is T t && o) l.Add(t); return l.ToArray(); }
        public T LoadAsset<T>(string name) where T : Object
        {
            foreach (Object o in assets) if (o is T t && o && string.Equals(o.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        Object Build(string type, JsonElement e)
        {
            string name = Text(e, "name");
            switch (type)
            {
                case "Mesh":
                    Mesh mesh = new Mesh { name = name };
                    if (e.TryGetProperty("vertices", out JsonElement v)) mesh.vertices = (Vector3[])Value(v, typeof(Vector3[]));
                    if (e.TryGetProperty("triangles", out JsonElement t)) mesh.triangles = (int[])Value(t, typeof(int[]));
                    return mesh;
                case "Texture2D":
                    Texture2D tex = new Texture2D(e.GetProperty("width").GetInt32(), e.GetProperty("height").GetInt32()) { name = name };
                    if (e.TryGetProperty("fill", out JsonElement f)) tex.fill = (Color32)Value(f, typeof(Color32));
                    return tex;
                case "Font":
                    return new Font(name) { fontSize = e.TryGetProperty("fontSize", out JsonElement s) ? s.GetInt32() : 16 };
                case "Material":
                    string shaderName = Text(e, "shader") ?? "Standard";
                    if (!shaders.TryGetValue(shaderName, out Shader shader)) shaders[shaderName] = shader = new Shader(shaderName);
                    Material mat = new Material(shader) { name = name };
                    string texName = Text(e, "mainTexture");
                    if (texName != null) mat.mainTexture = named.TryGetValue(texName, out Object o) ? o as Texture : null;
                    if (e.TryGetProperty("color", out JsonElement c)) mat.color = (Color)Value(c, typeof(Color));
                    return mat;
                case "GameObject":
                    return Prefab(e, null);
            }
            throw new FormatException("unknown asset type " + type);
        }

        GameObject Prefab(JsonElement e, Transform parent)
        {
            GameObject go = new GameObject(Text(e, "name") ?? "GameObject");
            if (e.TryGetProperty("layer", out JsonElement layer)) go.layer = layer.GetInt32();
            if (e.TryGetProperty("tag", out JsonElement tag)) go.tag = tag.GetString();
            if (e.TryGetProperty("active", out JsonElement active)) go.activeFlag = active.GetBoolean();
            Transform t = go.transform;
            if (e.TryGetProperty("position", out JsonElement p)) t.lp = (Vector3)Value(p, typeof(Vector3));
            if (e.TryGetProperty("euler", out JsonElement r)) t.lr = Quaternion.Euler((Vector3)Value(r, typeof(Vector3)));
            if (e.TryGetProperty("scale", out JsonElement s)) t.ls = (Vector3)Value(s, typeof(Vector3));
            if (parent is object) { t.p = parent; parent.kids.Add(t); }
            if (e.TryGetProperty("components", out JsonElement comps))
                foreach (JsonElement c in comps.EnumerateArray())
                {
                    string typeName = c.GetProperty("type").GetString();
                    Type type = Resolve(typeName);
                    if (type == null) { Debug.LogWarning("AssetBundle: " + go.name + " names a missing component type " + typeName); continue; }
                    Component comp = go.GetComponent(type) is Transform tr && type == typeof(Transform) ? tr : go.AddComponent(type);
                    foreach (JsonProperty prop in c.EnumerateObject()) if (prop.Name != "type") Set(comp, prop.Name, prop.Value);
                }
            if (e.TryGetProperty("children", out JsonElement kids))
                foreach (JsonElement k in kids.EnumerateArray()) Prefab(k, t);
            return go;
        }

        static Type Resolve(string fullName)
        {
            Type t = Type.GetType(fullName);
            for (int round = 0; t == null && round < 2; round++)
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if ((t = a.GetType(fullName)) != null) break;
                if (t == null && round == 0) try { Assembly.Load("Assembly-CSharp"); } catch (Exception) { }
            }
            return t;
        }

        void Set(object target, string member, JsonElement value)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(member, all | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, Value(value, f.FieldType)); return; }
                PropertyInfo p = t.GetProperty(member, all | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(target, Value(value, p.PropertyType)); return; }
            }
            throw new FormatException(target.GetType().Name + " has no member " + member);
        }

        // A JSON value as the member's type: numbers, strings, bools, [x,y,z] vectors, "@NAME" asset references and arrays.
        object Value(JsonElement v, Type type)
        {
            if (v.ValueKind == JsonValueKind.Null) return null;
            if (v.ValueKind == JsonValueKind.String && typeof(Object).IsAssignableFrom(type))
            {
                string s = v.GetString();
                return s.StartsWith("@") && named.TryGetValue(s.Substring(1), out Object o) ? o : throw new FormatException("no asset " + s);
            }
            if (v.ValueKind == JsonValueKind.Array)
            {
                float F(int i) => v[i].GetSingle();
                int n = v.GetArrayLength();
                if (type == typeof(Vector3)) return new Vector3(F(0), F(1), F(2));
                if (type == typeof(Vector2)) return new Vector2(F(0), F(1));
                if (type == typeof(Quaternion)) return new Quaternion(F(0), F(1), F(2), F(3));
                if (type == typeof(Color)) return new Color(F(0), F(1), F(2), n > 3 ? F(3) : 1f);
                if (type == typeof(Color32)) return new Color32(v[0].GetByte(), v[1].GetByte(), v[2].GetByte(), n > 3 ? v[3].GetByte() : (byte)255);
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                Array a = Array.CreateInstance(element, n);
                for (int i = 0; i < n; i++) a.SetValue(Value(v[i], element), i);
                if (type.IsArray) return a;
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object x in a) list.Add(x);
                return list;
            }
            if (type.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(type, v.GetString()) : Enum.ToObject(type, v.GetInt64());
            if (v.ValueKind == JsonValueKind.Object) return JsonSerializer.Deserialize(v.GetRawText(), type, JsonUtility.Options(false));
            return JsonSerializer.Deserialize(v.GetRawText(), type);
        }

        static string Text(JsonElement e, string key) => e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
