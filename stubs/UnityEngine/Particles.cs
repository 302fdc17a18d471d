// Stand-in for Unity's ParticleSystem: its modules as views onto the system's settings; nothing is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal Dictionary<string, object> _v = new Dictionary<string, object>();
        internal T G<T>(string k, T d) => _v.TryGetValue(k, out var o) && o is T t ? t : d;
        internal void S(string k, object v) => _v[k] = v;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        /// <summary>
        /// Play and Stop have empty bodies in this stub, so nothing starts, stops, emits or clears,
        /// and withChildren and behavior are ignored, unlike Unity, where they start and halt the
        /// simulation of the system and, when asked, its children.
        /// </summary>
        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting) { }

        public struct Burst
        {
            public float time;
            public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color c) : this() { colorMin = colorMax = c; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient g) : this() { gradient = g; }
            public Color color => colorMax;
        }

        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public float duration { get => p.G("duration", 5f); set => p.S("duration", value); }
            public bool loop { get => p.G("loop", true); set => p.S("loop", value); }
            public bool playOnAwake { get => p.G("playOnAwake", true); set => p.S("playOnAwake", value); }
            public int maxParticles { get => p.G("maxParticles", 1000); set => p.S("maxParticles", value); }
            public MinMaxCurve startLifetime { get => p.G("startLifetime", new MinMaxCurve(5f)); set => p.S("startLifetime", value); }
            public MinMaxCurve startSpeed { get => p.G("startSpeed", new MinMaxCurve(5f)); set => p.S("startSpeed", value); }
            public MinMaxCurve startSize { get => p.G("startSize", new MinMaxCurve(1f)); set => p.S("startSize", value); }
            public MinMaxCurve startRotation { get => p.G("startRotation", new MinMaxCurve(0f)); set => p.S("startRotation", value); }
            public MinMaxCurve gravityModifier { get => p.G("gravityModifier", new MinMaxCurve(0f)); set => p.S("gravityModifier", value); }
            public MinMaxGradient startColor { get => p.G("startColor", new MinMaxGradient(Color.white)); set => p.S("startColor", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => p.G("simulationSpace", ParticleSystemSimulationSpace.Local); set => p.S("simulationSpace", value); }
            public ParticleSystemScalingMode scalingMode { get => p.G("scalingMode", ParticleSystemScalingMode.Local); set => p.S("scalingMode", value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public MinMaxCurve rateOverTime { get => p.G("rate", new MinMaxCurve(10f)); set => p.S("rate", value); }
            public void SetBursts(Burst[] bursts) => p.S("bursts", (Burst[])bursts.Clone());
        }

        public struct ShapeModule
        {
            readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem p) { this.p = p; }
            public ParticleSystemShapeType shapeType { get => p.G("shape", ParticleSystemShapeType.Cone); set => p.S("shape", value); }
            public float radius { get => p.G("radius", 1f); set => p.S("radius", value); }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("col", false); set => p.S("col", value); }
            public MinMaxGradient color { get => p.G("col.color", new MinMaxGradient(Color.white)); set => p.S("col.color", value); }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("sol", false); set => p.S("sol", value); }
            public MinMaxCurve size { get => p.G("sol.size", new MinMaxCurve(1f)); set => p.S("sol.size", value); }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem p;
            internal RotationOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.G("rol", false); set => p.S("rol", value); }
            public MinMaxCurve z { get => p.G("rol.z", new MinMaxCurve(0.7853982f)); set => p.S("rol.z", value); }
        }
    }
}
