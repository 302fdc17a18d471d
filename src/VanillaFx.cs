/*
 * Builds, once per session, a per-element kit from one of the game's staffs: its projectile, cast
 * effect, hit effect and attack animation. It then plays pieces of that kit for spells. Scan walks
 * the item database, classifies each staff by substrings of its name and its projectile's name,
 * and keeps the highest-scoring kit per element in Kits and Scores. Every public entry point goes
 * through Get, which starts Scan lazily, so these methods can be called in any order once the item
 * database is filled. The sound and visual methods share Part's cached split of effect lists into
 * audio-only entries and the rest, and all spawning runs with network view initialisation forced
 * off, then restored.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    // Staff projectiles, cast and impact effects and their sounds, scanned from the game's staffs.
    public static class VanillaFx
    {
        /// <summary>
        /// Set only once items are present, so calls made before the item database fills up try the
        /// scan again later.
        /// </summary>
        private static bool _scanned;

        /// <summary>
        /// An effect list counts only when it holds at least one entry; a null or empty list is
        /// treated as absent.
        /// </summary>
        private static bool Has(EffectList e) => e != null && e.m_effectPrefabs != null && e.m_effectPrefabs.Length != 0;

        /// <summary>
        /// Winning kit per element; when Get finds no kit, the public methods return false or null
        /// or do nothing.
        /// </summary>
        private static readonly Dictionary<Element, Kit> Kits = new Dictionary<Element, Kit>();

        // The magic staff that visually says the thing, not merely the closest name.
        private static readonly Dictionary<Element, string> Preferred = new Dictionary<Element, string>
        {
            { Element.Fire, "StaffFireball" }, { Element.Lightning, "StaffLightning" }, { Element.Ice, "StaffIceShards" },
            { Element.Life, "StaffGreenRoots" }, { Element.Dark, "StaffSkeleton" }
        };
        /// <summary>
        /// Score of the kit currently held in Kits for the same element, compared against each
        /// later candidate.
        /// </summary>
        private static readonly Dictionary<Element, int> Scores = new Dictionary<Element, int>();

        /// <summary>
        /// Ranks a candidate kit. Example: the preferred base staff with a projectile, hit and cast
        /// effect scores 100+10+5+1 = 116, while an fw_ variant with the same three scores -50+16 =
        /// -34.
        /// </summary>
        private static int Score(Element el, string itemName, Kit k)
        {
            int s = 0;
            string pref;
            if (Preferred.TryGetValue(el, out pref) && itemName == pref) s += 100;
            string low = itemName.ToLowerInvariant();
            // Variants sharing the element's name (charred_, fw_, sp_) rank below the base staffs;
            // a projectile, a hit effect and a cast effect each add to the score.
            if (low.StartsWith("charred_") || low.StartsWith("fw_") || low.StartsWith("sp_")) s -= 50;
            if (k.Projectile != null) s += 10;
            if (k.Hit != null) s += 5;
            if (k.Start != null) s++;
            return s;
        }

        /// <summary>
        /// Test order settles overlaps: a name containing both "fire" and "ice" becomes Fire,
        /// because the fire test runs first. Example: "StaffIceShards" lowercases to a string
        /// containing "ice" and becomes Ice. A name matching nothing returns null, and the staff is
        /// skipped.
        /// </summary>
        private static Element? Classify(string name)
        {
            string n = name.ToLowerInvariant();
            if (n.Contains("fire") || n.Contains("flame") || n.Contains("cluster") || n.Contains("meteor")) return Element.Fire;
            if (n.Contains("ice") || n.Contains("frost")) return Element.Ice;
            if (n.Contains("lightning") || n.Contains("thunder") || n.Contains("storm")) return Element.Lightning;
            if (n.Contains("skeleton") || n.Contains("blood") || n.Contains("dead") || n.Contains("dark")) return Element.Dark;
            if (n.Contains("root") || n.Contains("green") || n.Contains("shield") || n.Contains("heal")) return Element.Life;
            return null;
        }

        public static void Scan()
        {
            if (_scanned) return;
            var ob = ObjectDB.instance;
            if (ob == null || ob.m_items == null || ob.m_items.Count == 0) return; // items may not be loaded yet
            // Marked before the loop, so an exception part way through leaves a partial result
            // rather than a rescan on every later call.
            _scanned = true;
            try
            {
                foreach (var go in ob.m_items)
                {
                    if (go == null) continue;
                    var drop = go.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    var sh = drop.m_itemData.m_shared;
                    // Only items trained by the two magic skills are considered.
                    if (sh.m_skillType != Skills.SkillType.ElementalMagic && sh.m_skillType != Skills.SkillType.BloodMagic) continue; // staffs only
                    var atk = sh.m_attack;
                    if (atk == null) continue;

                    var proj = atk.m_attackProjectile; // the projectile lives on the staff's attack
                    // The staff name and the projectile name are joined, so a match in either one
                    // classifies the staff.
                    var el = Classify(go.name + " " + (proj != null ? proj.name : ""));
                    if (el == null) continue;

                    var kit = new Kit { Source = go.name, Projectile = proj, Anim = atk.m_attackAnimation };
                    if (proj != null) GameFx.CleanTemplate("projectile:" + proj.name, proj); // prepares the cleaned copy ahead of use
                    if (Has(atk.m_startEffect)) kit.Start = atk.m_startEffect;
                    var pr = proj != null ? proj.GetComponent<Projectile>() : null;
                    // The projectile's own hit effects win; the attack's hit effect is used only
                    // when there is no projectile or the projectile has none.
                    if (pr != null && Has(pr.m_hitEffects)) kit.Hit = pr.m_hitEffects;
                    else if (Has(atk.m_hitEffect)) kit.Hit = atk.m_hitEffect;

                    int score = Score(el.Value, go.name, kit);
                    int best;
                    // The first kit for an element is always stored; a later one replaces it only
                    // with a strictly higher score, so a tie keeps the earlier item.
                    if (!Scores.TryGetValue(el.Value, out best) || score > best)
                    {
                        Kits[el.Value] = kit;
                        Scores[el.Value] = score;
                    }
                    Plugin.Log.LogDebug($"Game effects: {go.name} ({SpellDefs.ElementName(el.Value)}), projectile {(proj != null ? proj.name : "none")}, cast {kit.Start != null}, hit {kit.Hit != null}");
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Game effects: {ex.Message}"); }
            // Logs the chosen source staff for each element, or a note that none was found.
            foreach (Element e in new[] { Element.Fire, Element.Lightning, Element.Ice, Element.Dark, Element.Life })
                Plugin.Log.LogInfo($"Effects for «{SpellDefs.ElementName(e)}»: {(Kits.TryGetValue(e, out var k2) ? k2.Source : "own (none found in the game)")}");
        }

        /// <summary>
        /// Assets borrowed from one staff; Source is the item name and is used only in log
        /// messages.
        /// </summary>
        private class Kit
        {
            public string Source;
            public GameObject Projectile;
            public EffectList Start, Hit;
            public string Anim;
        }

        /// <summary>
        /// Hybrid spells try their first element, then their second; plain spells use only their
        /// own element.
        /// </summary>
        private static Kit Get(SpellDef d)
        {
            if (d == null) return null;
            Scan();
            var el = d.IsHybrid ? d.HybA : d.Element;
            if (Kits.TryGetValue(el, out var k)) return k;
            if (d.IsHybrid && Kits.TryGetValue(d.HybB, out k)) return k;
            return null;
        }

        // Effects are created off the network; a scale other than 1 is also applied to each
        // spawned object.
        private static void Spawn(EffectList list, Vector3 pos, Quaternion rot, float scale = 1f)
        {
            if (list == null) return;
            // The previous flag value is saved and put back in finally, so an exception during
            // creation cannot leave it switched on.
            var oldDisable = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                var made = list.Create(pos, rot, null, scale, -1, ZDOID.None);
                // The scale is passed to Create and also multiplied into each spawned transform,
                // skipped when within 0.01 of 1. Example: 1.5 multiplies every spawned object's
                // local scale by 1.5.
                if (made != null && Mathf.Abs(scale - 1f) > 0.01f)
                    foreach (var m in made)
                        if (m != null) m.transform.localScale *= scale;
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Effect: {ex.Message}"); }
            finally { ZNetView.m_forceDisableInit = oldDisable; }
        }

        // The staff animation, from the same element's staff. A looping one (charging,
        // channelling) is replaced by the fire staff's one-shot animation.
        public static void CastAnim(Player p, SpellDef d)
        {
            var k = Get(d);
            // Nothing plays when the kit has no animation and the held staff offers none either.
            if (p == null || k == null || (string.IsNullOrEmpty(k.Anim) && Staves.Anim(p) == null)) return;
            // No trigger is set while the player is dead, attacking, dodging, swimming or
            // staggering.
            if (p.IsDead() || p.InAttack() || p.InDodge() || p.IsSwimming() || p.IsStaggering()) return;
            // The held staff's animation first, else the configured hand animation, else the kit's.
            var anim = Staves.Anim(p) != null ? OneShot(Staves.Anim(p)) : GaldrConfig.HandAnim.Value;
            // Reached when the configured animation is empty, or when the staff's animation was
            // looping and had no one-shot fallback.
            if (string.IsNullOrEmpty(anim)) anim = OneShot(k.Anim);
            if (anim == null) return;
            try
            {
                // The animator field is private, so it is read by reflection; a missing field
                // yields null and the trigger is skipped.
                var zanim = AccessTools.Field(typeof(Character), "m_zanim")?.GetValue(p) as ZSyncAnimation;
                if (zanim != null) zanim.SetTrigger(anim);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Cast animation: {ex.Message}"); }
        }

        /// <summary>
        /// Example: a name containing "charge" counts as looping, so the fire kit's animation is
        /// returned if it is not looping itself; otherwise the result is null and no animation
        /// plays.
        /// </summary>
        private static string OneShot(string anim)
        {
            if (!Looping(anim.ToLowerInvariant())) return anim;
            Kit fire;
            if (Kits.TryGetValue(Element.Fire, out fire) && !string.IsNullOrEmpty(fire.Anim) && !Looping(fire.Anim.ToLowerInvariant())) return fire.Anim;
            return null;
        }

        /// <summary>
        /// Expects a name that is already lowercase.
        /// </summary>
        private static bool Looping(string n) => n.Contains("rapid") || n.Contains("charge") || n.Contains("hold") || n.Contains("loop") || n.Contains("channel");

        // Effect lists split into their audio-only entries (ZSFX and nothing visual) and the
        // rest, cached per source list.
        private static readonly Dictionary<EffectList, EffectList> SoundPart = new Dictionary<EffectList, EffectList>();
        /// <summary>
        /// Both caches are keyed by the source list object and also store null, so a list with no
        /// matching entries is not scanned again.
        /// </summary>
        private static readonly Dictionary<EffectList, EffectList> PicturePart = new Dictionary<EffectList, EffectList>();

        /// <summary>
        /// Any particle system, renderer or light in the prefab, inactive children included, makes
        /// it visual even when ZSFX is present; ZSFX is matched by type name.
        /// </summary>
        private static bool IsSound(GameObject go)
        {
            if (go == null) return false;
            bool sfx = false;
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                if (c is ParticleSystem || c is Renderer || c is Light) return false; // visual asset
                if (c.GetType().Name == "ZSFX") sfx = true;
            }
            return sfx;
        }

        /// <summary>
        /// Unlike IsSound, this also accepts prefabs that carry visuals.
        /// </summary>
        private static bool HasSound(GameObject go)
        {
            if (go == null) return false;
            foreach (var c in go.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "ZSFX") return true;
            return false;
        }

        // Spawns only the entries that carry sound, with their particles stopped and their
        // renderers and lights switched off.
        private static void SoundOnly(EffectList src, Vector3 pos)
        {
            if (src == null || src.m_effectPrefabs == null) return;
            var part = new List<EffectList.EffectData>();
            foreach (var d in src.m_effectPrefabs)
                if (d != null && d.m_prefab != null && HasSound(d.m_prefab)) part.Add(d);
            // Fallback for lists with no purely audio entry; nothing is spawned when no entry
            // carries sound at all.
            if (part.Count == 0) return;
            bool oldDisable = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                var made = new EffectList { m_effectPrefabs = part.ToArray() }.Create(pos, Quaternion.identity, null, 1f, -1, ZDOID.None);
                if (made != null)
                    foreach (var m in made)
                    {
                        if (m == null) continue;
                        // The mixed prefabs are spawned whole, then their visible parts are
                        // cleared and disabled so that only the sound remains.
                        foreach (var p in m.GetComponentsInChildren<ParticleSystem>(true)) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        foreach (var r in m.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                        foreach (var l in m.GetComponentsInChildren<Light>(true)) l.enabled = false;
                    }
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Effect sound: {ex.Message}"); }
            finally { ZNetView.m_forceDisableInit = oldDisable; }
        }

        // The sound or the picture entries of an effect list, null when there are none.
        private static EffectList Part(EffectList src, bool sound)
        {
            // Entries with a null prefab belong to neither part.
            if (src == null || src.m_effectPrefabs == null) return null;
            var cache = sound ? SoundPart : PicturePart;
            EffectList cached;
            if (cache.TryGetValue(src, out cached)) return cached;
            var list = new List<EffectList.EffectData>();
            foreach (var d in src.m_effectPrefabs)
                if (d != null && d.m_prefab != null && IsSound(d.m_prefab) == sound) list.Add(d);
            EffectList built = list.Count > 0 ? new EffectList { m_effectPrefabs = list.ToArray() } : null;
            cache[src] = built;
            return built;
        }

        public static void CastSound(SpellDef d, Vector3 pos)
        {
            var k = Get(d);
            if (k == null) return;
            // Tries the audio-only part of the cast effect, then of the hit effect. If both are
            // missing, it plays the sound carriers of the cast effect when that list has entries,
            // otherwise those of the hit effect.
            var part = Part(k.Start, true) ?? Part(k.Hit, true);
            if (part != null) { Spawn(part, pos, Quaternion.identity); return; }
            SoundOnly(k.Start != null && k.Start.m_effectPrefabs != null && k.Start.m_effectPrefabs.Length != 0 ? k.Start : k.Hit, pos);
        }

        public static void HitSound(SpellDef d, Vector3 pos)
        {
            var k = Get(d);
            if (k == null) return;
            // Same fallback as CastSound, limited to the hit effect.
            var part = Part(k.Hit, true);
            if (part != null) { Spawn(part, pos, Quaternion.identity); return; }
            SoundOnly(k.Hit, pos);
        }

        // The game's emission when the beam or projectile leaves the staff.
        public static bool CastEffect(SpellDef d, Vector3 pos, Vector3 dir)
        {
            var k = Get(d);
            var part = k != null ? Part(k.Start, false) : null;
            // False when there is no kit or no visual cast entry, telling the caller that nothing
            // was spawned.
            if (part == null) return false;
            // A direction of near-zero length is replaced by forward, since a look rotation needs
            // a non-zero vector.
            Spawn(part, pos, Quaternion.LookRotation(dir.sqrMagnitude > 0.001f ? dir : Vector3.forward));
            return true;
        }

        public static bool HitEffect(SpellDef d, Vector3 pos, float scale = 1f)
        {
            var k = Get(d);
            // The whole hit list is spawned, sound entries included, at the given scale.
            if (k == null || k.Hit == null) return false;
            Spawn(k.Hit, pos, Quaternion.identity, scale);
            return true;
        }

        public static GameObject Projectile(SpellDef d, Vector3 from, Vector3 dir, float speed, float life)
        {
            var k = Get(d);
            if (k == null || k.Projectile == null) return null;
            // A cleaned copy of the staff's projectile, kept per prefab name.
            var safe = GameFx.CleanTemplate("projectile:" + k.Projectile.name, k.Projectile);
            if (safe == null) return null;
            GameObject p;
            try { p = UnityEngine.Object.Instantiate(safe, from, Quaternion.LookRotation(dir)); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Game projectile: {ex.Message}"); return null; }
            p.name = "GaldrVanillaProjectile";
            // Velocity is the normalised direction times speed. Example: direction (0,0,2) with
            // speed 20 gives (0,0,20), which is handed to the FxMover on the copy.
            p.AddComponent<FxMover>().Velocity = dir.normalized * speed;
            // The copy is destroyed after life seconds, whatever else happens to it.
            UnityEngine.Object.Destroy(p, life);
            return p;
        }
    }
}
