// Stand-in for the Unity engine's Object: instance ids, the Unity null, names, Destroy, Instantiate and the Find calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();      // every object not destroyed
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static bool loadingAssets;                                     // set while an AssetBundle builds its objects
        static int lastId;
        internal int id;
        internal bool destroyed, isAsset;
        string objectName = "";

        public Object() { id = ++lastId; isAsset = loadingAssets; live.Add(this); }

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => objectName;
        internal virtual void SetName(string value) => objectName = value ?? "";
        public int GetInstanceID() => id;

        static bool Dead(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool da = Dead(a), db = Dead(b); return da || db ? da && db : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Destroy waits for the end of the frame; DestroyImmediate acts at once.
        public static void Destroy(Object obj) { if (obj && !pendingDestroy.Contains(obj)) pendingDestroy.Add(obj); }
        /// <summary>
        /// Assets are destroyed at once here as well, while Unity's DestroyImmediate refuses to
        /// destroy an asset unless destroying assets is explicitly allowed.
        /// </summary>
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }
        internal static void FlushDestroys()
        {
            Object[] list = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (Object o in list) if (o) o.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.sceneHandle = SceneManagement.SceneManager.DontDestroyHandle;
        }

        // Live scene objects only: no assets, nothing on an inactive GameObject.
        internal virtual bool Findable => !isAsset;
        public static T[] FindObjectsOfType<T>() where T : Object => Collect<T>(false);
        public static T FindObjectOfType<T>() where T : Object { T[] a = Collect<T>(false); return a.Length > 0 ? a[0] : null; }
        internal static T[] Collect<T>(bool all)
        {
            List<T> found = new List<T>();
            foreach (Object o in live.ToArray()) if (o is T t && !o.destroyed && (all || o.Findable)) found.Add(t);
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Clone(original, parent, worldPositionStays, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Clone(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Clone(original, parent, false, true, position, rotation);

        // A copy of a plain object (Mesh, Material, ...); GameObjects and components copy their hierarchy instead.
        internal virtual Object CopySelf()
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = ++lastId; copy.destroyed = false; copy.isAsset = loadingAssets;
            live.Add(copy);
            return copy;
        }

        static Object Clone(Object original, Transform parent, bool stays, bool posed, Vector3 position, Quaternion rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object plain = original.CopySelf();
                plain.name = original.name + "(Clone)";
                return plain;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform, from = source.transform;
            if (posed) { t.SetParent(parent, false); t.position = position; t.rotation = rotation; }
            else if (parent != null && !stays) t.SetParent(parent, false);
            else
            {
                t.position = from.position; t.rotation = from.rotation; t.localScale = from.lossyScale;
                if (parent != null) t.SetParent(parent, true);
            }
            GameObject.Activated(copy, false);
            return original is Component oc ? map[oc] : copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.activeFlag = source.activeFlag;
            map[source] = copy;
            Transform st = source.transform, ct = copy.transform;
            map[st] = ct;
            ct.lp = st.lp; ct.lr = st.lr; ct.ls = st.ls;
            foreach (Component c in source.comps)
            {
                if (c is Transform) continue;
                Component n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = copy;
                copy.comps.Add(n);
                if (c is Behaviour b) ((Behaviour)n).on = b.on;
                map[c] = n;
            }
            foreach (Transform child in st.kids)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.p = ct;
                ct.kids.Add(cc.transform);
            }
            return copy;
        }

        static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        // Every instance field is copied; references into the copied hierarchy point at the copies. Fields marked
        // [NonSerialized], delegates and the runtime's own collections other than List keep what the constructor gave.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            // Private fields lacking [SerializeField] are copied as well, unlike Unity's
            // Instantiate, which copies only serialized fields and leaves the others at the values
            // the new instance was constructed with.
            for (Type t = from.GetType(); t != null && !engineBases.Contains(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    object v = f.GetValue(from);
                    if (v != null && Kept(v.GetType())) continue;
                    f.SetValue(to, Remap(v, map, 0));
                }
        }

        static bool Kept(Type t) => typeof(Delegate).IsAssignableFrom(t)
            || t.Assembly == typeof(object).Assembly && !t.IsArray && !t.IsValueType && t != typeof(string) && !IsList(t);
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        static object Remap(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object n) ? n : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 10) return v;
            if (v is Array a)
            {
                Array b = (Array)a.Clone();
                if (!t.GetElementType().IsPrimitive) for (int i = 0; i < b.Length; i++) b.SetValue(Remap(a.GetValue(i), map, depth + 1), i);
                return b;
            }
            if (IsList(t))
            {
                IList l = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) l.Add(Remap(e, map, depth + 1));
                return l;
            }
            if (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly)
            {
                object c = memberwise.Invoke(v, null);
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(c, Remap(f.GetValue(v), map, depth + 1));
                return c;
            }
            return v;
        }
    }

    public static class Resources
    {
        // Every live object, assets and inactive objects included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Collect<T>(true);
    }
}
