// Stand-in for the Unity engine's physics components: colliders, rigidbodies, joints and a plain trigger check of boxes.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's physics types with plain properties, and sends trigger enter and exit
    /// messages from a per-step test of whether another collider's position lies inside a box
    /// trigger.
    /// </summary>
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public Collider() { all.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal override void DestroyNow() { all.Remove(this); base.DestroyNow(); }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => PhysicsStep.WorldBox(transform, center, size);
        // Whether a world point lies in the box, in the box's own space.
        internal bool Holds(Vector3 world)
        {
            Vector3 l = transform.InverseTransformPoint(world) - center, h = size * 0.5f;
            return System.Math.Abs(l.x) <= System.Math.Abs(h.x) && System.Math.Abs(l.y) <= System.Math.Abs(h.y) && System.Math.Abs(l.z) <= System.Math.Abs(h.z);
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;   // 0 x, 1 y, 2 z
        public override Bounds bounds
        {
            get
            {
                float d = radius * 2f, l = System.Math.Max(height, d);
                Vector3 size = new Vector3(direction == 0 ? l : d, direction == 1 ? l : d, direction == 2 ? l : d);
                return PhysicsStep.WorldBox(transform, center, size);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh ? PhysicsStep.WorldBox(transform, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void WakeUp() { }   // nothing sleeps in the stand-in
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
    }

    internal static class PhysicsStep
    {
        // The world axis-aligned box around a local box of the transform.
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Bounds b = new Bounds(t.TransformPoint(center - h), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
            return b;
        }

        static readonly HashSet<(int, int)> inside = new HashSet<(int, int)>();
        static bool On(Collider c) => c && c.enabled && !c.isAsset && c.gameObject.activeInHierarchy;

        // Once a fixed step: a collider whose position comes into a trigger box sends OnTriggerEnter(other) to the
        // trigger's scripts, and OnTriggerExit when it leaves.
        internal static void CheckTriggers()
        {
            Collider[] colliders = Collider.all.ToArray();
            foreach (Collider c in colliders)
            {
                if (!(c is BoxCollider box) || !box.isTrigger) continue;
                bool live = On(box);
                foreach (Collider other in colliders)
                {
                    if (other == (object)box || other.go == box.go) continue;
                    (int, int) key = (box.id, other.id);
                    bool both = live && On(other), now = both && box.Holds(other.transform.position);
                    if (now == inside.Contains(key)) continue;
                    if (now) inside.Add(key); else inside.Remove(key);
                    if (!both) continue;
                    foreach (Component comp in box.go.comps.ToArray())
                        if (comp is MonoBehaviour mb && mb.awoken && !mb.destroyed) mb.Send(now ? "OnTriggerEnter" : "OnTriggerExit", other);
                }
            }
        }
    }
}
