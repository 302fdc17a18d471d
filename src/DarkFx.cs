/*
 * Spawns runtime visual effects for spells: the public entry points on the static class combine
 * particle clouds, spinning textured quads, point lights and line-renderer tendrils at a world
 * point or around a character. Materials and their procedural textures are built on first request
 * and cached in static fields for the rest of the process, so no setup call is needed first. A
 * getter returns null while none of its fallback shaders exists, and the spawned renderer then
 * keeps the material it was created with. Each spawned object either carries a destroy timer or
 * one of the MonoBehaviours below, which animates it per frame and destroys it when its time runs
 * out. The zone and drain behaviours keep spawning new effects until their end time.
 */
using System.Collections.Generic;
using UnityEngine;
using static Galdr.GameArt;

namespace Galdr
{
    /// <summary>
    /// Every effect Galdr draws is built in code at runtime: no bundles, no
    /// prefabs. Particles are ParticleSystems, sigils and frost are procedural
    /// textures on flat quads, tendrils are LineRenderers.
    /// </summary>
    public static class DarkFx
    {
        // ---- textures -----------------------------------------------------

        private static Material _smokeMat;
        /// <summary>
        /// Cached materials, each built once by its getter. They stay null while no matching shader
        /// is found, so the getter searches again on every call.
        /// </summary>
        private static Material _glowMat;
        private static Material _sigilMat;
        private static Material _lineMat;
        /// <summary>
        /// One smoke texture shared by the smoke, glow and decal materials.
        /// </summary>
        private static Texture2D _puff;
        /// <summary>
        /// Shared tint for dark lights and sigils.
        /// </summary>
        private static readonly Color Violet = new Color(0.62f, 0.30f, 1.00f);
        /// <summary>
        /// Dark, mostly opaque start colour for smoke clouds.
        /// </summary>
        private static readonly Color Smoke = new Color(0.06f, 0.02f, 0.09f, 0.75f);

        /// <summary>
        /// Returns the first alpha-blended shader that Shader.Find resolves, trying particle
        /// shaders before generic transparent ones. Returns null when none of them is present.
        /// </summary>
        private static Shader Alpha()
        {
            foreach (string n in new[] { "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Sprites/Default", "Unlit/Transparent" })
                if (Shader.Find(n) is Shader s) return s;
            return null;
        }

        /// <summary>
        /// Same search for additive shaders. Additive output only brightens what is behind it, so
        /// black areas of a texture draw as nothing.
        /// </summary>
        private static Shader Additive()
        {
            foreach (string n in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default" })
                if (Shader.Find(n) is Shader s) return s;
            return null;
        }

        /// <summary>
        /// Built on first call and reused afterwards: a 64×64 texture with no mipmaps, clamped so
        /// the edges don't wrap.
        /// </summary>
        private static Texture2D Puff()
        {
            if (_puff != null) return _puff;
            // Soft, ragged smoke puff: falls off to the edge, with noise in it
            // so it never reads as a clean ball.
            _puff = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps each pixel centre into -1..1. For example, x = 0 gives -0.984 and x =
                    // 63 gives 0.984.
                    float u = (x + 0.5f) / 64f * 2f - 1f, v = (y + 0.5f) / 64f * 2f - 1f;
                    // Distance from the texture centre, about 1.39 in the corners. Every pixel
                    // with r ≥ 1 gets zero alpha, so the corners are transparent.
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Two octaves of Perlin noise, weighted 0.6 and 0.4, keep n roughly in 0..1.
                    // The different offsets stop the octaves from sampling the same area.
                    float n = Mathf.PerlinNoise(x * 0.11f + 3f, y * 0.11f) * 0.6f
                            + Mathf.PerlinNoise(x * 0.27f, y * 0.27f + 7f) * 0.4f;
                    // Radial falloff times a noise mask. The mask is zero where n ≤ 0.156 and full
                    // where n ≥ 0.781, which cuts holes into the puff.
                    float a = Mathf.Clamp01(1f - r) * Mathf.Clamp01(n * 1.6f - 0.25f);
                    // Squaring sharpens the falloff, and 1.4 lifts the core. For example, a = 0.5
                    // gives 0.35. From a ≈ 0.845 up, the value passes 1 and saturates in the 8-bit
                    // format.
                    _puff.SetPixel(x, y, new Color(1f, 1f, 1f, a * a * 1.4f));
                }
            // Uploads the SetPixel writes to the GPU. Without this call the texture would not show
            // them.
            _puff.Apply();
            return _puff;
        }

        /// <summary>
        /// The sigil disc: three rings, eight runes between the outer two and
        /// a pentagram inside. Drawn once, white, and tinted at runtime.
        /// </summary>
        private static Texture2D _sigil;
        /// <summary>
        /// Built once on a 256-pixel canvas and cached.
        /// </summary>
        private static Texture2D Sigil()
        {
            if (_sigil != null) return _sigil;
            var cv = new Canvas2(256, 256);
            // Canvas centre; every ring, rune and star point is placed relative to it.
            const float C = 128f;
            cv.Circle(C, C, 122f, 3f, 1f, 0f, 0f);
            cv.Circle(C, C, 96f, 2f, 1f, 0f, 0f);
            cv.Circle(C, C, 40f, 2f, 0.8f, 0f, 1f);
            int[] runes = { 2, 9, 12, 14, 18, 22, 23, 15 };
            for (int i = 0; i < 8; i++)
            {
                // Rune angles step by 45° around the disc.
                float a = i * Mathf.PI * 2f / 8f;
                // Runes sit on radius 109, between the rings at 122 and 96. Each is rotated by its
                // angle plus 90°, so it turns with its place around the ring.
                cv.DrawRune(runes[i], C + Mathf.Cos(a) * 109f, C + Mathf.Sin(a) * 109f, 20f, a + Mathf.PI * 0.5f, 2.6f, 1f);
            }
            // Pentagram inside the inner ring
            for (int i = 0; i < 5; i++)
            {
                // Stepping 144° per vertex skips one point of a regular pentagon, so the five
                // chords form a star. Starting at -90° puts one point on the canvas's -y side, and
                // i = 4 ends back on the first vertex, closing the star.
                float a = -Mathf.PI * 0.5f + i * Mathf.PI * 4f / 5f;
                float b = -Mathf.PI * 0.5f + (i + 1) * Mathf.PI * 4f / 5f;
                // Star points lie on radius 92, just inside the ring at 96.
                cv.Line(C + Mathf.Cos(a) * 92f, C + Mathf.Sin(a) * 92f,
                        C + Mathf.Cos(b) * 92f, C + Mathf.Sin(b) * 92f, 2f, 0.9f);
            }
            _sigil = cv.Bake(Color.white);
            return _sigil;
        }

        /// <summary>
        /// Alpha blending lets the dark puff darken the scene; an additive shader would make black
        /// smoke invisible.
        /// </summary>
        internal static Material SmokeMat()
        {
            if (_smokeMat == null && Alpha() != null)
                _smokeMat = new Material(Alpha()) { mainTexture = Puff() };
            return _smokeMat;
        }

        /// <summary>
        /// Additive, so motes drawn with the puff add light instead of darkening.
        /// </summary>
        internal static Material GlowMat()
        {
            if (_glowMat == null && Additive() != null)
                _glowMat = new Material(Additive()) { mainTexture = Puff() };
            return _glowMat;
        }

        /// <summary>
        /// Additive, so the white sigil texture shows only in the tint set per renderer by FxSigil.
        /// </summary>
        private static Material SigilMat()
        {
            if (_sigilMat == null && Additive() != null)
                _sigilMat = new Material(Additive()) { mainTexture = Sigil() };
            return _sigilMat;
        }

        /// <summary>A transparent material for the tendrils.</summary>
        public static Material LineMat()
        {
            // Has no texture; FxTendril's colour gradient supplies all of the colour.
            if (_lineMat == null && Alpha() != null) _lineMat = new Material(Alpha());
            return _lineMat;
        }

        // ---- particle systems --------------------------------------------

        /// <summary>
        /// One particle system, everything explicit. Burst when <paramref name="loop"/>
        /// is false, and destroyed once its particles are gone; continuous when it
        /// is true, at <paramref name="rate"/> per second (or <paramref name="count"/> when no rate is given).
        /// </summary>
        public static ParticleSystem Cloud(Transform parent, Vector3 at, Material mat,
            Color c1, Color c2, int count, float speed, float size, float life,
            float gravity, float radius, bool loop, float rate = 0f)
        {
            // The position is set in world space after parenting, so at is a world point whether
            // or not a parent is given.
            var go = new GameObject("GaldrDark");
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first, because a particle system's duration cannot be changed
            // while it is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // Bursts need only a short cycle, since every particle is emitted at time 0. Loops
            // repeat a one-second cycle.
            main.duration = loop ? 1f : 0.3f;
            main.loop = loop;
            main.playOnAwake = false;
            // Each start value is random between a fraction of the argument and the argument
            // itself. For example, life 1.4 gives lifetimes of 0.84–1.4.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.3f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            // Random starting angle anywhere in a full turn, in radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(c1, c2);
            main.gravityModifier = gravity;
            // World simulation leaves emitted particles behind when the parent moves, so clouds on
            // a followed holder trail instead of sliding along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Headroom over the nominal count; count 14 allows 76 particles.
            main.maxParticles = count * 4 + 20;

            var em = ps.emission;
            // Looping clouds emit rate particles per second, or count per second when rate is 0 or
            // less.
            if (loop)
                em.rateOverTime = rate > 0f ? rate : count;
            else
            {
                em.rateOverTime = 0f;
                // Emits the whole count at once at the start of the cycle, with continuous
                // emission switched off.
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            }
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            // Random spin between -1.2 and 1.2 radians per second.
            rot.z = new ParticleSystem.MinMaxCurve(-1.2f, 1.2f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha multiplier over life: in from 0 to full by 15%, 0.7 at 60%, and 0 at death. It
            // multiplies the start colour's alpha.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var siz = ps.sizeOverLifetime;
            siz.enabled = true;
            // Particles grow from 0.6× to 1.4× their start size over their life.
            siz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));

            var r = go.GetComponent<ParticleSystemRenderer>();
            // With a null material the renderer keeps its default one.
            if (mat != null) r.material = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            // A burst's longest particle lives at most life seconds, so the object is removed half
            // a second after the last can die. Looping clouds are not timed here; they end when
            // their parent holder is destroyed.
            if (!loop) Object.Destroy(go, life + 0.5f);
            return ps;
        }

        /// <summary>The procedural sigil disc, spinning, fading in and out.</summary>
        public static GameObject SigilQuad(Transform parent, Vector3 at, float size,
            Color color, float life, float spin, Material mat = null)
        {
            // The primitive comes with a collider. It is removed so the quad doesn't block
            // characters or catch the Ground raycasts of later effects.
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var col0 = go.GetComponent<Collider>();
            if (col0 != null) Object.Destroy(col0);
            go.name = "GaldrSigil";
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.position = at;
            // Turning 90° about X lays the quad flat with its visible side facing up.
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            go.transform.localScale = Vector3.one * size;
            var r = go.GetComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // A material from the caller wins; otherwise the shared sigil material is used.
            var m = mat ?? SigilMat();
            if (m != null) r.material = m;
            // FxSigil rewrites localScale from Size every frame, so Size is passed along as well
            // as set here. The fields are filled before the component's Start runs.
            var s = go.AddComponent<FxSigil>();
            s.Color = color; s.Life = life; s.Spin = spin; s.Size = size;
            return go;
        }

        /// <summary>
        /// Frost lace: lines branching out from the centre, drawn once,
        /// white on a clear ground.
        /// </summary>
        private static Material _frostMat;
        private static Material _puffDecalMat;
        private static Texture2D _frost;

        private static Texture2D Frost()
        {
            if (_frost != null) return _frost;
            var cv = new Canvas2(256, 256);
            // A fixed seed makes the lace identical on every run.
            var rnd = new System.Random(7);
            // Declared as null first so the lambda can call itself recursively.
            System.Action<float, float, float, float, int> br = null;
            br = (x, y, ang, len, depth) =>
            {
                float x2 = x + Mathf.Cos(ang) * len, y2 = y + Mathf.Sin(ang) * len;
                // Line width thins with depth: 2.6, 2.0, 1.4, and 0.8 raised to 1 at the last
                // level.
                cv.Line(x, y, x2, y2, Mathf.Max(1f, 2.6f - (3 - depth) * 0.6f), 1f);
                if (depth <= 0) return;
                // Two or three children, each turned up to ±0.65 radians and 45–70% of its
                // parent's length.
                int kids = 2 + rnd.Next(2);
                for (int i = 0; i < kids; i++)
                    br(x2, y2, ang + (float)(rnd.NextDouble() - 0.5) * 1.3f,
                       len * (0.45f + (float)rnd.NextDouble() * 0.25f), depth - 1);
            };
            // Nine main branches, 40° apart with up to 0.3 radians of jitter, each 48 pixels long.
            // Depth 3 gives four levels, up to 40 segments per main branch.
            for (int i = 0; i < 9; i++)
                br(128f, 128f, i * Mathf.PI * 2f / 9f + (float)rnd.NextDouble() * 0.3f, 48f, 3);
            _frost = cv.Bake(Color.white);
            return _frost;
        }

        internal static Material FrostMat()
        {
            if (_frostMat == null && Additive() != null)
                _frostMat = new Material(Additive()) { mainTexture = Frost() };
            return _frostMat;
        }

        /// <summary>
        /// A separate alpha-blended material, so the dark scorch tint darkens the floor under it.
        /// </summary>
        internal static Material DecalMat()
        {
            if (_puffDecalMat == null && Alpha() != null)
                _puffDecalMat = new Material(Alpha()) { mainTexture = Puff() };
            return _puffDecalMat;
        }

        /// <summary>
        /// Snaps a point to the ground under it, so a sigil lands flat on the
        /// floor instead of floating or sliding down a wall.
        /// </summary>
        public static Vector3 Ground(Vector3 at)
        {
            // The ray starts 0.5 above the point, so a point slightly below the surface still
            // finds it, and reaches 4 units down. Ground more than 3.5 below is missed and the
            // point comes back unchanged. Triggers are ignored. The 0.04 lift keeps the quad from
            // flickering against the floor.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * 0.04f;
            return at;
        }

        // ---- spell effects ------------------------------------------------

        /// <summary>A sigil on the ground under a caster, tinted by the element, spinning fast and gone in under a second.</summary>
        public static void CastSigil(Vector3 feet, Color c)
        {
            Vector3 at = Ground(feet);
            // Spin of 140° per second; FxSigil removes the quad after 0.9 seconds.
            SigilQuad(null, at, 2.3f, c, 0.9f, 140f, null);
            // Glow motes rising from it
            Cloud(null, at + Vector3.up * 0.1f, GlowMat(), new Color(c.r, c.g, c.b, 0.9f),
                  new Color(c.r * 0.6f, c.g * 0.6f, c.b * 0.6f, 0.7f), 14, 1.2f, 0.07f, 0.9f, -0.6f, 0.9f, false);
        }

        /// <summary>The element's Extra touching the world: fire leaves a scorch, smoke and embers, frost a lace of rime, life a green sigil and rising motes.</summary>
        public static void FireExtra(Vector3 at, float s)
        {
            Vector3 g = Ground(at);
            // A decal only when the ground is within 2 units, so a hit high in the air leaves no
            // floating scorch.
            if ((g - at).sqrMagnitude < 4f)
                SigilQuad(null, g, 1.6f * s, new Color(0.05f, 0.03f, 0.02f, 0.8f), 6f, 0f, DecalMat());
            Cloud(null, at, SmokeMat(), new Color(0.25f, 0.22f, 0.2f, 0.55f),
                  new Color(0.12f, 0.10f, 0.10f, 0.45f), 8 + Mathf.RoundToInt(4 * s), 0.9f, 1.1f * s, 2.2f, -0.12f, 0.3f * s, false);
            Cloud(null, at, GlowMat(), new Color(1f, 0.7f, 0.25f, 1f), new Color(1f, 0.35f, 0.05f, 1f),
                  16, 1.6f, 0.05f, 1.8f, -0.25f, 0.4f * s, false);
        }

        public static void IceExtra(Vector3 at, float s)
        {
            Vector3 g = Ground(at);
            if ((g - at).sqrMagnitude < 4f)
                SigilQuad(null, g, 2.2f * s, new Color(0.7f, 0.9f, 1f), 3.5f, 0f, FrostMat());
            Cloud(null, at, GlowMat(), new Color(0.95f, 1f, 1f, 1f), new Color(0.6f, 0.85f, 1f, 0.8f),
                  18, 0.5f, 0.05f, 2.2f, 0.15f, 0.8f * s, false);
        }

        public static void LifeExtra(Vector3 at, float s)
        {
            Vector3 g = Ground(at);
            if ((g - at).sqrMagnitude < 4f)
                SigilQuad(null, g, 1.6f * s, new Color(0.55f, 1f, 0.5f), 1.4f, 50f, null);
            // Rises from just above the ground point, which is at itself when nothing was hit
            // below.
            Cloud(null, g + Vector3.up * 0.2f, GlowMat(), new Color(0.75f, 1f, 0.6f, 0.9f),
                  new Color(1f, 0.95f, 0.55f, 0.8f), 22, 1.8f, 0.09f, 1.5f, -0.9f, 0.35f * s, false);
            Cloud(null, at, GlowMat(), new Color(0.45f, 0.9f, 0.4f, 0.9f), new Color(0.8f, 1f, 0.4f, 0.8f),
                  12, 1.2f, 0.16f, 1.8f, -0.2f, 0.6f * s, false);
        }

        /// <summary>A few dark tendrils reaching up around a spot, leaning inward.</summary>
        private static void Tendrils(Vector3 at, float radius, int count, float height, float life)
        {
            for (int i = 0; i < count; i++)
            {
                var go = new GameObject("GaldrTendril");
                // Placed 30–100% of the radius from the centre, so none start exactly in the
                // middle.
                float a = Random.value * Mathf.PI * 2f, d = Random.Range(0.3f, 1f) * radius;
                go.transform.position = at + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                var t = go.AddComponent<FxTendril>();
                t.Height = height * Random.Range(0.7f, 1.2f);
                t.Life = life * Random.Range(0.8f, 1.1f);
                // Leans back toward the centre, the reverse of the spawn direction, by 0.2–0.6.
                t.Lean = new Vector3(-Mathf.Cos(a), 0f, -Mathf.Sin(a)) * Random.Range(0.2f, 0.6f);
            }
        }

        private static void Light(Vector3 at, float range, float intensity, float time)
        {
            // The light is unparented and stays where it was made.
            var go = new GameObject("GaldrDarkLight") { transform = { position = at } };
            var l = go.AddComponent<Light>();
            l.color = Violet;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            var f = go.AddComponent<FxLightFade>();
            f.Duration = time;
            // The timed destroy ends the light just after its fade time.
            Object.Destroy(go, time + 0.05f);
        }

        /// <summary>The dark version of an attack: smoke bursting out, violet light, tendrils and a sigil. <paramref name="scale"/> follows the element multiplier so a heavier spell looks heavier.</summary>
        public static void Burst(Vector3 at, float scale)
        {
            // Clamps the scale, so 10 becomes 4 and 0.2 becomes 0.5.
            float s = Mathf.Clamp(scale, 0.5f, 4f);
            Vector3 g = at;
            // Same ground probe as Ground, with a 0.03 lift. With no hit, the sigil and tendrils
            // sit at the burst point.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit gh, 4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                g = gh.point + Vector3.up * 0.03f;
            Light(at, 5f * s, 2.2f, 0.7f);
            Cloud(null, at, SmokeMat(), Smoke, new Color(0.15f, 0.04f, 0.2f, 0.7f),
                  18 + Mathf.RoundToInt(10 * s), 1.4f * s, 1.3f * s, 1.4f, -0.05f, 0.3f * s, false);
            Cloud(null, at, GlowMat(), new Color(0.75f, 0.45f, 1f, 0.9f), new Color(0.4f, 0.1f, 0.7f, 0.8f),
                  14 + Mathf.RoundToInt(8 * s), 2.5f * s, 0.12f, 0.9f, -0.4f, 0.2f, false);
            SigilQuad(null, g, 1.8f * s, Violet, 1.1f, 90f, null);
            // Tendril count is 3 + round(2s): 4 at s = 0.5 and 11 at s = 4.
            Tendrils(g, 0.9f * s, 3 + Mathf.RoundToInt(s * 2), 0.9f + 0.4f * s, 0.9f);
        }

        /// <summary>The curse you see on a victim: sigils over and under them, wisps above them and dark smoke rising off them for the whole duration.</summary>
        public static void Curse(Character target, float duration)
        {
            if (target == null) return;
            var holder = new GameObject("GaldrCurse");
            var fol = holder.AddComponent<FxFollow>();
            fol.Target = target.transform;
            fol.Offset = Vector3.zero;
            holder.transform.position = target.transform.position;

            // Twice the centre point's height above the feet, at least 1.2. A centre 0.9 up gives
            // 1.8.
            float height = Mathf.Max(1.2f, (target.GetCenterPoint() - target.transform.position).y * 2f);
            // Twice the character's radius, at least 0.8.
            float r = Mathf.Max(0.8f, target.GetRadius() * 2f);
            // Sigil above their head and one under their feet
            SigilQuad(holder.transform, target.transform.position + Vector3.up * (height + 0.35f),
                      r * 1.3f, Violet, duration, 60f);
            SigilQuad(holder.transform, target.transform.position + Vector3.up * 0.05f,
                      r * 2.2f, new Color(0.5f, 0.2f, 0.8f), duration, -35f);
            // Looping clouds never time out themselves; they end with the holder at duration +
            // 0.3, just after the sigils have faded.
            Cloud(holder.transform, target.transform.position + Vector3.up * (height + 0.3f), GlowMat(),
                  new Color(0.6f, 0.3f, 1f, 0.9f), new Color(0.25f, 0.05f, 0.4f, 0.9f), 10, 0.2f, 0.09f, 1.1f, 0.6f, r * 0.45f, true, 14f);
            Cloud(holder.transform, target.GetCenterPoint(), SmokeMat(), Smoke,
                  new Color(0.12f, 0.03f, 0.18f, 0.55f), 6, 0.35f, r * 0.9f, 1.6f, -0.08f, r * 0.4f, true, 7f);
            Object.Destroy(holder, duration + 0.3f);

            // The light and burst are unparented and run on their own timers.
            Light(target.GetCenterPoint(), 3f, 1.4f, 0.6f);
            Burst(target.GetCenterPoint(), 0.7f);
        }

        /// <summary>The soul drain, visible: red and violet motes flowing from one character to the other until it ends.</summary>
        public static void Drain(Character from, Character to, float duration)
        {
            if (from == null || to == null) return;
            var fx = new GameObject("GaldrDrain").AddComponent<FxDrainFlow>();
            fx.From = from;
            fx.To = to;
            // Absolute end time, compared against Time.time by FxDrainFlow.
            fx.Until = Time.time + duration;
        }

        /// <summary>The ground effect: a sigil disc, tendrils rising across it, smoke and glow motes drifting up from it.</summary>
        public static void Zone(Vector3 at, float radius, float duration)
        {
            // Children of the holder go when it is destroyed one second after the duration.
            // Tendrils spawned by FxTendrilZone are unparented and finish their own life.
            var holder = new GameObject("GaldrDarkZone") { transform = { position = at } };
            SigilQuad(holder.transform, at + Vector3.up * 0.05f, radius * 2.1f, Violet, duration, 25f);
            Cloud(holder.transform, at, SmokeMat(), Smoke, new Color(0.1f, 0.02f, 0.15f, 0.6f),
                  20, 0.6f, 1.8f, 2.4f, -0.12f, radius * 0.8f, true, 18f);
            Cloud(holder.transform, at, GlowMat(), new Color(0.7f, 0.4f, 1f, 0.8f), new Color(0.3f, 0.05f, 0.5f, 0.8f),
                  20, 1.2f, 0.1f, 1.6f, -0.5f, radius * 0.9f, true, 25f);
            var tz = holder.AddComponent<FxTendrilZone>();
            tz.Radius = radius;
            tz.Until = Time.time + duration;
            Object.Destroy(holder, duration + 1f);
        }

        internal static readonly List<Material> Temp = new List<Material>();
    }

    /// <summary>
    /// The sigil: a quad that fades in, spins, swells and fades out, driven
    /// from code and destroyed when done.
    /// </summary>
    public class FxSigil : MonoBehaviour
    {
        /// <summary>
        /// Filled in by SigilQuad right after the component is added.
        /// </summary>
        public Color Color = Color.white;
        public float Life = 1f;
        public float Spin = 60f;
        public float Size = 1f;
        /// <summary>
        /// Seconds since the sigil appeared.
        /// </summary>
        private float _t;
        private MeshRenderer _r;
        /// <summary>
        /// Per-renderer colours through a property block keep every sigil on its shared material
        /// without making a copy.
        /// </summary>
        private MaterialPropertyBlock _mpb;

        void Start()
        {
            _r = GetComponent<MeshRenderer>();
            _mpb = new MaterialPropertyBlock();
        }

        void Update()
        {
            _t += Time.deltaTime;
            transform.Rotate(0f, 0f, Spin * Time.deltaTime, Space.Self);
            // fin ramps from 0 to 1 over the first 0.2 s; fout drops from 1 to 0 over the last 0.4
            // s. With Life 0.9 and _t 0.7, fout is 0.5. Lives under 0.6 s never reach full alpha.
            float fin = Mathf.Clamp01(_t / 0.2f), fout = Mathf.Clamp01((Life - _t) / 0.4f);
            // A 0.7–1.0 flicker on top of the fades.
            float alpha = fin * fout * (0.85f + 0.15f * Mathf.Sin(_t * 6f));
            // Swells from 85% to full size during the fade-in.
            transform.localScale = Vector3.one * Size * (0.85f + 0.15f * fin);
            if (_r != null)
            {
                // Both colour names are set so either kind of fallback shader gets a tint. Halving
                // _TintColor offsets the doubling the legacy particle shaders apply to it.
                _mpb.SetColor("_Color", new Color(Color.r, Color.g, Color.b, alpha));
                _mpb.SetColor("_TintColor", new Color(Color.r * 0.5f, Color.g * 0.5f, Color.b * 0.5f, alpha * 0.5f));
                _r.SetPropertyBlock(_mpb);
            }
            if (_t >= Life) Destroy(gameObject);
        }
    }

    /// <summary>
    /// A tendril: a LineRenderer growing up out of the ground, wavering,
    /// leaning one way, and fading. Built in code.
    /// </summary>
    public class FxTendril : MonoBehaviour
    {
        public Vector3 Lean;
        public float Height = 1.2f;
        public float Life = 1f;
        private LineRenderer _lr;
        private float _t, _seed;
        /// <summary>
        /// Number of points along each tendril.
        /// </summary>
        private const int N = 14;

        void Start()
        {
            // Random phase for the wave, also used as the fixed direction of the sideways sway.
            _seed = Random.value * 10f;
            _lr = gameObject.AddComponent<LineRenderer>();
            _lr.positionCount = N;
            _lr.useWorldSpace = true;
            _lr.material = DarkFx.LineMat();
            _lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _lr.receiveShadows = false;
            _lr.numCapVertices = 3;
            // Tapers from full width at the base to 5% at the tip. With the 0.16 multiplier, that
            // is 0.16 down to 0.008.
            var w = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.7f, 0.45f), new Keyframe(1f, 0.05f));
            _lr.widthCurve = w;
            _lr.widthMultiplier = 0.16f;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(new Color(0.03f, 0.01f, 0.05f), 0f),
                        new GradientColorKey(new Color(0.12f, 0.03f, 0.2f), 0.7f),
                        new GradientColorKey(new Color(0.65f, 0.35f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.9f, 0.8f), new GradientAlphaKey(0.7f, 1f) });
            _lr.colorGradient = g;
        }

        void Update()
        {
            _t += Time.deltaTime;
            float k = _t / Life;
            // Grows in over the first 30% of life, holds until 75%, then shrinks back. k = 0.15
            // gives 0.5. Fade scales how far up the points reach, so the tendril extends and
            // retracts rather than turning transparent.
            float fade = k < 0.3f ? Mathf.SmoothStep(0f, 1f, k / 0.3f) : (k > 0.75f ? Mathf.SmoothStep(1f, 0f, (k - 0.75f) / 0.25f) : 1f);
            // Read each frame, so moving the object carries the tendril with it.
            Vector3 basePos = transform.position;
            for (int i = 0; i < N; i++)
            {
                float u = i / (float)(N - 1) * fade;          // how far up it has grown
                // The wave amplitude grows with height, keeping the base still, and the Time.time
                // term sends the ripple upward.
                float wave = Mathf.Sin(u * 6f + Time.time * 5f + _seed) * 0.18f * u;
                Vector3 side = new Vector3(Mathf.Cos(_seed), 0f, Mathf.Sin(_seed));
                // The lean grows with u², bending mostly near the tip. With Height 1 and Lean 0.4,
                // the tip shifts 0.4 sideways.
                Vector3 p = basePos + Vector3.up * (u * Height) + Lean * (u * u * Height) + side * wave;
                _lr.SetPosition(i, p);
            }
            if (_t >= Life) Destroy(gameObject);
        }
    }

    /// <summary>A dark zone's ground: tendrils keep rising from across it for the whole time it is up.</summary>
    public class FxTendrilZone : MonoBehaviour
    {
        public float Radius = 5f;
        public float Until;
        /// <summary>
        /// Starts at 0, so the first tendril appears on the first frame.
        /// </summary>
        private float _next;

        void Update()
        {
            // Only stops spawning; the object itself is destroyed by Zone.
            if (Time.time > Until || Time.time < _next) return;
            // One tendril every 0.15–0.35 s, about four a second.
            _next = Time.time + Random.Range(0.15f, 0.35f);
            var go = new GameObject("GaldrTendril");
            float a = Random.value * Mathf.PI * 2f, d = Random.Range(0.2f, 1f) * Radius;
            // Placed 20–100% of the radius out and lifted 0.02 above the holder.
            go.transform.position = transform.position + new Vector3(Mathf.Cos(a) * d, 0.02f, Mathf.Sin(a) * d);
            var t = go.AddComponent<FxTendril>();
            t.Height = Random.Range(1.2f, 2.4f);
            t.Life = Random.Range(0.9f, 1.4f);
            t.Lean = new Vector3(Random.Range(-0.4f, 0.4f), 0f, Random.Range(-0.4f, 0.4f));
        }
    }

    /// <summary>A stream of motes from one character toward another, until the time runs out or either of them is gone.</summary>
    public class FxDrainFlow : MonoBehaviour
    {
        public Character From;
        public Character To;
        public float Until;
        private float _next;

        void Update()
        {
            // Destroyed Characters compare equal to null in Unity, so the stream ends when either
            // side is gone or the time runs out.
            if (From == null || To == null || Time.time > Until) { Destroy(gameObject); return; }
            if (Time.time < _next) return;
            // At most one mote per 0.05 s and one per frame, so up to 20 a second.
            _next = Time.time + 0.05f;
            var fx = new GameObject("GaldrDrainMote").AddComponent<FxMote>();
            // Starts within 0.3 of the source's centre. The target is passed as the Character
            // rather than a point.
            fx.From = From.GetCenterPoint() + Random.insideUnitSphere * 0.3f;
            fx.To = To;
            // Random.value > 0.4 makes about 60% of the motes red and 40% violet.
            fx.Color = Random.value > 0.4f ? new Color(0.85f, 0.1f, 0.15f) : new Color(0.6f, 0.3f, 1f);
        }
    }
}
