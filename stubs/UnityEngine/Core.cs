// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    public class Object
    {
        static int _next;
        internal int _id = ++_next;
        internal bool _gone;
        string _name = "";

        public string name
        {
            get => this is Component c && c._go != null ? c._go._nameOwn : _name;
            set { if (this is Component c && c._go != null) c._go._nameOwn = value; else _name = value ?? ""; }
        }
        internal string _nameOwn { get => _name; set => _name = value ?? ""; }

        internal Object Copy() { var o = (Object)MemberwiseClone(); o._id = ++_next; o._gone = false; return o; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object o) => o is Object x && this == x;
        public override string ToString() => _gone ? "null" : name + " (" + GetType().FullName + ")";

        static bool Dead(Object o) => o is null || o._gone;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) StandIn.Doom(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) StandIn.Kill(obj); }
        // One scene that is never unloaded: everything stays anyway.
        public static void DontDestroyOnLoad(Object obj) { }

        public static Object Instantiate(Object original) => Clone.Make(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone.Make(original, parent, false, null, null);
        public static Object Instantiate(Object original, Vector3 pos, Quaternion rot) => Clone.Make(original, null, true, pos, rot);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => (T)Instantiate((Object)original, pos, rot);

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var r = new List<T>();
            foreach (var go in StandIn.Objects.ToArray())
            {
                if (!go || !(includeInactive || go.activeInHierarchy)) continue;
                if (go is T g) r.Add(g);
                foreach (var c in go._comps) if (c is T t && !c._gone) r.Add(t);
            }
            return r.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _comps = new List<Component>();
        internal bool _active = true;
        string _tag = "Untagged";
        /// <summary>
        /// Any int is kept as the layer here, unlike Unity, which accepts only 0 to 31 and reports
        /// an error for other values.
        /// </summary>
        public int layer;

        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            StandIn.Objects.Add(this);
            if (components != null) foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        internal GameObject(bool bare) { }

        internal void Attach(Component c) { c._go = this; _comps.Add(c); }

        public Transform transform => (Transform)_comps[0];
        /// <summary>
        /// Any string can be set as the tag here, unlike Unity, which throws for a tag that is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get => _tag; set => _tag = value; }
        public bool CompareTag(string t) => _tag == t;
        public bool activeSelf => _active;
        public bool activeInHierarchy { get { for (var t = transform; t != null; t = t._parent) if (!t.gameObject._active) return false; return !_gone; } }

        public void SetActive(bool value)
        {
            if (value == _active || _gone) return;
            bool was = activeInHierarchy;
            _active = value;
            StandIn.ActiveChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform)) return Upgrade();
            foreach (RequireComponent rq in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { rq.m_Type0, rq.m_Type1 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) StandIn.Wake(c);
            return c;
        }

        // Adding a RectTransform replaces the plain Transform in place, as Unity does for UI objects.
        RectTransform Upgrade()
        {
            if (transform is RectTransform rt) return rt;
            var old = transform;
            rt = new RectTransform { _lr = old._lr, _ls = old._ls, _parent = old._parent, _go = this };
            rt.LP = old._lp;
            rt._children.AddRange(old._children);
            foreach (var ch in rt._children) ch._parent = rt;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            _comps[0] = rt;
            old._gone = true;
            return rt;
        }

        public T GetComponent<T>() { foreach (var c in _comps) if (c is T t && !c._gone) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in _comps) if (type.IsInstanceOfType(c) && !c._gone) return c; return null; }
        public T[] GetComponents<T>() { var r = new List<T>(); GetComponents(r); return r.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in _comps) if (c is T t && !c._gone) results.Add(t); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var t = GetComponent<T>();
            if (t != null) return t;
            foreach (var ch in transform._children.ToArray())
            {
                t = ch.gameObject.GetComponentInChildren<T>(includeInactive);
                if (t != null) return t;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(r, includeInactive); return r.ToArray(); }
        void Collect<T>(List<T> r, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            foreach (var c in _comps) if (c is T t && !c._gone) r.Add(t);
            foreach (var ch in transform._children.ToArray()) ch.gameObject.Collect(r, inactive);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Array.FindAll(GetComponentsInChildren<Component>(includeInactive), type.IsInstanceOfType);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var tr = transform; tr != null; tr = tr._parent)
            {
                if (!includeInactive && !tr.gameObject.activeInHierarchy) continue;
                var t = tr.gameObject.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().mesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane: go.AddComponent<MeshCollider>()._size = new Vector3(10f, 0f, 10f); break;
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>()._size = new Vector3(1f, 1f, 0f); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        internal bool _awake, _started;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public bool CompareTag(string t) => _go.CompareTag(t);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true, _live;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_go == null || !_awake || !_go.activeInHierarchy) return;
                if (value) StandIn.Wake(this); else StandIn.Sleep(this);
            }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float _s; public WaitForSeconds(float seconds) { _s = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object _wait;
        internal float _until;
        internal bool _done;

        // Runs the routine (and the routines it yields) until something has to wait, or it ends.
        internal void Advance()
        {
            while (!_done)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                _wait = y;
                if (y is WaitForSeconds w) _until = Time.time + w._s;
                return;
            }
        }

        internal bool Ready(bool endOfFrame)
        {
            switch (_wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= _until;
                case Coroutine c: return c._done;
                default: return !endOfFrame;
            }
        }

        internal void Finish() { _done = true; StandIn.Routines.Remove(this); }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_go == null || !_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { _owner = this };
            c._stack.Push(routine);
            StandIn.Routines.Add(c);
            c.Advance();
            return c;
        }
        public void StopAllCoroutines() { foreach (var c in StandIn.Routines.ToArray()) if (c._owner == (object)this) c.Finish(); }
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.Call(so, "Awake");
            StandIn.Call(so, "OnEnable");
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        internal Vector3 _lp, _ls = Vector3.one;
        internal Quaternion _lr = Quaternion.identity;

        // RectTransform works its local position and scale out from anchors and the canvas.
        internal virtual Vector3 LP { get => _lp; set => _lp = value; }
        internal virtual Vector3 LS => _ls;
        public Vector3 localPosition { get => LP; set => LP = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value.normalized; }
        public Vector3 localScale { get => LS; set => _ls = value; }
        public Vector3 position
        {
            get => _parent == null ? LP : _parent.TransformPoint(LP);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        /// <summary>
        /// Scales multiply axis by axis and ignore rotation, so under a rotated parent with uneven
        /// scale this can differ from Unity, which derives lossyScale from the world matrix.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? LS : Vector3.Scale(_parent.lossyScale, LS);
        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent => _parent;
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        static Vector3 Inv(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 w = LP + _lr * Vector3.Scale(LS, p);
            return _parent == null ? w : _parent.TransformPoint(w);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            return Vector3.Scale(Inv(LS), Quaternion.Inverse(_lr) * (p - LP));
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent || _gone) return;
            for (var t = p; t != null; t = t._parent) if (t == this) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                localScale = p == null ? ws : Vector3.Scale(ws, Inv(p.lossyScale));
            }
            StandIn.ActiveChanged(gameObject, was);
        }
        public void Rotate(float x, float y, float z, Space space = Space.Self)
        {
            var q = Quaternion.Euler(x, y, z);
            if (space == Space.Self) localRotation = _lr * q;
            else rotation = q * rotation;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var ch in t._children) if (ch.name == part) { next = ch; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        /// <summary>
        /// A root transform always answers 0 here, whereas Unity gives a root object's index among
        /// the roots of its scene.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(i, 0, _parent._children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }
}
