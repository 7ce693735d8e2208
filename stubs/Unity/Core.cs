// Stand-in for UnityEngine's object model (UnityEngine.CoreModule): objects, GameObjects,
// components, transforms and their lifecycle, coroutines and the frame loop that drives them.
// Only what Player Radio and the example host call; written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool destroyPending;
        [NonSerialized] private string _name;
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => (name ?? "") + " (" + GetType().Name + ")";

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroyPending) return;
            obj.destroyPending = true;
            Engine.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) { if (!(obj is null) && !obj.destroyed) Engine.DestroyNow(obj); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity accepts only root objects here and warns for any other; this stub marks the
            // root of whatever object it is given.
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Engine.CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            // Unity copies public and [SerializeField] fields; CopyFields here copies every
            // instance field that is not [NonSerialized] or readonly, including private ones.
            foreach (var kv in map) Engine.CopyFields(kv.Key, kv.Value, map);
            copy.transform.SetParent(parent, worldPositionStays);
            Engine.Register(copy);
            Engine.Activate(copy);
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
        {
            var list = new List<T>();
            foreach (var go in Engine.AllGameObjects())
            {
                if (go is T g) { if (inactive == FindObjectsInactive.Include || go.activeInHierarchy) list.Add(g); continue; }
                foreach (var c in go.components)
                    if (c is T t && (inactive == FindObjectsInactive.Include || (go.activeInHierarchy && (!(c is Behaviour b) || b.enabled))))
                        list.Add(t);
            }
            // The sort mode is ignored, so results always come in this stub's registration order;
            // Unity sorts by instance ID when InstanceID is asked for.
            return list.ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool dontDestroy, awakened;
        private bool _active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            Engine.Register(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal Component Attach(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            return c;
        }

        public Component AddComponent(Type t)
        {
            var c = Attach(t);
            if (activeInHierarchy) { Engine.Send(c, "Awake"); if (c is Behaviour b && b.enabled) Engine.Send(c, "OnEnable"); }
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (value == _active) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) Engine.Activate(this);
            else if (was && !activeInHierarchy) Engine.Deactivate(this);
        }

        /// <summary>
        /// Unity's GameObject.Find also accepts a path separated by '/'; here only the exact name
        /// is compared.
        /// </summary>
        public static GameObject Find(string name) => Engine.AllGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        [NonSerialized] private GameObject _go;
        public GameObject gameObject { get => _go; internal set => _go = value; }
        public Transform transform => _go.transform;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public string tag { get => _go.tag; set => _go.tag = value; }
        public bool CompareTag(string t) => _go.CompareTag(t);

        public T GetComponent<T>()
        {
            foreach (var c in _go.components) if (c is T t && !c.destroyed) return t;
            return default;
        }
        public T[] GetComponents<T>() => _go.components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                list.AddRange(t.GetComponents<T>());
                foreach (var ch in t.children) Walk(ch);
            }
            Walk(transform);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                if (gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started, awake;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.Coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in Engine.Coroutines) if (c.owner == this) c.done = true; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;
        /// <summary>
        /// The deadline is fixed when this object is created. Unity starts counting when the
        /// coroutine yields it, so a WaitForSeconds created early waits less here.
        /// </summary>
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
        private object _waiting;

        /// <summary>Runs the routine until it yields something to wait for; false once it has ended.</summary>
        internal bool Step()
        {
            while (!done)
            {
                if (owner == null || !owner.gameObject.activeInHierarchy) { done = true; break; }
                if (_waiting is AsyncOperation op && !op.isDone) return true;
                if (_waiting is Coroutine co && !co.done) return true;
                if (_waiting is WaitForSeconds w && Time.time < w.until) return true;
                _waiting = null;
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.LogException(e); done = true; break; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                _waiting = y;
                return true;
            }
            return false;
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public virtual Vector3 position
        {
            // World position is the parent's position plus localPosition, with no rotation or
            // scale, unlike Unity's Transform.
            get => (_parent != null ? _parent.position : Vector3.zero) + localPosition;
            set => localPosition = value - (_parent != null ? _parent.position : Vector3.zero);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            bool was = gameObject.activeInHierarchy;
            var world = position;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
            bool now = gameObject.activeInHierarchy;
            if (!was && now) Engine.Activate(gameObject);
            else if (was && !now) Engine.Deactivate(gameObject);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public int GetSiblingIndex() => _parent != null ? _parent.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.children.Remove(this);
            _parent.children.Insert(Math.Clamp(index, 0, _parent.children.Count), this);
        }
        /// <summary>
        /// This only subtracts the position; Unity also undoes the transform's rotation and scale,
        /// which this stub does not model.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 p) => p - position;
        internal virtual void CopyFrom(Transform t) { localPosition = t.localPosition; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        Vector2 ParentSize => _parent is RectTransform p ? p.rect.size : Vector2.zero;
        Vector2 Size => sizeDelta + Vector2.Scale(ParentSize, anchorMax - anchorMin);
        public Rect rect { get { var s = Size; return new Rect(-s.x * pivot.x, -s.y * pivot.y, s.x, s.y); } }

        public override Vector3 position
        {
            get
            {
                var ps = ParentSize;
                var pp = _parent is RectTransform p ? new Vector2(-ps.x * p.pivot.x, -ps.y * p.pivot.y) : Vector2.zero;
                var anchor = pp + Vector2.Scale(ps, (anchorMin + anchorMax) * 0.5f);
                var basePos = _parent != null ? _parent.position : Vector3.zero;
                return basePos + new Vector3(anchor.x + anchoredPosition.x, anchor.y + anchoredPosition.y, localPosition.z);
            }
            set { var d = value - position; anchoredPosition += new Vector2(d.x, d.y); }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect; var p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin, 0); corners[1] = p + new Vector3(r.xMin, r.yMax, 0);
            corners[2] = p + new Vector3(r.xMax, r.yMax, 0); corners[3] = p + new Vector3(r.xMax, r.yMin, 0);
        }

        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) { anchoredPosition = r.anchoredPosition; anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; sizeDelta = r.sizeDelta; }
        }
    }

    /// <summary>
    /// The player loop of this stand-in: the host (example/) calls <see cref="Frame"/> about 60 times a
    /// second; it runs Start, Update, coroutines, LateUpdate, audio, OnGUI and the deferred destroys.
    /// </summary>
    public static class Engine
    {
        static readonly List<GameObject> _objects = new List<GameObject>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Raised at the start of each frame, for parts of the stand-in that pump work each frame.</summary>
        public static event Action BeforeFrame;

        internal static void Register(GameObject go) { if (!_objects.Contains(go)) _objects.Add(go); }
        internal static IEnumerable<GameObject> AllGameObjects() => _objects.Where(g => !g.destroyed).ToList();

        public static void LogException(Exception e)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Console.WriteLine("[Error  :     Unity] " + e);
        }

        /// <summary>The message method (parameterless, or with <paramref name="args"/>) a type answers, cached.</summary>
        internal static MethodInfo Message(Type t, string name, params Type[] args)
        {
            lock (_messages)
            {
                if (_messages.TryGetValue((t, name), out var m)) return m;
                for (var k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                return _messages[(t, name)] = m;
            }
        }

        internal static void Send(Component c, string message)
        {
            if (c.destroyed) return;
            if (message == "Awake") { if (c is MonoBehaviour mb0 && mb0.awake) return; if (c is MonoBehaviour mb1) mb1.awake = true; }
            var m = Message(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (Exception e) { LogException(e); }
        }

        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components.ToList())
            {
                Send(c, "Awake");
                if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
            }
            foreach (var ch in go.transform.children.ToList()) Activate(ch.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.components.ToList()) if (c is Behaviour b && b.enabled) Send(c, "OnDisable");
            foreach (var ch in go.transform.children.ToList()) if (ch.gameObject.activeSelf) Deactivate(ch.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var ch in go.transform.children.ToList()) DestroyNow(ch.gameObject);
                if (go.activeInHierarchy) foreach (var c in go.components.ToList()) if (c is Behaviour b && b.enabled) Send(c, "OnDisable");
                foreach (var c in go.components.ToList()) { if (!(c is MonoBehaviour mb) || mb.awake) Send(c, "OnDestroy"); c.destroyed = true; }
                go.transform._parent?.children.Remove(go.transform);
                go.destroyed = true;
                _objects.Remove(go);
            }
            else if (obj is Component comp)
            {
                // Unity logs an error when a Transform is destroyed; this stub returns without any
                // message.
                if (comp is Transform) return;
                if (comp is Behaviour b && b.enabled && comp.gameObject.activeInHierarchy) Send(comp, "OnDisable");
                if (!(comp is MonoBehaviour mb) || mb.awake) Send(comp, "OnDestroy");
                comp.gameObject.components.Remove(comp);
                comp.destroyed = true;
            }
            else obj.destroyed = true;
        }

        static IEnumerable<MonoBehaviour> Live() =>
            _objects.ToList().Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>();

        /// <summary>One frame of the player loop.</summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            BeforeFrame?.Invoke();
            foreach (var mb in Live()) if (mb.isActiveAndEnabled && !mb.started) { mb.started = true; Send(mb, "Start"); }
            // FixedUpdate is never sent by this loop, unlike Unity's fixed-timestep calls.
            foreach (var mb in Live()) if (mb.isActiveAndEnabled && mb.started) Send(mb, "Update");
            foreach (var c in Coroutines.ToList()) if (!c.Step()) Coroutines.Remove(c);
            foreach (var mb in Live()) if (mb.isActiveAndEnabled && mb.started) Send(mb, "LateUpdate");
            foreach (var s in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)) s.Mix(dt);
            GUI.BeginFrame();
            // OnGUI is sent once per frame here; Unity sends it at least twice a frame, for a
            // layout event and a repaint event, plus once per input event.
            foreach (var mb in Live()) if (mb.isActiveAndEnabled && mb.started) Send(mb, "OnGUI");
            FlushDestroys();
        }

        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var list = PendingDestroy.ToList();
                PendingDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
        }

        /// <summary>Scene change: every object not kept with DontDestroyOnLoad is destroyed.</summary>
        internal static void UnloadScene()
        {
            foreach (var go in _objects.ToList()) if (go.transform.parent == null && !go.dontDestroy) DestroyNow(go);
        }

        /// <summary>Quit: OnApplicationQuit on every behaviour, then everything is destroyed.</summary>
        public static void Quit()
        {
            foreach (var mb in Live()) Send(mb, "OnApplicationQuit");
            foreach (var go in _objects.ToList()) if (go.transform.parent == null) DestroyNow(go);
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            _objects.Remove(go);
            go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
            if (!src.activeSelf) go.SetActive(false);
            go.transform.CopyFrom(src.transform);
            map[src] = go; map[src.transform] = go.transform;
            foreach (var c in src.components)
                if (!(c is Transform) && !c.destroyed) map[c] = go.Attach(c.GetType());
            foreach (var ch in src.transform.children)
            {
                var cc = CloneTree(ch.gameObject, map);
                cc.transform._parent = go.transform;
                go.transform.children.Add(cc.transform);
                _objects.Add(cc);
            }
            return go;
        }

        /// <summary>Copies serialized state; references into the cloned hierarchy are re-pointed at the copies.</summary>
        internal static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            if (from is GameObject || from is Transform) return;
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
        }

        static object Remap(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                // Each UnityEvent becomes a new empty instance, so its listeners are dropped.
                // Unity's Instantiate keeps persistent listeners set in the inspector and
                // re-points their targets inside the copy.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a when a.GetType().GetElementType().IsSubclassOf(typeof(Object)):
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                default: return v;
            }
        }
    }
}
