// Stand-in for Unity's render and audio objects: textures that keep pixels, sprites, materials, renderers, lights, audio.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Point }
    public enum LightShadows { None }
    public enum LineTextureMode { Stretch }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        readonly Color[] _px;
        readonly int _w, _h;
        readonly TextureFormat _format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _format = format;
            _w = Math.Max(1, width); _h = Math.Max(1, height);
            _px = new Color[_w * _h];
            for (int i = 0; i < _px.Length; i++) _px[i] = Color.white;
        }

        public override int width => _w;
        public override int height => _h;

        static Texture2D _white;
        public static Texture2D whiteTexture => _white ? _white : (_white = new Texture2D(4, 4) { name = "UnityWhite" });

        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Max(0, Math.Min(n - 1, v));
        public void SetPixel(int x, int y, Color c)
        {
            if (x >= 0 && y >= 0 && x < _w && y < _h)
                _px[y * _w + x] = _format == TextureFormat.Alpha8 ? new Color(1, 1, 1, c.a) : _format == TextureFormat.RGB24 ? new Color(c.r, c.g, c.b, 1) : c;
        }
        public Color GetPixel(int x, int y) => _px[Wrap(y, _h) * _w + Wrap(x, _w)];
        internal Color GetPixelBilinear(float u, float v)
        {
            float x = u * _w - 0.5f, y = v * _h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < _px.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _px.Length; i++) SetPixel(i % _w, i / _w, colors[i]);
        }
        public Color[] GetPixels() => (Color[])_px.Clone();
        public TextureFormat format => _format;
        public Color32[] GetPixels32() { var r = new Color32[_px.Length]; for (int i = 0; i < r.Length; i++) r[i] = _px[i]; return r; }
        public void SetPixels32(Color32[] colors) { var c = new Color[colors.Length]; for (int i = 0; i < c.Length; i++) c[i] = colors[i]; SetPixels(c); }
        // Copies from the active render texture, bottom-left origin.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active render texture this stub copies nothing, unlike Unity, which reads
            // from the screen.
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, rt.Get((int)source.x + i, (int)source.y + j));
        }
        /// <summary>
        /// Both Apply overloads do nothing in this stub: GetPixel reads straight from _px, so
        /// changes show at once, while Unity shows pixel changes on the GPU only after Apply.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        readonly Color[] _px;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height);
            _px = new Color[this.width * this.height];
        }
        internal Color Get(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? _px[y * width + x] : Color.clear;
        internal void Set(int x, int y, Color c) => _px[y * width + x] = c;
        /// <summary>
        /// GetTemporary always makes a new texture here, and ReleaseTemporary destroys it, unlike
        /// Unity, which pools and reuses temporary render textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture rt) { if (rt) Destroy(rt); }
    }

    public static class Graphics
    {
        // Copies a texture into a render texture, stretched to fit.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Only a Texture2D source is copied in this stub and a null destination does nothing,
            // whereas Unity blits any texture and treats a null destination as the screen.
            if (!(source is Texture2D src) || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Set(x, y, src.GetPixelBilinear((x + 0.5f) / dest.width, (y + 0.5f) / dest.height));
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture");
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), border = border, name = texture.name };
        }
    }

    public sealed class Shader : Object
    {
        // The shaders a Unity player carries, with their properties.
        static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap", "_BumpMap", "_Cutoff" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "UI/Default", new[] { "_MainTex", "_Color" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Transparent", new[] { "_MainTex" } },
            { "Legacy Shaders/Diffuse", new[] { "_Color", "_MainTex" } },
            { "Legacy Shaders/Particles/Alpha Blended", new[] { "_TintColor", "_MainTex", "_InvFade" } },
            { "Legacy Shaders/Particles/Additive", new[] { "_TintColor", "_MainTex", "_InvFade" } },
        };
        static readonly Dictionary<string, Shader> Made = new Dictionary<string, Shader>();
        internal string[] _props;

        public static Shader Find(string name)
        {
            // Only the names in Known are found in this stub; Unity finds any shader included in
            // the build.
            if (name == null || !Known.TryGetValue(name, out var props)) return null;
            if (!Made.TryGetValue(name, out var s) || !s) Made[name] = s = new Shader { name = name, _props = props };
            return s;
        }
    }

    public class Material : Object
    {
        internal Dictionary<string, object> _p = new Dictionary<string, object>();
        internal HashSet<string> _kw = new HashSet<string>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _p = new Dictionary<string, object>(source._p);
            _kw = new HashSet<string>(source._kw);
        }

        /// <summary>
        /// A property counts here once it has been set, even if the shader lacks it; Unity's
        /// HasProperty asks only the shader.
        /// </summary>
        public bool HasProperty(string n) => _p.ContainsKey(n) || (shader != null && Array.IndexOf(shader._props, n) >= 0);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => _p.TryGetValue("_MainTex", out var t) ? t as Texture : null; set => SetTexture("_MainTex", value); }
        public void SetColor(string n, Color c) => _p[n] = c;
        public Color GetColor(string n) => _p.TryGetValue(n, out var v) && v is Color c ? c : n == "_Color" || n == "_TintColor" ? Color.white : Color.black;
        public void SetFloat(string n, float v) => _p[n] = v;
        public void SetTexture(string n, Texture t) => _p[n] = t;
        public void DisableKeyword(string k) => _kw.Remove(k);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> _p = new Dictionary<string, object>();
        public void SetColor(string n, Color c) => _p[n] = c;
    }

    public sealed class Mesh : Object { }
    public sealed class MeshFilter : Component { public Mesh mesh; }

    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        bool _own;
        internal MaterialPropertyBlock _block;
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { _mats = new[] { value }; _own = false; } }
        public Material[] sharedMaterials => (Material[])_mats.Clone();
        // Reading material gives this renderer its own copies, as Unity does.
        public Material material { get { Own(); return sharedMaterial; } set { _mats = new[] { value }; _own = true; } }
        public Material[] materials { get { Own(); return (Material[])_mats.Clone(); } }
        void Own()
        {
            if (_own) return;
            _own = true;
            for (int i = 0; i < _mats.Length; i++) if (_mats[i]) _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" };
        }
        public void SetPropertyBlock(MaterialPropertyBlock b) { _block = new MaterialPropertyBlock(); foreach (var kv in b._p) _block._p[kv.Key] = kv.Value; }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] _pts = new Vector3[2];
        public bool useWorldSpace = true, loop;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public AnimationCurve widthCurve = AnimationCurve.Linear(0, 1, 1, 1);
        public Color startColor = Color.white, endColor = Color.white;
        public Gradient colorGradient = new Gradient();
        public int numCapVertices, numCornerVertices;
        public LineTextureMode textureMode;
        public int positionCount { get => _pts.Length; set => Array.Resize(ref _pts, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) { if (i >= 0 && i < _pts.Length) _pts[i] = p; }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightShadows shadows;
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset)); return true; }
    }

    // Plays nothing: there is no sound device.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend;
        public bool playOnAwake = true, ignoreListenerPause;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public void Play() { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
