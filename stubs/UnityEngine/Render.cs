// Stand-in for Unity's render and audio objects: textures that keep pixels, sprites, materials, renderers, lights, audio.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
    }

    public class Texture2D : Texture
    {
        Color[] _px;
        int _w, _h;
        public TextureFormat format { get; private set; }
        public bool isReadable => true;
        public int mipmapCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.format = format;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Reinitialize(width, height);
        }

        public override int width { get => _w; set { } }
        public override int height { get => _h; set { } }

        public bool Reinitialize(int w, int h)
        {
            _w = Math.Max(1, w); _h = Math.Max(1, h);
            _px = new Color[_w * _h];
            for (int i = 0; i < _px.Length; i++) _px[i] = new Color(1f, 1f, 1f, 1f);
            return true;
        }
        public bool Resize(int w, int h) => Reinitialize(w, h);

        static Texture2D _white, _black;
        public static Texture2D whiteTexture => _white ? _white : (_white = Filled(Color.white, "UnityWhite"));
        public static Texture2D blackTexture => _black ? _black : (_black = Filled(Color.black, "UnityBlack"));
        static Texture2D Filled(Color c, string n) { var t = new Texture2D(4, 4) { name = n }; for (int i = 0; i < t._px.Length; i++) t._px[i] = c; return t; }

        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Max(0, Math.Min(n - 1, v));
        static Color Store(TextureFormat f, Color c) => f == TextureFormat.Alpha8 ? new Color(1, 1, 1, c.a) : f == TextureFormat.RGB24 ? new Color(c.r, c.g, c.b, 1) : c;

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < _w && y < _h) _px[y * _w + x] = Store(format, c); }
        public Color GetPixel(int x, int y) => _px[Wrap(y, _h) * _w + Wrap(x, _w)];
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * _w - 0.5f, y = v * _h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, _w, _h, colors);
        public void SetPixels(Color[] colors, int mip) => SetPixels(colors);
        public void SetPixels(int x, int y, int w, int h, Color[] colors)
        {
            if (colors == null || colors.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]);
        }
        public Color[] GetPixels() => GetPixels(0, 0, _w, _h);
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            var r = new Color[w * h];
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = GetPixel(x + i, y + j);
            return r;
        }
        public void SetPixels32(Color32[] colors) { var c = new Color[colors.Length]; for (int i = 0; i < c.Length; i++) c[i] = colors[i]; SetPixels(c); }
        public Color32[] GetPixels32() { var p = GetPixels(); var r = new Color32[p.Length]; for (int i = 0; i < p.Length; i++) r[i] = p[i]; return r; }
        // Copies from the active render texture, bottom-left origin.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    SetPixel(destX + i, destY + j, rt.Get((int)source.x + i, (int)source.y + j));
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }

    public class RenderTexture : Texture
    {
        Color[] _px;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height);
            _px = new Color[this.width * this.height];
        }
        internal Color Get(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? _px[y * width + x] : Color.clear;
        internal void Set(int x, int y, Color c) => _px[y * width + x] = c;
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32) => new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture rt) { if (rt) Destroy(rt); }
        public void Release() { }
    }

    public static class Graphics
    {
        // Copies a texture into a render texture, stretched to fit.
        public static void Blit(Texture source, RenderTexture dest)
        {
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
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds((rect.size / 2f - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture");
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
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
            { "Particles/Standard Unlit", new[] { "_Color", "_MainTex", "_EmissionColor" } },
        };
        static readonly Dictionary<string, Shader> Made = new Dictionary<string, Shader>();
        internal string[] _props = new string[0];
        public int renderQueue => 2000;
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (name == null || !Known.TryGetValue(name, out var props)) return null;
            if (!Made.TryGetValue(name, out var s) || !s) Made[name] = s = new Shader { name = name, _props = props };
            return s;
        }
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        internal Dictionary<string, object> _p = new Dictionary<string, object>();
        internal HashSet<string> _kw = new HashSet<string>();
        public Shader shader;
        public int renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _p = new Dictionary<string, object>(source._p);
            _kw = new HashSet<string>(source._kw);
        }

        T Get<T>(string n, T d) => _p.TryGetValue(n, out var v) && v is T t ? t : d;
        public bool HasProperty(string n) => _p.ContainsKey(n) || (shader != null && Array.IndexOf(shader._props, n) >= 0);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => Get("_MainTex_ST", Vector2.one); set => _p["_MainTex_ST"] = value; }
        public Vector2 mainTextureOffset { get => Get("_MainTex_Offset", Vector2.zero); set => _p["_MainTex_Offset"] = value; }
        public string[] shaderKeywords { get => new List<string>(_kw).ToArray(); set => _kw = new HashSet<string>(value ?? new string[0]); }
        public void SetColor(string n, Color c) => _p[n] = c;
        public Color GetColor(string n) => Get(n, n == "_Color" || n == "_TintColor" ? Color.white : Color.black);
        public void SetFloat(string n, float v) => _p[n] = v;
        public float GetFloat(string n) => Get(n, 0f);
        public void SetInt(string n, int v) => _p[n] = (float)v;
        public int GetInt(string n) => (int)Get(n, 0f);
        public void SetVector(string n, Vector4 v) => _p[n] = v;
        public Vector4 GetVector(string n) => Get(n, Vector4.zero);
        public void SetTexture(string n, Texture t) => _p[n] = t;
        public Texture GetTexture(string n) => Get<Texture>(n, null);
        public void EnableKeyword(string k) => _kw.Add(k);
        public void DisableKeyword(string k) => _kw.Remove(k);
        public bool IsKeywordEnabled(string k) => _kw.Contains(k);
        public void CopyPropertiesFromMaterial(Material m) { _p = new Dictionary<string, object>(m._p); _kw = new HashSet<string>(m._kw); }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> _p = new Dictionary<string, object>();
        public bool isEmpty => _p.Count == 0;
        public void Clear() => _p.Clear();
        public void SetColor(string n, Color c) => _p[n] = c;
        public void SetFloat(string n, float v) => _p[n] = v;
        public void SetVector(string n, Vector4 v) => _p[n] = v;
        public void SetTexture(string n, Texture t) => _p[n] = t;
        public Color GetColor(string n) => _p.TryGetValue(n, out var v) && v is Color c ? c : Color.clear;
        public float GetFloat(string n) => _p.TryGetValue(n, out var v) && v is float f ? f : 0f;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh, sharedMesh;
    }

    public class Renderer : Component
    {
        Material[] _mats = new Material[0];
        bool _own;
        internal MaterialPropertyBlock _block;
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        public string sortingLayerName = "Default";
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        public Material sharedMaterial { get => _mats.Length > 0 ? _mats[0] : null; set { _mats = new[] { value }; _own = false; } }
        public Material[] sharedMaterials { get => (Material[])_mats.Clone(); set { _mats = (Material[])(value ?? new Material[0]).Clone(); _own = false; } }
        // Reading material gives this renderer its own copy, as Unity does.
        public Material material
        {
            get { Own(); return sharedMaterial; }
            set { _mats = new[] { value }; _own = true; }
        }
        public Material[] materials { get { Own(); return (Material[])_mats.Clone(); } set { _mats = (Material[])value.Clone(); _own = true; } }
        void Own()
        {
            if (_own) return;
            _own = true;
            for (int i = 0; i < _mats.Length; i++) if (_mats[i]) _mats[i] = new Material(_mats[i]) { name = _mats[i].name + " (Instance)" };
        }
        public void SetPropertyBlock(MaterialPropertyBlock b) { _block = new MaterialPropertyBlock(); foreach (var kv in b._p) _block._p[kv.Key] = kv.Value; }
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.Clear(); if (_block != null) foreach (var kv in _block._p) b._p[kv.Key] = kv.Value; }
        public bool HasPropertyBlock() => _block != null;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public class SpriteRenderer : Renderer { public Sprite sprite; public Color color = Color.white; }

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
        public LineAlignment alignment;
        public int positionCount { get => _pts.Length; set => Array.Resize(ref _pts, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) { if (i >= 0 && i < _pts.Length) _pts[i] = p; }
        public Vector3 GetPosition(int i) => _pts[i];
        public void SetPositions(Vector3[] p) { for (int i = 0; i < p.Length && i < _pts.Length; i++) _pts[i] = p[i]; }
        public int GetPositions(Vector3[] p) { int n = Math.Min(p.Length, _pts.Length); Array.Copy(_pts, p, n); return n; }
    }

    public class TrailRenderer : Renderer
    {
        public float time = 5f, startWidth = 1f, endWidth = 1f, widthMultiplier = 1f, minVertexDistance = 0.1f;
        public AnimationCurve widthCurve = AnimationCurve.Linear(0, 1, 1, 1);
        public Color startColor = Color.white, endColor = Color.white;
        public Gradient colorGradient = new Gradient();
        public bool emitting = true, autodestruct;
        public int numCapVertices, numCornerVertices;
        public void Clear() { }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, bounceIntensity = 1f, shadowStrength = 1f;
        public LightShadows shadows;
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize => 16;
        public bool dynamic => true;
    }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offset) { Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset)); return true; }
        public bool GetData(float[] data, int offset) { Array.Copy(_data, offset, data, 0, Math.Min(data.Length, _data.Length - offset)); return true; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        float _until = -1f;
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, spread, dopplerLevel = 1f, time;
        public bool loop, playOnAwake = true, mute, ignoreListenerPause, bypassEffects;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying => _until >= 0f && (loop || Time.time < _until);
        public void Play() { if (!clip) return; _until = Time.time + clip.length / Math.Max(0.01f, Math.Abs(pitch)); }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void Stop() => _until = -1f;
        public void Pause() => _until = -1f;
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
