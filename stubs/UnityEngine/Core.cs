// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        static int _next;
        internal int _id = ++_next;
        internal bool _gone;
        string _name = "";
        public HideFlags hideFlags;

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
        public static void DestroyImmediate(Object obj, bool allowAssets) => DestroyImmediate(obj);
        // One scene that is never unloaded: everything stays anyway.
        public static void DontDestroyOnLoad(Object obj) { }

        public static Object Instantiate(Object original) => Clone.Make(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone.Make(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool worldSpace) => Clone.Make(original, parent, worldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 pos, Quaternion rot) => Clone.Make(original, null, true, pos, rot);
        public static Object Instantiate(Object original, Vector3 pos, Quaternion rot, Transform parent) => Clone.Make(original, parent, true, pos, rot);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldSpace) where T : Object => (T)Instantiate((Object)original, parent, worldSpace);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => (T)Instantiate((Object)original, pos, rot);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object => (T)Instantiate((Object)original, pos, rot, parent);

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object { var a = FindObjectsOfType<T>(includeInactive); return a.Length > 0 ? a[0] : null; }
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
        public static Object FindObjectOfType(Type t) { foreach (var o in FindObjectsOfType<Object>()) if (t.IsInstanceOfType(o)) return o; return null; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _comps = new List<Component>();
        internal bool _active = true;
        string _tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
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
        public GameObject gameObject => this;
        public string tag { get => _tag; set => _tag = value; }
        public bool CompareTag(string t) => _tag == t;
        public bool activeSelf => _active;
        public bool activeInHierarchy { get { for (var t = transform; t != null; t = t._parent) if (!t.gameObject._active) return false; return !_gone; } }
        public bool isStatic { get; set; }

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
                foreach (var need in new[] { rq.m_Type0, rq.m_Type1, rq.m_Type2 })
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
        public Component GetComponent(string type) { foreach (var c in _comps) if (c.GetType().Name == type && !c._gone) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var r = new List<T>(); GetComponents(r); return r.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in _comps) if (c is T t && !c._gone) results.Add(t); }
        public Component[] GetComponents(Type type) { var r = new List<Component>(); foreach (var c in _comps) if (type.IsInstanceOfType(c) && !c._gone) r.Add(c); return r.ToArray(); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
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
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(r, includeInactive); return r.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); Collect(results, false); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(results, includeInactive); }
        void Collect<T>(List<T> r, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            foreach (var c in _comps) if (c is T t && !c._gone) r.Add(t);
            foreach (var ch in transform._children.ToArray()) ch.gameObject.Collect(r, inactive);
        }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Array.FindAll(GetComponentsInChildren<Component>(includeInactive), type.IsInstanceOfType);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { var a = GetComponentsInChildren(type, includeInactive); return a.Length > 0 ? a[0] : null; }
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
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            for (var tr = transform; tr != null; tr = tr._parent)
                if (includeInactive || tr.gameObject.activeInHierarchy) r.AddRange(tr.gameObject.GetComponents<T>());
            return r.ToArray();
        }

        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in _comps.ToArray()) if (c is MonoBehaviour) StandIn.Call(c, method, value);
        }

        public static GameObject Find(string name)
        {
            foreach (var go in StandIn.Objects)
            {
                if (!go.activeInHierarchy) continue;
                string p = StandIn.Path(go.transform);
                if (name.StartsWith("/") ? p == name.Substring(1) : name.Contains("/") ? p == name || p.EndsWith("/" + name) : go.name == name) return go;
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) { foreach (var go in StandIn.Objects) if (go.activeInHierarchy && go._tag == tag) return go; return null; }
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => StandIn.Objects.FindAll(g => g.activeInHierarchy && g._tag == tag).ToArray();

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
        public string tag { get => _go.tag; set => _go.tag = value; }
        public bool CompareTag(string t) => _go.CompareTag(t);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => _go.GetComponents(results);
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => _go.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => _go.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => _go.GetComponentsInChildren(type, includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => _go.GetComponentInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _go.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => _go.SendMessage(method, value, options);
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
        public bool isActiveAndEnabled => _live && _enabled && !_gone;
    }

    public class YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float _s; public WaitForSeconds(float seconds) { _s = seconds; } }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> _f; public WaitUntil(Func<bool> f) { _f = f; } public override bool keepWaiting => !_f(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> _f; public WaitWhile(Func<bool> f) { _f = f; } public override bool keepWaiting => _f(); }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour _owner;
        internal IEnumerator _root;
        internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal object _wait;
        internal float _until;
        internal bool _done;

        // Runs the routine until it yields something that has to wait; false once it has finished.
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
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { _stack.Push(nested); continue; }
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
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                default: return !endOfFrame;
            }
        }

        internal void Finish() { _done = true; StandIn.Routines.Remove(this); }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_go == null || !_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { _owner = this, _root = routine };
            c._stack.Push(routine);
            StandIn.Routines.Add(c);
            c.Advance();
            return c;
        }
        public Coroutine StartCoroutine(string method) => StartCoroutine((IEnumerator)StandIn.Call(this, method, null, false));
        public void StopCoroutine(Coroutine routine) { routine?.Finish(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in StandIn.Routines.ToArray()) if (c._owner == (object)this && c._root == routine) c.Finish(); }
        public void StopAllCoroutines() { foreach (var c in StandIn.Routines.ToArray()) if (c._owner == (object)this) c.Finish(); }

        public void Invoke(string method, float time) => StandIn.Invokes.Add(new StandIn.Invocation { Owner = this, Method = method, At = Time.time + time, Every = -1 });
        public void InvokeRepeating(string method, float time, float repeat) => StandIn.Invokes.Add(new StandIn.Invocation { Owner = this, Method = method, At = Time.time + time, Every = repeat });
        public void CancelInvoke() => StandIn.Invokes.RemoveAll(i => i.Owner == (object)this);
        public void CancelInvoke(string method) => StandIn.Invokes.RemoveAll(i => i.Owner == (object)this && i.Method == method);
        public bool IsInvoking(string method) => StandIn.Invokes.Exists(i => i.Owner == (object)this && i.Method == method);

        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            StandIn.Call(so, "Awake", null, false);
            StandIn.Call(so, "OnEnable", null, false);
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

        public bool hasChanged { get; set; } = true;
        // RectTransform works its local position and scale out from anchors and the canvas.
        internal virtual Vector3 LP { get => _lp; set => _lp = value; }
        internal virtual Vector3 LS => _ls;
        public Vector3 localPosition { get => LP; set { LP = value; hasChanged = true; } }
        public Quaternion localRotation { get => _lr; set { _lr = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => LS; set { _ls = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => localRotation = Quaternion.Euler(value); }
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
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? LS : Vector3.Scale(_parent.lossyScale, LS);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public Transform parent { get => _parent; set => SetParent(value, true); }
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
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            return Vector3.Scale(Inv(LS), Quaternion.Inverse(_lr) * (p - LP));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v + position) - InverseTransformPoint(position);

        public void SetParent(Transform p) => SetParent(p, true);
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
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void Translate(Vector3 v) => Translate(v, Space.Self);
        public void Translate(Vector3 v, Space space) => position += space == Space.Self ? TransformDirection(v) : v;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space space)
        {
            var q = Quaternion.Euler(euler);
            if (space == Space.Self) localRotation = _lr * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(float x, float y, float z, Space space) => Rotate(new Vector3(x, y, z), space);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space space)
        {
            if (space == Space.Self) localRotation = _lr * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 up) => LookAt(target.position, up);
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 up) { var d = target - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, up); }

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
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(i, 0, _parent._children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void DetachChildren() { foreach (var c in _children.ToArray()) c.SetParent(null); }
    }
}
