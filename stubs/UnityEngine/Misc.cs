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
        public static float realtimeSinceStartup => _unscaled;
        public static double timeAsDouble => _time;
        public static float timeSinceLevelLoad => _time;
        public static float fixedTime => _time;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float smoothDeltaTime => _dt;
        public static int frameCount => _frame;
        public static float timeScale { get; set; } = 1f;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Put(LogType type, string msg, string trace)
        {
            var h = Application.LogHandler;
            if (h != null) h(msg, trace ?? "", type);
            else Console.Error.WriteLine("[Unity " + type + "] " + msg + (string.IsNullOrEmpty(trace) ? "" : "\n" + trace));
        }
        public static void Log(object message) => Put(LogType.Log, message?.ToString() ?? "Null", null);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Put(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Put(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Put(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace);
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0f) { }
        public static void DrawRay(Vector3 a, Vector3 dir, Color c, float d = 0f) { }
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        internal static LogCallback LogHandler;
        public static event LogCallback logMessageReceived { add => LogHandler += value; remove => LogHandler -= value; }
        public static event LogCallback logMessageReceivedThreaded { add => LogHandler += value; remove => LogHandler -= value; }
        public static event Action quitting;
        public static bool isBatchMode => StandIn.Headless;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Win32NT ? RuntimePlatform.WindowsPlayer : RuntimePlatform.LinuxPlayer;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Valheim";
        public static string unityVersion => "2022.3.50f1";
        public static string dataPath => System.IO.Path.Combine(Environment.CurrentDirectory, productName.ToLowerInvariant() + "_Data");
        public static string persistentDataPath
        {
            get
            {
                string d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IronGate", productName);
                System.IO.Directory.CreateDirectory(d);
                return d;
            }
        }
        public static void Quit() { quitting?.Invoke(); StandIn.Quit = true; }
        public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
    }

    public struct Resolution { public int width, height; public override string ToString() => width + " x " + height; }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => StandIn.Headless ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string deviceUniqueIdentifier => Environment.MachineName;
    }

    public static class Resources
    {
        // The built-in font that every Unity player carries.
        static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf")
            {
                if (!Builtin.TryGetValue(path, out var f) || !f) Builtin[path] = f = new Font("LegacyRuntime");
                return (T)f;
            }
            throw new ArgumentException("The resource " + path + " could not be loaded from the resource file!");
        }
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public static Camera main { get { foreach (var c in Object.FindObjectsOfType<Camera>()) if (c.enabled && c.CompareTag("MainCamera")) return c; return null; } }
        public static Camera current => main;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = transform.InverseTransformPoint(p);
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            return v.z == 0 ? new Vector3(Screen.width / 2f, Screen.height / 2f, 0) : new Vector3(Screen.width / 2f + v.x * f / v.z, Screen.height / 2f + v.y * f / v.z, v.z);
        }
        public Ray ScreenPointToRay(Vector3 s)
        {
            float f = Screen.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            var local = new Vector3((s.x - Screen.width / 2f) / f, (s.y - Screen.height / 2f) / f, 1f);
            return new Ray(transform.position, transform.TransformDirection(local));
        }
    }

    public static class ImageConversion
    {
        // No image decoder in the stand-in: nothing is loaded.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => false;
        public static bool LoadImage(Texture2D tex, byte[] data) => false;
    }

    // JsonUtility.FromJson: a plain JSON reader that fills public and [SerializeField] fields.
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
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
                if (d.TryGetValue(f.Name, out var fv)) f.SetValue(o, Convert(fv, f.FieldType));
            }
            return o;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type a) { m_Type0 = a; }
        public RequireComponent(Type a, Type b) { m_Type0 = a; m_Type1 = b; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
