// Stand-in for the Unity engine's GameObject: components, activation, layers, tags, scenes and primitives.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new List<Component>();
        internal bool activeFlag = true;
        internal int sceneHandle;
        /// <summary>
        /// Any int is stored as the layer here, while Unity reports an error for layers outside 0
        /// to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when the tag is
        /// not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            if (!isAsset) sceneHandle = SceneManager.ActiveHandle;
            comps.Add(new Transform { go = this });
        }

        public Transform transform => (Transform)comps[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy { get { Transform p = transform.p; return activeFlag && (p is null || p.gameObject.activeInHierarchy); } }
        internal override bool Findable => !isAsset && activeInHierarchy;
        public Scene scene { get { GameObject root = transform.root.gameObject; return new Scene(root.isAsset ? 0 : root.sceneHandle); } }
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            bool was = activeInHierarchy;
            activeFlag = value;
            Activated(this, was);
        }

        // Runs Awake/OnEnable or OnDisable through the subtree when its activeInHierarchy changed from 'was'.
        internal static void Activated(GameObject g, bool was)
        {
            bool now = g.activeInHierarchy;
            if (was == now || g.isAsset) return;
            Walk(g.transform, now, true);
        }

        static void Walk(Transform t, bool now, bool top)
        {
            if (t.destroyed || !top && !t.gameObject.activeFlag) return;   // an inactive child keeps its subtree as it was
            foreach (Component c in t.gameObject.comps.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (now) mb.Wake();
                    else { if (mb.awoken && mb.on) mb.Send("OnDisable"); Coroutine.StopAll(mb); }
                }
            foreach (Transform k in t.kids.ToArray()) Walk(k, now, false);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            Component c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (c is MonoBehaviour mb && !isAsset && activeInHierarchy) mb.Wake();
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in comps) if (c is T t && !c.destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in comps) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public T[] GetComponents<T>() => Gather<T>(typeof(T), false, true, false).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) { List<T> l = Gather<T>(typeof(T), true, includeInactive, true); return l.Count > 0 ? l[0] : default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Gather<T>(typeof(T), true, includeInactive, false).ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Gather<Component>(type, true, includeInactive, false).ToArray();
        // Only active GameObjects are searched.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t is object; t = t.p)
                if (t.gameObject.activeInHierarchy) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        List<T> Gather<T>(Type type, bool children, bool includeInactive, bool firstOnly)
        {
            List<T> found = new List<T>();
            foreach (Transform t in children ? transform.Subtree() : new List<Transform> { transform })
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.comps)
                    if (!c.destroyed && type.IsInstanceOfType(c) && c is T tc) { found.Add(tc); if (firstOnly) return found; }
            }
            return found;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Transform tr = transform;
            foreach (Transform child in tr.kids.ToArray()) child.gameObject.DestroyNow();
            for (int i = comps.Count - 1; i > 0; i--) comps[i].DestroyNow();
            if (tr.p is object) tr.p.kids.Remove(tr);
            base.DestroyNow();
            tr.DestroyNow();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // Every shape but Quad and Plane gets a unit box mesh here, where Unity builds real
            // sphere, capsule and cylinder meshes.
            Mesh mesh = type == PrimitiveType.Quad ? Mesh.Box(new Vector3(1f, 1f, 0f)) : type == PrimitiveType.Plane ? Mesh.Box(new Vector3(10f, 0f, 10f)) : Mesh.Box(Vector3.one);
            mesh.name = type.ToString();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            // Sphere, Capsule and Cylinder get a BoxCollider in this stub, whereas Unity gives the
            // sphere a SphereCollider and the capsule and cylinder a CapsuleCollider.
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane) go.AddComponent<MeshCollider>().sharedMesh = mesh;
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }
}
