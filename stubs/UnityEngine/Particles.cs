// Stand-in for Unity's ParticleSystem: its modules as views onto the system's settings; it plays and stops, draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Donut = 17, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f, cameraVelocityScale, sortingFudge, minParticleSize, maxParticleSize = 0.5f;
        public Material trailMaterial;
        public Mesh mesh;
    }

    public sealed class ParticleSystem : Component
    {
        internal Dictionary<string, object> _v = new Dictionary<string, object>();
        float _born = Time.time, _start;
        bool _played, _playing;

        internal T G<T>(string k, T d) => _v.TryGetValue(k, out var o) && o is T t ? t : d;
        internal void S(string k, object v) => _v[k] = v;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        float Span => main.duration + main.startLifetime.constantMax;
        public bool isPlaying => _played ? _playing && (main.loop || Time.time - _start < Span) : main.playOnAwake && (main.loop || Time.time - _born < Span);
        public bool isStopped => !isPlaying;
        public bool isEmitting => isPlaying;
        public float time => Time.time - (_played ? _start : _born);
        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            _played = _playing = true;
            _start = Time.time;
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Play(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            _played = true;
            _playing = false;
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Stop(false, behavior);
        }
        public void Pause() => Stop(false);
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        public void Simulate(float t) { }

        public struct Burst
        {
            public float time, repeatInterval, probability;
            public MinMaxCurve count;
            public int cycleCount;
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short min, short max) : this(time, new MinMaxCurve(min, max)) { }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public short minCount { get => (short)count.constantMin; set => count.constantMin = value; }
            public short maxCount { get => (short)count.constantMax; set => count.constantMax = value; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public float Evaluate(float t) => Evaluate(t, 1f);
            public float Evaluate(float t, float lerp) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, lerp),
                ParticleSystemCurveMode.Curve => curveMax.Evaluate(t) * curveMultiplier,
                _ => Mathf.Lerp(curveMin.Evaluate(t), curveMax.Evaluate(t), lerp) * curveMultiplier
            };
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = c; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = g; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Color Evaluate(float t) => Evaluate(t, 1f);
            public Color Evaluate(float t, float lerp) => mode switch
            {
                ParticleSystemGradientMode.Color => colorMax,
                ParticleSystemGradientMode.TwoColors => Color.Lerp(colorMin, colorMax, lerp),
                ParticleSystemGradientMode.Gradient => gradientMax.Evaluate(t),
                _ => Color.Lerp(gradientMin.Evaluate(t), gradientMax.Evaluate(t), lerp)
            };
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public float duration { get => p.G("duration", 5f); set => p.S("duration", value); }
            public bool loop { get => p.G("loop", true); set => p.S("loop", value); }
            public bool playOnAwake { get => p.G("playOnAwake", true); set => p.S("playOnAwake", value); }
            public bool prewarm { get => p.G("prewarm", false); set => p.S("prewarm", value); }
            public int maxParticles { get => p.G("maxParticles", 1000); set => p.S("maxParticles", value); }
            public MinMaxCurve startLifetime { get => p.G("startLifetime", new MinMaxCurve(5f)); set => p.S("startLifetime", value); }
            public MinMaxCurve startSpeed { get => p.G("startSpeed", new MinMaxCurve(5f)); set => p.S("startSpeed", value); }
            public MinMaxCurve startSize { get => p.G("startSize", new MinMaxCurve(1f)); set => p.S("startSize", value); }
            public MinMaxCurve startRotation { get => p.G("startRotation", new MinMaxCurve(0f)); set => p.S("startRotation", value); }
            public MinMaxCurve startDelay { get => p.G("startDelay", new MinMaxCurve(0f)); set => p.S("startDelay", value); }
            public MinMaxCurve gravityModifier { get => p.G("gravityModifier", new MinMaxCurve(0f)); set => p.S("gravityModifier", value); }
            public MinMaxGradient startColor { get => p.G("startColor", new MinMaxGradient(Color.white)); set => p.S("startColor", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => p.G("simulationSpace", ParticleSystemSimulationSpace.Local); set => p.S("simulationSpace", value); }
            public ParticleSystemScalingMode scalingMode { get => p.G("scalingMode", ParticleSystemScalingMode.Local); set => p.S("scalingMode", value); }
            public float simulationSpeed { get => p.G("simulationSpeed", 1f); set => p.S("simulationSpeed", value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("em.enabled", true); set => p.S("em.enabled", value); }
            public MinMaxCurve rateOverTime { get => p.G("em.rate", new MinMaxCurve(10f)); set => p.S("em.rate", value); }
            public MinMaxCurve rateOverDistance { get => p.G("em.dist", new MinMaxCurve(0f)); set => p.S("em.dist", value); }
            public int burstCount => p.G("em.bursts", new Burst[0]).Length;
            public void SetBursts(Burst[] bursts) => p.S("em.bursts", (Burst[])bursts.Clone());
            public void SetBursts(Burst[] bursts, int size) => p.S("em.bursts", Array.FindAll(bursts, b => Array.IndexOf(bursts, b) < size));
            public Burst GetBurst(int i) => p.G("em.bursts", new Burst[0])[i];
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("sh.enabled", true); set => p.S("sh.enabled", value); }
            public ParticleSystemShapeType shapeType { get => p.G("sh.type", ParticleSystemShapeType.Cone); set => p.S("sh.type", value); }
            public float radius { get => p.G("sh.radius", 1f); set => p.S("sh.radius", value); }
            public float radiusThickness { get => p.G("sh.thick", 1f); set => p.S("sh.thick", value); }
            public float angle { get => p.G("sh.angle", 25f); set => p.S("sh.angle", value); }
            public float arc { get => p.G("sh.arc", 360f); set => p.S("sh.arc", value); }
            public Vector3 position { get => p.G("sh.pos", Vector3.zero); set => p.S("sh.pos", value); }
            public Vector3 rotation { get => p.G("sh.rot", Vector3.zero); set => p.S("sh.rot", value); }
            public Vector3 scale { get => p.G("sh.scale", Vector3.one); set => p.S("sh.scale", value); }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("col.enabled", false); set => p.S("col.enabled", value); }
            public MinMaxGradient color { get => p.G("col.color", new MinMaxGradient(Color.white)); set => p.S("col.color", value); }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("sol.enabled", false); set => p.S("sol.enabled", value); }
            public MinMaxCurve size { get => p.G("sol.size", new MinMaxCurve(1f)); set => p.S("sol.size", value); }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal RotationOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("rol.enabled", false); set => p.S("rol.enabled", value); }
            public MinMaxCurve z { get => p.G("rol.z", new MinMaxCurve(0.7853982f)); set => p.S("rol.z", value); }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal VelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("vol.enabled", false); set => p.S("vol.enabled", value); }
            public MinMaxCurve x { get => p.G("vol.x", new MinMaxCurve(0f)); set => p.S("vol.x", value); }
            public MinMaxCurve y { get => p.G("vol.y", new MinMaxCurve(0f)); set => p.S("vol.y", value); }
            public MinMaxCurve z { get => p.G("vol.z", new MinMaxCurve(0f)); set => p.S("vol.z", value); }
            public ParticleSystemSimulationSpace space { get => p.G("vol.space", ParticleSystemSimulationSpace.Local); set => p.S("vol.space", value); }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem p;
            internal NoiseModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("noise.enabled", false); set => p.S("noise.enabled", value); }
            public MinMaxCurve strength { get => p.G("noise.strength", new MinMaxCurve(1f)); set => p.S("noise.strength", value); }
            public float frequency { get => p.G("noise.freq", 0.5f); set => p.S("noise.freq", value); }
        }
    }
}
