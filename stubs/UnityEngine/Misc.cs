// Stand-in for Unity's Time, Debug, Application, Screen, SystemInfo, Resources, Camera, JsonUtility and ImageConversion.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Time
    {
        internal static float _time, _dt, _unscaled, _udt;
        internal static int _frame;
        public static float time => _time;
        public static float deltaTime => _dt;
        public static float unscaledTime => _unscaled;
        public static float unscaledDeltaTime => _udt;
        // Stepped time too: the example decides how fast frames go.
        public static float realtimeSinceStartup => _unscaled;
        public static int frameCount => _frame;
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        static void Put(string kind, object msg) => Console.Error.WriteLine("[Unity " + kind + "] " + (msg ?? "Null"));
        public static void Log(object message) => Put("Log", message);
        public static void LogWarning(object message) => Put("Warning", message);
        public static void LogError(object message) => Put("Error", message);
        public static void LogException(Exception e) => Put("Exception", e);
    }

    public static class Application
    {
        // The example is a player with a graphics device (nothing is drawn).
        public static bool isBatchMode => false;
        public static string persistentDataPath => StandIn.DataPath;
        public static void Quit() => StandIn.Quit();
    }

    /// <summary>
    /// Width and height are fixed at 1920 by 1080 in this stub, unlike Unity, where they report the
    /// size of the current screen or window.
    /// </summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>
    /// graphicsDeviceType is always OpenGLCore here, whereas Unity reports the graphics API the
    /// player actually runs on.
    /// </summary>
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.OpenGLCore;
    }

    public static class Resources
    {
        // The built-in font that every Unity player carries.
        static Font _font;
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf") return (T)(Object)(_font ? _font : (_font = new Font("LegacyRuntime")));
            throw new ArgumentException("The resource " + path + " could not be loaded from the resource file!");
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get { foreach (var c in Object.FindObjectsOfType<Camera>()) if (c.enabled && c.CompareTag("MainCamera")) return c; return null; } }
    }

    /// <summary>
    /// LoadImage always returns false and leaves the texture untouched, ignoring data and
    /// markNonReadable, whereas Unity decodes PNG or JPG bytes into the texture and returns true on
    /// success.
    /// </summary>
    public static class ImageConversion
    {
        // No image decoder in the stand-in: nothing is loaded.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => false;
    }

    // JsonUtility.FromJson: a plain JSON reader that fills public and [SerializeField] fields.
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        /// <summary>
        /// Any JSON value can be turned into any target type here, including a bare array, string
        /// or number, whereas Unity's FromJson only fills plain classes and structs and rejects
        /// other top-level types.
        /// </summary>
        public static object FromJson(string json, Type type)
        {
            int i = 0;
            object v = Read(json, ref i);
            return Convert(v, type);
        }

        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        static object Read(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new ArgumentException("JSON parse error: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    string k = (string)Read(s, ref i);
                    Ws(s, ref i);
                    if (s[i++] != ':') throw new ArgumentException("JSON parse error: ':' expected");
                    d[k] = Read(s, ref i);
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] == '}') return d;
                    throw new ArgumentException("JSON parse error: ',' or '}' expected");
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Read(s, ref i));
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i++] == ']') return l;
                    throw new ArgumentException("JSON parse error: ',' or ']' expected");
                }
            }
            if (c == '"')
            {
                var b = new StringBuilder();
                for (i++; s[i] != '"'; i++)
                {
                    if (s[i] != '\\') { b.Append(s[i]); continue; }
                    char e = s[++i];
                    switch (e)
                    {
                        case 'n': b.Append('\n'); break;
                        case 't': b.Append('\t'); break;
                        case 'r': b.Append('\r'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'u': b.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber)); i += 4; break;
                        default: b.Append(e); break;
                    }
                }
                i++;
                return b.ToString();
            }
            int st = i;
            while (i < s.Length && ",}] \t\r\n".IndexOf(s[i]) < 0) i++;
            string w = s.Substring(st, i - st);
            if (w == "true") return true;
            if (w == "false") return false;
            if (w == "null") return null;
            return double.Parse(w, CultureInfo.InvariantCulture);
        }

        static object Convert(object v, Type t)
        {
            if (t == typeof(string)) return v as string;
            if (t.IsEnum) return v is double de ? Enum.ToObject(t, (long)de) : (v is string es ? Enum.Parse(t, es) : Activator.CreateInstance(t));
            if (t.IsPrimitive) return v is bool b ? (t == typeof(bool) ? b : System.Convert.ChangeType(b ? 1 : 0, t)) : System.Convert.ChangeType(v ?? 0.0, t, CultureInfo.InvariantCulture);
            if (t.IsArray)
            {
                var l = v as List<object> ?? new List<object>();
                var a = Array.CreateInstance(t.GetElementType(), l.Count);
                for (int k = 0; k < l.Count; k++) a.SetValue(Convert(l[k], t.GetElementType()), k);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                if (v is List<object> src) foreach (var e in src) l.Add(Convert(e, t.GetGenericArguments()[0]));
                return l;
            }
            if (!(v is Dictionary<string, object> d)) return t.IsValueType ? Activator.CreateInstance(t) : null;
            object o = Activator.CreateInstance(t, true);
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Dictionary<,>)) continue;
                // A nested object is converted here whatever attributes its class or struct
                // carries, whereas Unity's serializer only fills fields whose custom type is
                // marked [Serializable].
                if (d.TryGetValue(f.Name, out var fv)) f.SetValue(o, Convert(fv, f.FieldType));
            }
            return o;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type a) { m_Type0 = a; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLCore = 17 }
    public enum ShadowCastingMode { Off, On }
}
