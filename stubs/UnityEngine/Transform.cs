// Stand-in for the Unity engine's Transform: the hierarchy and local/world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform p;
        internal readonly List<Transform> kids = new List<Transform>();
        internal Transform() { }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value.normalized; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => p is null ? lp : p.TransformPoint(lp); set => lp = p is null ? value : p.InverseTransformPoint(value); }
        public Quaternion rotation { get => p is null ? lr : p.rotation * lr; set => lr = (p is null ? value : Quaternion.Inverse(p.rotation) * value).normalized; }
        /// <summary>
        /// This stub multiplies scales axis by axis and ignores rotation; Unity derives lossyScale
        /// from the whole world matrix, so under rotated, unevenly scaled parents the two can
        /// differ.
        /// </summary>
        public Vector3 lossyScale => p is null ? ls : Vector3.Scale(p.lossyScale, ls);
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Vector3 TransformPoint(Vector3 v) { Vector3 w = lp + lr * Vector3.Scale(ls, v); return p is null ? w : p.TransformPoint(w); }
        public Vector3 InverseTransformPoint(Vector3 v)
        {
            Vector3 l = Quaternion.Inverse(lr) * ((p is null ? v : p.InverseTransformPoint(v)) - lp);
            return new Vector3(Div(l.x, ls.x), Div(l.y, ls.y), Div(l.z, ls.z));
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { Vector3 d = worldPosition - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, worldUp); }

        public Transform parent { get => p; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (!(t.p is null)) t = t.p; return t; } }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is object && parent.destroyed) parent = null;
            if (parent is object && parent.IsChildOf(this)) { Debug.LogError("SetParent: a transform can't be parented under itself or its children."); return; }
            bool was = go.activeInHierarchy;
            int scene = root.go.sceneHandle;
            Vector3 wp = position, wsc = lossyScale;
            Quaternion wr = rotation;
            if (p is object) p.kids.Remove(this);
            p = parent;
            if (p is object) p.kids.Add(this);
            else go.sceneHandle = scene;
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                if (p is object) { Vector3 ps = p.lossyScale; ls = new Vector3(Div(wsc.x, ps.x), Div(wsc.y, ps.y), Div(wsc.z, ps.z)); }
                else ls = wsc;
            }
            GameObject.Activated(go, was);
        }

        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];
        /// <summary>
        /// A root transform always gives 0 in this stub, unlike Unity, which gives its place among
        /// the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => p is null ? 0 : p.kids.IndexOf(this);
        public bool IsChildOf(Transform parent) { for (Transform t = this; t is object; t = t.p) if (t == parent) return true; return false; }
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

        // A path of child names separated by '/'.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform k in t.kids) if (k.name == part) { next = k; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        // This transform and all below it, depth first.
        internal List<Transform> Subtree()
        {
            List<Transform> list = new List<Transform>();
            AddTo(list);
            return list;
        }
        void AddTo(List<Transform> list) { list.Add(this); foreach (Transform k in kids) k.AddTo(list); }
    }
}
