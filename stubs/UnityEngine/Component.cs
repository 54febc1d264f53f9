// Stand-in for the Unity engine's Component, Behaviour and MonoBehaviour: lifecycle messages, enabled, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's Component, Behaviour and MonoBehaviour with messages called by reflection.
    /// Message finds a declared method with at most one parameter on the script's type or its bases
    /// below MonoBehaviour, and caches the result. Send invokes it and logs any exception. Wake and
    /// StartOnce run Awake, OnEnable and Start, and destroying a behaviour sends OnDisable and
    /// OnDestroy and stops its coroutines. Coroutine.Run resumes coroutines once per phase,
    /// stopping those whose owner is destroyed or inactive. Each coroutine advances a stack of
    /// nested enumerators and waits on WaitForSeconds in Time.time, fixed-update, end-of-frame or
    /// another Coroutine; any other yielded value waits one frame.
    /// </summary>
    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public string tag { get => go.tag; set => go.tag = value; }
        internal override string GetName() => go != null ? go.name : base.GetName();
        internal override void SetName(string value) { if (go != null) go.name = value; else base.SetName(value); }
        internal override bool Findable => go != null && go.Findable;
        public bool CompareTag(string t) => go.tag == t;
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        internal override void DestroyNow()
        {
            // Destroying a Transform whose GameObject still exists silently does nothing in this
            // stub, whereas Unity logs an error that destroying the transform component is not
            // allowed.
            if (destroyed || this is Transform && !go.destroyed) return;
            if (!(this is Transform)) go.comps.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        internal bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb && mb.awoken && go.activeInHierarchy) mb.Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        internal bool awoken, started;
        public MonoBehaviour() { all.Add(this); }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo c in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (c.Name == name && c.GetParameters().Length <= 1 && !c.ContainsGenericParameters) { m = c; break; }
            return messages[(type, name)] = m;
        }
        internal bool Has(string name) => Message(GetType(), name) != null;

        // Calls the message if the script declares it; an exception is logged and the frame goes on.
        internal object Send(string name, object arg = null)
        {
            MethodInfo m = Message(GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(this, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal void Wake()
        {
            if (!awoken) { awoken = true; Send("Awake"); }
            if (on && !destroyed && go.activeInHierarchy) Send("OnEnable");
        }

        internal void StartOnce()
        {
            started = true;
            if (Send("Start") is IEnumerator routine) StartCoroutine(routine);
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Begin(this, routine);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (awoken && on && go.activeInHierarchy) Send("OnDisable");
            if (awoken) Send("OnDestroy");
            Coroutine.StopAll(this);
            all.Remove(this);
            base.DestroyNow();
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        MonoBehaviour owner;
        internal bool done;
        Phase phase;
        int waitFrame;
        float until = float.NegativeInfinity;
        Coroutine waitFor;

        internal static Coroutine Begin(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            c.Advance();
            if (!c.done) running.Add(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner) { foreach (Coroutine c in running) if (c.owner == (object)owner) c.done = true; }

        // Resumes every coroutine waiting for this phase whose wait is over; a finished one leaves the list.
        internal static void Run(Phase phase)
        {
            foreach (Coroutine c in running.ToArray())
            {
                if (c.done || !c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; continue; }
                if (c.phase != phase) continue;
                if (phase != Phase.EndOfFrame && Time.frameCount <= c.waitFrame) continue;
                if (Time.time + 1e-4f < c.until || c.waitFor != null && !c.waitFor.done) continue;
                c.Advance();
            }
            running.RemoveAll(c => c.done);
        }

        void Advance()
        {
            phase = Phase.Update; until = float.NegativeInfinity; waitFor = null; waitFrame = Time.frameCount;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is WaitForSeconds s) until = Time.time + s.seconds;
                else if (y is WaitForFixedUpdate) phase = Phase.Fixed;
                else if (y is WaitForEndOfFrame) phase = Phase.EndOfFrame;
                else if (y is Coroutine other) waitFor = other;
                return;
            }
            done = true;
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Waits while keepWaiting is true, checked once a frame.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public float waitTime { get; set; }
        public override bool keepWaiting => Time.realtimeSinceStartup + 1e-4f < until;
    }
}
