using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    // Светящаяся искра, летящая по дуге к персонажу и оставляющая короткий след.
    public class FxMote : MonoBehaviour
    {
        /// <summary>
        /// From and To must be set before the first frame: Start places the mote at From, and
        /// Update destroys it once To is gone.
        /// </summary>
        public Vector3 From;
        public Character To;
        public Color Color;
        private float _t;
        private Vector3 _curve;
        private TrailRenderer _tr;

        private void Start()
        {
            transform.position = From;
            // This random bend shapes the arc. The upward bias keeps most arcs above the straight
            // line to the target.
            _curve = UnityEngine.Random.onUnitSphere * 0.8f + Vector3.up * 0.4f;
            _tr = gameObject.AddComponent<TrailRenderer>();
            _tr.time = 0.25f;
            _tr.widthMultiplier = 0.06f;
            _tr.material = DarkFx.LineMat();
            _tr.startColor = Color;
            _tr.endColor = new Color(Color.r, Color.g, Color.b, 0f);
            _tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private void Update()
        {
            if (To == null) { Destroy(gameObject); return; }
            // _t runs from 0 to 1 over 0.55 s. k is clamped, so after that the mote sits on the
            // target, which is re-read every frame and can move.
            _t += Time.deltaTime / 0.55f;
            Vector3 target = To.GetCenterPoint();
            Vector3 ctrl = Vector3.Lerp(From, target, 0.5f) + _curve;
            float k = Mathf.Clamp01(_t);
            // This is a quadratic Bezier from From through ctrl to the target, built from three
            // lerps. At k = 0.5 the point is 0.25 From + 0.5 ctrl + 0.25 target.
            transform.position = Vector3.Lerp(Vector3.Lerp(From, ctrl, k), Vector3.Lerp(ctrl, target, k), k);
            // The 0.25 s delay equals the trail time, so the trail fades out before the object
            // goes.
            if (_t >= 1f) Destroy(gameObject, 0.25f);
        }
    }

    // Визуал удара по стихиям: огонь, молния, лёд, тьма, жизнь. Размер задаёт scale.
    public static class ElementFx
    {
        private static Material _mat;
        private static Texture2D _dot;

        private static Material Mat()
        {
            // The material is cached only after a shader is found. While none is found, every call
            // searches again and returns null.
            if (_mat != null) return _mat;
            Shader s = null;
            string[] names = { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Sprites/Default", "Unlit/Transparent" };
            // The first shader that exists wins, in the order listed.
            for (int i = 0; i < names.Length && s == null; i++) s = Shader.Find(names[i]);
            if (s == null) return null;
            _mat = new Material(s);
            _mat.mainTexture = Dot();
            return _mat;
        }

        // Мягкая круглая капля: без неё квадратная частица даёт геометрический пиксельный «шахматный» вид.
        private static Texture2D Dot()
        {
            if (_dot != null) return _dot;
            const int n = 32;
            _dot = new Texture2D(n, n, TextureFormat.RGBA32, false);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Pixel centres are mapped to -1..1, so the circle touches the texture edges.
                    float u = (x + 0.5f) / n * 2f - 1f;
                    float v = (y + 0.5f) / n * 2f - 1f;
                    // Alpha is (1 - r)^2: about 0.94 at the centre pixel, 0.25 at half radius, and
                    // 0 at or beyond the rim, so the corners are fully transparent.
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    a *= a;
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            // Apply uploads the SetPixel changes to the GPU.
            _dot.Apply();
            return _dot;
        }

        private static void Particles(Vector3 at, Color c1, Color c2, int count, float speed, float size,
            float life, float gravity, bool stretch)
        {
            GameObject g = new GameObject("GaldrParticles");
            g.transform.position = at;
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem plays by default. It is stopped and cleared first
            // because Unity rejects changing main.duration while the system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.3f;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.5f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.35f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(c1, c2);
            main.gravityModifier = gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // This leaves ten spare slots above the single burst.
            main.maxParticles = count + 10;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // There is one burst at time 0 and no continuous rate, so every particle comes out at
            // once. count must fit in a short.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.15f;

            // Сначала яркая (накал), к концу гаснет.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each particle shrinks linearly to 20% of its size over its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            var pr = g.GetComponent<ParticleSystemRenderer>();
            Material m = Mat();
            if (m != null) pr.material = m;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Stretched billboards draw sparks as streaks along their velocity.
            if (stretch) { pr.renderMode = ParticleSystemRenderMode.Stretch; pr.velocityScale = 0.04f; pr.lengthScale = 1.5f; }

            ps.Play();
            // The object outlives the longest particle, plus a margin.
            UnityEngine.Object.Destroy(g, life + 0.8f);
        }
        // Свет в точке удара: вспышка с затуханием.
        private static void Flash(Vector3 at, Color c, float range, float intensity, float time)
        {
            GameObject g = new GameObject("GaldrFlash") { transform = { position = at } };
            Light l = g.AddComponent<Light>();
            l.color = c; l.range = range; l.intensity = intensity;
            l.shadows = LightShadows.None;
            // FxLightFade reads the intensity in its Start, after this setup, and fades from that
            // value.
            g.AddComponent<FxLightFade>().Duration = time;
            // The light is removed just after its fade reaches zero.
            UnityEngine.Object.Destroy(g, time + 0.05f);
        }

        // A small flash in the spell's colour at the hand, at launch and on a fizzle.
        public static void Muzzle(SpellDef def, Vector3 at)
        {
            Color c = def != null ? def.Color : Color.white;
            Flash(at, c, 3f, 2f, 0.2f);
            Particles(at, Color.Lerp(c, Color.white, 0.5f), c, 12, 3f, 0.1f, 0.3f, 0f, true);
        }

        // Гибрид показывает обе свои стихии, вторую чуть меньше.
        public static void Impact(SpellDef def, Vector3 at, float scale = 1f)
        {
            if (def == null) return;
            // Hybrids ignore Element and draw HybA and HybB at the same point.
            if (def.IsHybrid) { Play(def.HybA, at, scale); Play(def.HybB, at, scale * 0.8f); return; }
            Play(def.Element, at, scale);
        }

        public static void Play(Element el, Vector3 at, float scale)
        {
            // Scale is clamped to 0.5..4. For n: k = 1 gives 1.21, which rounds to 1; k = 2 gives
            // 1.64, which rounds to 2; k = 4 gives 2.5, which Mathf.RoundToInt rounds to even, 2.
            // So n is only ever 1 or 2.
            float k = Mathf.Clamp(scale, 0.5f, 4f);
            int n = Mathf.RoundToInt(Mathf.Lerp(1, 2.5f, (k - 0.5f) / 3.5f));
            switch (el)
            {
                case Element.Fire:
                    Flash(at, new Color(1f, 0.55f, 0.2f), 7f * k, 4f, 0.35f);
                    // Negative gravity makes the embers rise; the positive value on the next line
                    // makes the sparks fall.
                    Particles(at, new Color(1f, 0.85f, 0.3f), new Color(1f, 0.35f, 0.05f), 35 * n, 5f * k, 0.45f * k, 0.55f, -0.15f, false);
                    Particles(at, new Color(1f, 0.9f, 0.5f), new Color(1f, 0.5f, 0.1f), 25 * n, 9f * k, 0.12f, 0.8f, 0.8f, true);
                    DarkFx.FireExtra(at, k);
                    break;
                case Element.Lightning:
                    Flash(at, new Color(0.75f, 0.85f, 1f), 6f * k, 5f, 0.45f);
                    Particles(at, Color.white, new Color(0.6f, 0.8f, 1f), 30 * n, 10f * k, 0.08f, 0.3f, 0.5f, true);
                    // Потрескивание на месте удара.
                    {
                        GameObject g = new GameObject("GaldrCrackle") { transform = { position = at } };
                        FxCrackle c = g.AddComponent<FxCrackle>();
                        // The crackle object destroys itself after Duration plus 0.15 s.
                        c.Radius = 0.9f * k; c.Duration = 0.55f;
                    }
                    break;
                case Element.Ice:
                    Flash(at, new Color(0.6f, 0.85f, 1f), 5f * k, 2.5f, 0.3f);
                    Particles(at, Color.white, new Color(0.55f, 0.85f, 1f), 28 * n, 5f * k, 0.2f, 0.9f, 1.6f, false);
                    Particles(at, new Color(0.85f, 0.95f, 1f, 0.6f), new Color(0.6f, 0.8f, 1f, 0.4f), 15 * n, 1.2f * k, 0.9f * k, 1f, -0.05f, false);
                    DarkFx.IceExtra(at, k);
                    break;
                case Element.Dark:
                    // Dark is drawn entirely by DarkFx.Burst.
                    DarkFx.Burst(at, k);
                    break;
                case Element.Life:
                    Flash(at, new Color(0.5f, 1f, 0.5f), 5f * k, 2f, 0.5f);
                    Particles(at, new Color(0.7f, 1f, 0.6f), new Color(0.3f, 0.9f, 0.35f), 30 * n, 2f * k, 0.18f, 1.1f, -0.5f, false);
                    DarkFx.LifeExtra(at, k);
                    break;
                default:
                    break;
            }
        }
    }

    // Свет в точке вспышки плавно гаснет за Duration.
    public class FxLightFade : MonoBehaviour
    {
        public float Duration = 0.3f;
        private float _t, _start;
        private Light _l;

        private void Start()
        {
            _l = GetComponent<Light>();
            if (_l != null) _start = _l.intensity;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // This is a linear fade over Duration, and the 0.01 s floor avoids dividing by zero.
            // Example: with Duration 0.35, after 0.14 s the intensity is 60% of the start.
            if (_l != null) _l.intensity = _start * Mathf.Clamp01(1f - _t / Mathf.Max(0.01f, Duration));
        }
    }

    // Потрескивание в точке удара: короткие голубые зигзаги с мерцающим светом.
    public class FxCrackle : MonoBehaviour
    {
        public float Radius = 0.9f;
        public float Duration = 0.5f;
        private float _t;
        private float _next;
        private Light _l;
        private static readonly Color Core = new Color(0.85f, 0.92f, 1f, 1f);

        private void Start()
        {
            _l = gameObject.AddComponent<Light>();
            _l.color = new Color(0.7f, 0.85f, 1f); _l.range = Radius * 5f;
            _l.shadows = LightShadows.None;
            Destroy(gameObject, Duration + 0.15f);
        }

        private void Update()
        {
            _t += Time.deltaTime;
            // The light flickers every frame for the whole life of the object, not only for
            // Duration: about 65% of frames are bright (2..5), the rest dim.
            if (_l != null) _l.intensity = UnityEngine.Random.value > 0.35f ? UnityEngine.Random.Range(2f, 5f) : 0.3f;
            // New bolts are made only during Duration, at most every 0.045 s.
            if (_t > Duration || Time.time < _next) return;
            _next = Time.time + 0.045f;
            Vector3 c = transform.position;
            // This gives 2 to 4 bolts, because the int Range excludes its upper bound.
            int n = UnityEngine.Random.Range(2, 5);
            for (int i = 0; i < n; i++)
            {
                // Each bolt starts within 0.3 Radius of the centre and ends 0.5..1 Radius out in a
                // random direction.
                Vector3 a = c + UnityEngine.Random.insideUnitSphere * Radius * 0.3f;
                Vector3 b = c + UnityEngine.Random.onUnitSphere * Radius * UnityEngine.Random.Range(0.5f, 1f);
                Visuals.ShortBolt(Core, a, b, 0.035f, 0.06f);
            }
        }
    }

    // Обработка урона у владельца цели: модификаторы состояния, учёт атакующих и награда за убийство.
    public static class OwnerDamage
    {
        // Пропускать ли ванильный тик огня: чистый огненный урон по цели, которую жжём мы, отсекается.
        public static bool AllowVanillaTick(Character c, HitData hit)
        {
            // Our own hits and hits with no fire always pass.
            if (Combat.IsOurs(hit) || hit.m_damage.m_fire <= 0f) return true;
            GaldrStatus s = c.GetComponent<GaldrStatus>();
            // The tick is kept if we never burned this target or our burn ended over 1 s ago. The
            // extra second covers ticks that arrive just after BurnUntil.
            if (s == null || s.BurnUntil + 1f < Time.time) return true;
            // Otherwise the tick is dropped only when fire makes up all of its damage, to within
            // 0.01.
            return !(Mathf.Abs(hit.GetTotalDamage() - hit.m_damage.m_fire) < 0.01f);
        }

        public static void Before(Character c, HitData hit)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            // Only the ZDO owner modifies and credits damage, so each hit is handled once.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            // Свиток против враждебного — до всего счёта урона.
            RuneFoe.BeforeDamage(c, hit);
            float now = Time.time;

            // Учёт урона для выдачи награды.
            Character attacker = hit.GetAttacker();
            // Our spells credit the casting player with the full share of 1, and only Player
            // attackers get this credit.
            if (Combat.IsOurs(hit))
            {
                Player p = attacker as Player;
                if (p != null) GaldrStatus.Of(c).AddAttacker(p.GetPlayerID(), 1f);
            }
            else if (attacker != null)
            {
                // Урон призванного моба засчитывается призвавшему.
                ZNetView anv = attacker.GetComponent<ZNetView>();
                if (anv != null && anv.IsValid())
                {
                    // The summoner ID is read from the summon's ZDO; 0 means not summoned.
                    long summoner = anv.GetZDO().GetLong("galdr_summoner", 0L);
                    if (summoner != 0L) GaldrStatus.Of(c).AddAttacker(summoner, GaldrConfig.SummonShare.Value);
                }
            }

            GaldrStatus s = c.GetComponent<GaldrStatus>();
            // Without a status component there is nothing below to apply.
            if (s == null) return;

            // Ванильный тик горения поверх нашего обнуляем: горение считаем только мы.
            if (s.IsBurning && !Combat.IsOurs(hit) && hit.m_damage.m_fire > 0f
                && Mathf.Abs(hit.GetTotalDamage() - hit.m_damage.m_fire) < 0.01f)
                hit.m_damage.m_fire = 0f;

            // The curse runs before the shield, so the shield absorbs the amplified amount.
            // Example: a CurseBonus of 0.25 turns 40 into 50.
            if (s.CurseUntil > now && s.CurseBonus > 0f)
                hit.m_damage.Modify(1f + s.CurseBonus);

            if (s.ShieldUntil > now && s.Shield > 0f)
            {
                float total = hit.GetTotalDamage();
                if (total > 0f)
                {
                    // Example: 30 damage against a 20 shield absorbs 20, leaves the shield at 0
                    // and scales the hit by 10/30, down to 10. The total > 0 check keeps the
                    // division defined.
                    float absorb = Mathf.Min(total, s.Shield);
                    s.Shield -= absorb;
                    hit.m_damage.Modify((total - absorb) / total);
                    // The target never slows itself.
                    if (s.ShieldSlowsAttackers && attacker != null && attacker != c)
                        Net.Effect(attacker, EffectType.Slow, 3f, 0.7f);
                }
            }

            // This is checked after the curse and shield, so only damage that gets through can
            // count as lethal.
            if (s.SaveUntil > now)
            {
                float total = hit.GetTotalDamage();
                if (c.GetHealth() - total <= 0f)
                {
                    // Modify(0) cancels the whole hit, and health is then set directly, to at
                    // least 1. Example: max 200 with SavePct 0.05 gives 10.
                    hit.m_damage.Modify(0f);
                    c.SetHealth(Mathf.Max(1f, c.GetMaxHealth() * s.SavePct));
                    // The save is used up by this one rescue.
                    s.SaveUntil = 0f;
                    Net.Fx(FxType.Burst, SpellDefs.Get(Element.Life, 5).Id, c.GetCenterPoint(), Vector3.zero, 2.5f);
                    if (c == Player.m_localPlayer) MagicController.Msg(Lang.T("Спасён", "Saved from death"));
                }
            }
        }

        public static void Capture(Character c, DamageState st, HitData hit)
        {
            ZNetView nv0 = c.GetComponent<ZNetView>();
            // Owner gates After. On non-owners nothing else is recorded.
            st.Owner = nv0 != null && nv0.IsValid() && nv0.IsOwner();
            if (!st.Owner) return;
            // WasAlive and HpBefore are read before the damage lands.
            st.WasAlive = !c.IsDead() && c.GetHealth() > 0f;
            st.HpBefore = c.GetHealth();
            st.IsPlayer = c.IsPlayer();
            st.Level = c.GetLevel();
            st.Pos = c.transform.position;
            st.Tamed = c.IsTamed();
            st.Biome = MobBiome.Of(c);   // до смерти: клиенту приходит уже битый объект.
            // The boss's slot: 0-6 for the first seven, after them the bosses other mods add, -1 for
            // a creature that is no boss or a boss Bosses doesn't know.
            st.Boss = Bosses.IndexOf(c);
        }

        public static void After(Character c, HitData hit, DamageState st)
        {   // После урона, только у владельца цели.
            if (st == null || !st.Owner) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            bool valid = nv != null && nv.IsValid();
            float hpAfter = 0f;
            bool dead;
            if (!valid) dead = true;               // ZDO уже ушёл — значит убит.
            else { hpAfter = c.GetHealth(); dead = c.IsDead() || hpAfter <= 0f; }

            Character attacker = hit.GetAttacker();
            // When the ZDO is gone, hpAfter stays 0, so dealt equals all the health held before
            // the hit.
            float dealt = st.HpBefore - hpAfter;
            if (dealt > 0f && attacker != null) Auras.OnDamageDealt(attacker, dealt);

            // Награда — только за смертельный удар по живому не-игроку.
            if (!st.WasAlive || st.IsPlayer || !dead) return;
            if (st.Tamed) return;     // за ручного зверя награды нет.

            GaldrStatus s = c.GetComponent<GaldrStatus>();
            var merit = new Dictionary<long, float>();
            // Множитель награды от свитка против враждебного.
            float amp = RuneFoe.RewardMult(c);
            // Every recorded share is scaled by amp, and amp is also passed on to Net.Kill.
            if (s != null) foreach (var kv in s.Attackers) merit[kv.Key] = kv.Value * amp;
            Net.Kill(merit, st.Biome, st.Level, st.Boss, st.Pos, amp);
            // The list is cleared after payout so the same credits are not paid twice.
            if (s != null) s.Attackers.Clear();
        }
    }

    public class GaldrStatus : MonoBehaviour
    {
        private Character _c;
        private ZNetView _nv;

        /// <summary>
        /// Maps a player ID to that player's highest share in the current credit window.
        /// </summary>
        public readonly Dictionary<long, float> Attackers = new Dictionary<long, float>();
        private float _lastAttackTime;

        private float _slowFactor = 1f, _slowUntil;
        private float _rootUntil;
        public float RootImmuneUntil;   // PvP: a root before this time only slows (Net.OnEffect)
        public float CurseUntil, CurseBonus;
        public float Shield, ShieldUntil;
        public bool ShieldSlowsAttackers;
        public float SaveUntil, SavePct;
        public float BurnUntil;
        private bool _burnLit;

        /// <summary>
        /// This gets the component or adds it, so the result is never null.
        /// </summary>
        public static GaldrStatus Of(Character c)
        {
            GaldrStatus s = c.GetComponent<GaldrStatus>();
            return s != null ? s : c.gameObject.AddComponent<GaldrStatus>();
        }

        private void Awake() { _c = GetComponent<Character>(); _nv = GetComponent<ZNetView>(); }
        private bool IsOwner() { return _nv != null && _nv.IsValid() && _nv.IsOwner(); }

        public void Apply(EffectType type, float duration, float value)
        {
            float now = Time.time;
            switch (type)
            {
                case EffectType.Slow:
                    // A new slow factor replaces the old one only when the old one has expired or
                    // the new one is stronger (smaller). The end time only ever moves later.
                    if (_slowUntil < now || value < _slowFactor) _slowFactor = Mathf.Clamp01(value);
                    _slowUntil = Mathf.Max(_slowUntil, now + duration);
                    break;
                case EffectType.Thaw:
                    _rootUntil = 0f; _slowUntil = 0f;   // оковку снимает огонь
                    break;
                case EffectType.Root:
                    _rootUntil = Mathf.Max(_rootUntil, now + duration);
                    break;
                case EffectType.Curse:
                    // An active curse keeps the larger bonus; an expired one is replaced outright.
                    CurseBonus = Mathf.Max(CurseUntil > now ? CurseBonus : 0f, value);
                    CurseUntil = Mathf.Max(CurseUntil, now + duration);
                    break;
                case EffectType.Shield:
                case EffectType.ShieldSlow:
                    // The shield takes the larger of the live shield and the new value, not their
                    // sum. Its end time is set from this cast, and the last cast decides whether
                    // attackers are slowed.
                    Shield = Mathf.Max(ShieldUntil > now ? Shield : 0f, value);
                    ShieldUntil = now + duration;
                    ShieldSlowsAttackers = type == EffectType.ShieldSlow;
                    break;
                case EffectType.DeathSave:
                    // This is the share of max health restored, clamped to 0.05..1. The latest
                    // cast sets it.
                    SavePct = Mathf.Clamp(value, 0.05f, 1f);
                    SaveUntil = Mathf.Max(SaveUntil, now + duration);
                    break;
                case EffectType.Douse:
                    // Гасит горение.
                    BurnUntil = Mathf.Min(BurnUntil, now);
                    break;
                case EffectType.Burn:
                    // Продлевает горение до самого позднего срока.
                    BurnUntil = Mathf.Max(BurnUntil, now + duration);
                    _burnLit = true;
                    break;
                case EffectType.Cleanse:
                    // Cleanse leaves Shield and SaveUntil untouched.
                    _slowUntil = 0f; _rootUntil = 0f; CurseUntil = 0f; BurnUntil = 0f;
                    RemoveVanillaDebuffs();
                    break;
            }
        }

        // Снять ванильные дебаффы через штатный SEMan.
        private void RemoveVanillaDebuffs()
        {
            if (_c == null) return;
            SEMan sem = _c.GetSEMan();
            if (sem == null) return;
            string[] names = { "Burning", "Poison", "Frost", "Spirit", "Smoked", "Tared", "Wet" };
            // Vanilla status effects are keyed by the stable hash of their name.
            foreach (string n in names) sem.RemoveStatusEffect(n.GetStableHashCode(), true);
        }
        public bool IsRooted { get { return _rootUntil > Time.time; } }

        public void AddAttacker(long playerId, float share)
        {
            // If no one was credited for 60 s, the whole list is dropped before this credit is
            // added.
            if (Time.time - _lastAttackTime > 60f) Attackers.Clear();
            _lastAttackTime = Time.time;
            float cur;
            // Shares don't add up: each player keeps their largest single share. Example: 0.5 from
            // a summon and then 1 from a spell gives 1, and a later 0.5 leaves it at 1.
            if (!Attackers.TryGetValue(playerId, out cur) || share > cur) Attackers[playerId] = share;
        }

        public static readonly int BurningHash = "Burning".GetStableHashCode();
        /// <summary>
        /// This flag is static, so the debug line is written once per session, for the first target
        /// only.
        /// </summary>
        private static bool _loggedExtinguish;
        public bool IsBurning { get { return BurnUntil > Time.time; } }

        private void Update()
        {
            if (_c == null) return;
            float now = Time.time;
            // Когда наше горение кончилось, владелец снимает ванильный эффект «Горение».
            if (_burnLit && BurnUntil <= now && IsOwner())
            {
                // Clearing the flag makes the removal happen once per burn.
                _burnLit = false;
                SEMan semb = _c.GetSEMan();
                if (semb != null)
                {
                    bool had = semb.HaveStatusEffect(BurningHash);
                    semb.RemoveStatusEffect(BurningHash, true);
                    if (!_loggedExtinguish) { _loggedExtinguish = true; Plugin.Log.LogDebug("Горение: потушил цель (горела: " + had + ", после: " + semb.HaveStatusEffect(BurningHash) + ")"); }
                }
            }

            float mult = 1f;
            // Root overrides slow.
            if (_rootUntil > now) mult = 0f;
            else if (_slowUntil > now) mult = _slowFactor;

            // Speed fields are changed only on the owner; anywhere else, an earlier change is
            // undone.
            if (!IsOwner()) { Restore(); return; }

            if (mult < 0.999f)
            {
                // Base speeds are saved once, on the first slowed frame, so scaling every frame
                // never compounds. Example: a base run speed of 7 at mult 0.5 stays 3.5 on every
                // frame.
                if (!_applied)
                {
                    _walk = _c.m_walkSpeed; _speed = _c.m_speed; _run = _c.m_runSpeed; _swim = _c.m_swimSpeed; _crouch = _c.m_crouchSpeed;
                    _applied = true;
                }
                _c.m_walkSpeed = _walk * mult; _c.m_speed = _speed * mult; _c.m_runSpeed = _run * mult;
                _c.m_swimSpeed = _swim * mult; _c.m_crouchSpeed = _crouch * mult;
            }
            else Restore();
        }

        private bool _applied;
        private float _walk, _speed, _run, _swim, _crouch;

        private void Restore()
        {
            if (!_applied || _c == null) return;
            _c.m_walkSpeed = _walk; _c.m_speed = _speed; _c.m_runSpeed = _run;
            _c.m_swimSpeed = _swim; _c.m_crouchSpeed = _crouch;
            _applied = false;
        }

        /// <summary>
        /// The speeds are put back when the component goes, so a slow can't outlive it.
        /// </summary>
        private void OnDestroy() { Restore(); }
    }

    public static class MobBiome
    {
        // Биом по имени (у трофея отбрасывается префикс «trophy»); таблица просматривается с конца.
        public static int OfName(string name)
        {
            string n = (name ?? "").ToLowerInvariant();
            // This drops the 6-character prefix, so trophyboar becomes boar.
            if (n.StartsWith("trophy")) n = n.Substring(6);
            // Rows are checked from last to first, so names in later rows win over shorter
            // prefixes in earlier ones: bloblava gives 32 and blobtar gives 16, not the 2 of blob.
            for (int i = Table.Length - 1; i >= 0; i--)
                for (int j = 1; j < Table[i].Length; j++)
                    if (n.StartsWith(Table[i][j])) return int.Parse(Table[i][0]);
            return -1;
        }

        public static int Of(Character c)
        {
            // По имени префаба, иначе — Heightmap.FindBiome в точке, где стоит моб.
            string n = c.gameObject.name.ToLowerInvariant().Replace("(clone)", "").Trim();
            for (int i = Table.Length - 1; i >= 0; i--)
                for (int j = 1; j < Table[i].Length; j++)
                    if (n.StartsWith(Table[i][j]) || n == Table[i][j]) return int.Parse(Table[i][0]);
            return (int)Heightmap.FindBiome(c.transform.position);
        }

        /// <summary>
        /// Row order matters because of the reverse scans above.
        /// </summary>
        private static readonly string[][] Table = new[]
        {
            new[] { "1",  "boar", "neck", "greyling", "deer", "eikthyr" },
            new[] { "8",  "greydwarf", "troll", "frosttroll", "skeleton", "ghost", "bjorn", "gdking" },
            new[] { "2",  "draugr", "blob", "leech", "surtling", "wraith", "abomination", "bonemass", "kvastur" },
            new[] { "4",  "wolf", "fenring", "cultist", "hatchling", "stonegolem", "sgolem", "ulv", "bat", "dragon" },
            new[] { "16", "goblin", "deathsquito", "lox", "unbjorn", "undeadbjorn", "blobtar", "growth" },
            new[] { "512", "seeker", "gjall", "tick", "dverger", "dvergr", "hare", "seekerqueen" },
            new[] { "32", "charred", "morgen", "asksvin", "volture", "fallenvalkyrie", "bloblava", "bonemaw", "fader" },
            new[] { "256", "serpent" }
        };
    }
}
