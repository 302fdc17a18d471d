// Stand-in for Unity's player loop: the scene's objects, component messages, destruction and Instantiate's copying.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class StandIn
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly List<Object> Doomed = new List<Object>();
        static readonly List<KeyValuePair<float, Object>> Timed = new List<KeyValuePair<float, Object>>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        // A message by name (Awake, Update ...), private methods too; exceptions are logged, as Unity does.
        internal static object Call(object target, string name)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, name), out MethodInfo m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
                Methods[(type, name)] = m;
            }
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        static void Life(Component c, string name)
        {
            if (!(c is MonoBehaviour mb)) return;
            if (Call(c, name) is IEnumerator e && name == "Start" && mb._go.activeInHierarchy) mb.StartCoroutine(e);
        }

        internal static void Wake(Component c)
        {
            if (c._gone) return;
            if (!c._awake) { c._awake = true; Life(c, "Awake"); }
            if (c is Behaviour b && b._enabled && !b._live && !c._gone && c._go.activeInHierarchy) { b._live = true; Life(c, "OnEnable"); }
        }

        internal static void Sleep(Behaviour b)
        {
            if (!b._live) return;
            b._live = false;
            Life(b, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was != now) Walk(go.transform, now, true);
        }

        static void Walk(Transform t, bool on, bool root)
        {
            var go = t.gameObject;
            if (!root && !go._active) return;
            foreach (var c in go._comps.ToArray())
            {
                if (on) Wake(c);
                else if (c is Behaviour b)
                {
                    Sleep(b);
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (var ch in t._children.ToArray()) Walk(ch, on, false);
        }

        internal static void Doom(Object o, float t)
        {
            if (t > 0f) Timed.Add(new KeyValuePair<float, Object>(Time.time + t, o));
            else Doomed.Add(o);
        }

        internal static void Kill(Object o)
        {
            if (o._gone) return;
            if (o is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            if (o is GameObject go)
            {
                var all = new List<GameObject>();
                Gather(go.transform, all);
                foreach (var g in all) foreach (var c in g._comps.ToArray()) if (c is Behaviour b) Sleep(b);
                foreach (var g in all) foreach (var c in g._comps.ToArray()) if (c._awake && !c._gone) Life(c, "OnDestroy");
                foreach (var g in all) { foreach (var c in g._comps) c._gone = true; g._gone = true; }
                go.transform._parent?._children.Remove(go.transform);
                Objects.RemoveAll(g => g._gone);
            }
            else if (o is Component c)
            {
                if (c is Behaviour b) Sleep(b);
                if (c._awake) Life(c, "OnDestroy");
                c._gone = true;
                c._go?._comps.Remove(c);
            }
            else o._gone = true;
            Routines.RemoveAll(r => { if (r._owner._gone) r._done = true; return r._done; });
        }

        static void Gather(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (var ch in t._children) Gather(ch, all);
        }

        static List<MonoBehaviour> Live(bool started)
        {
            var r = new List<MonoBehaviour>();
            foreach (var go in Objects.ToArray())
                if (!go._gone && go.activeInHierarchy)
                    foreach (var c in go._comps) if (c is MonoBehaviour mb && mb._live && mb._started == started) r.Add(mb);
            return r;
        }

        static void Phase(string name)
        {
            foreach (var mb in Live(true)) if (mb._live && !mb._gone) Life(mb, name);
        }

        static void Starts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                var l = Live(false);
                if (l.Count == 0) return;
                foreach (var mb in l) if (!mb._started && mb._live && !mb._gone) { mb._started = true; Life(mb, "Start"); }
            }
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var c in Routines.ToArray())
            {
                if (c._done) continue;
                if (c._owner._gone || !c._owner._go.activeInHierarchy) { c.Finish(); continue; }
                if (c.Ready(endOfFrame)) c.Advance();
            }
        }

        static void EndFrame()
        {
            for (int i = Timed.Count - 1; i >= 0; i--)
                if (Timed[i].Key <= Time.time) { Doomed.Add(Timed[i].Value); Timed.RemoveAt(i); }
            for (int pass = 0; pass < 16 && Doomed.Count > 0; pass++)
            {
                var l = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in l) Kill(o);
            }
        }

        // Application.Quit: OnApplicationQuit to every live component, then every object goes.
        internal static void Quit()
        {
            foreach (var mb in Live(true)) if (!mb._gone) Call(mb, "OnApplicationQuit");
            Clear();
        }

        static void Clear()
        {
            foreach (var go in Objects.ToArray()) if (!go._gone && go.transform._parent == null) Kill(go);
            foreach (var go in Objects.ToArray()) Kill(go);
            Objects.Clear();
            Routines.Clear();
            Doomed.Clear();
            Timed.Clear();
        }
    }

    // Object.Instantiate: the source hierarchy copied, references into it pointed at the copies.
    static class Clone
    {
        sealed class Same : IEqualityComparer<object>
        {
            public static readonly Same I = new Same();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }

        static readonly MethodInfo Memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> DeepCache = new Dictionary<Type, bool>();

        internal static Object Make(Object original, Transform parent, bool worldSpace, Vector3? pos, Quaternion? rot)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(Same.I);
            if (!(original is GameObject) && !(original is Component))
            {
                var k = original.Copy();
                k.name = original.name + "(Clone)";
                map[original] = k;
                Fields(k, map);
                return k;
            }
            var src = original is Component oc ? oc.gameObject : (GameObject)original;
            var root = CopyGo(src, map);
            foreach (var v in new List<object>(map.Values)) if (v is Component c) Fields(c, map);
            root.name = src.name + "(Clone)";
            Transform rt = root.transform, st = src.transform;
            if (parent != null) { rt._parent = parent; parent._children.Add(rt); }
            if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null || worldSpace) { rt.position = st.position; rt.rotation = st.rotation; }
            if (root.activeInHierarchy) WakeAll(rt);
            return map[original] as Object;
        }

        static GameObject CopyGo(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(true) { layer = src.layer, _active = src._active, tag = src.tag };
            go.name = src.name;
            map[src] = go;
            StandIn.Objects.Add(go);
            foreach (var c in src._comps)
            {
                if (c._gone) continue;
                var k = (Component)c.Copy();
                k._awake = k._started = false;
                if (k is Behaviour b) b._live = false;
                go.Attach(k);
                map[c] = k;
            }
            var tr = go.transform;
            tr._parent = null;
            tr._children = new List<Transform>();
            foreach (var ch in src.transform._children)
            {
                var cg = CopyGo(ch.gameObject, map);
                cg.transform._parent = tr;
                tr._children.Add(cg.transform);
            }
            return go;
        }

        static void WakeAll(Transform t)
        {
            if (!t.gameObject._active) return;
            foreach (var c in t.gameObject._comps.ToArray()) StandIn.Wake(c);
            foreach (var ch in t._children.ToArray()) WakeAll(ch);
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            if (FieldCache.TryGetValue(type, out var fs)) return fs;
            var l = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(ScriptableObject); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!Plain(f.FieldType)) l.Add(f);
            return FieldCache[type] = l.ToArray();
        }

        static bool Plain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer || typeof(Delegate).IsAssignableFrom(t) || (t.IsValueType && !Deep(t));

        // A struct that holds references somewhere inside.
        static bool Deep(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return false;
            if (DeepCache.TryGetValue(t, out bool d)) return d;
            DeepCache[t] = false;
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.FieldType != typeof(string) && (!f.FieldType.IsValueType || Deep(f.FieldType))) d = true;
            return DeepCache[t] = d;
        }

        static void Fields(object o, Dictionary<object, object> map)
        {
            foreach (var f in FieldsOf(o.GetType()))
            {
                var v = f.GetValue(o);
                var n = Remap(v, map);
                if (f.FieldType.IsValueType || !ReferenceEquals(v, n)) f.SetValue(o, n);
            }
        }

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            var t = v.GetType();
            if (Plain(t)) return v;
            if (t.IsValueType) { Fields(v, map); return v; }
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                if (a.Rank == 1 && !Plain(t.GetElementType()))
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
                return na;
            }
            // Lists, sets and dictionaries: a new one with the same comparer, entries remapped.
            if (t.IsGenericType && t.Namespace == "System.Collections.Generic" && v is IEnumerable en && t.GetConstructor(Type.EmptyTypes) != null)
            {
                var add = t.GetMethod("Add");
                if (!(v is IDictionary) && (add == null || add.GetParameters().Length != 1)) return v;
                object cmp = t.GetProperty("Comparer")?.GetValue(v);
                object n;
                try { n = cmp != null ? Activator.CreateInstance(t, cmp) : Activator.CreateInstance(t); }
                catch (MissingMethodException) { n = Activator.CreateInstance(t); }
                map[v] = n;
                if (v is IDictionary d) foreach (DictionaryEntry e in d) ((IDictionary)n)[Remap(e.Key, map)] = Remap(e.Value, map);
                else foreach (var e in en) add.Invoke(n, new[] { Remap(e, map) });
                return n;
            }
            // Unity serializes plain Serializable classes by value unless the field is marked
            // SerializeReference. So in Unity, two fields that point at one object get separate
            // copies. Here map returns the first copy, so both fields keep sharing one object.
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System"))
            {
                var c = Memberwise.Invoke(v, null);
                map[v] = c;
                Fields(c, map);
                return c;
            }
            // Objects of classes that are not Serializable come back unchanged, so the clone
            // shares them with the original. Unity does not serialize such fields, so in Unity the
            // clone's field keeps its own initial value instead.
            return v;
        }
    }
}
