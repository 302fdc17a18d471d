using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    // Borrows the vanilla staffs' own effects: the projectile prefab, the start and hit
    // effect lists and the attack animation, read from the weapon prefabs.
    public static class VanillaFx
    {
        private class Kit { public string Source; public GameObject Projectile; public EffectList Start, Hit; public string Anim; }

        private static bool _scanned;
        // by element: the source that won its tie-break
        private static readonly Dictionary<Element, Kit> Kits = new Dictionary<Element, Kit>();
        // The staff preferred for each element.
        private static readonly Dictionary<Element, string> Preferred = new Dictionary<Element, string>
        {
            { Element.Fire,      "StaffFireball"   },
            { Element.Lightning, "StaffLightning"  },
            { Element.Ice,       "StaffIceShards"  },
            { Element.Life,      "StaffGreenRoots" },
            { Element.Dark,      "StaffSkeleton"   },
        };

        private static bool Has(EffectList e) { return e != null && e.m_effectPrefabs != null && e.m_effectPrefabs.Length > 0; }

        // Which of several matching staffs wins the kit — a pick decides which animation and
        // which prefab records get borrowed.
        private static readonly Dictionary<Element, int> Scores = new Dictionary<Element, int>();

        private static int Score(Element el, string itemName, Kit k)
        {
            int s = 0;
            string pref;
            // Example: the preferred staff with projectile, hit and start scores 116. The same kit
            // under a "charred_" name scores -34.
            if (Preferred.TryGetValue(el, out pref) && itemName == pref) s += 100;
            string low = itemName.ToLowerInvariant();
            if (low.StartsWith("charred_") || low.StartsWith("fw_") || low.StartsWith("sp_")) s -= 50;
            if (k.Projectile != null) s += 10;
            if (k.Hit != null) s += 5;
            if (k.Start != null) s++;
            return s;
        }

        // The vanilla staffs are named for their effect, which is exactly what fits a kit.
        private static Element? Classify(string name)
        {
            string n = name.ToLowerInvariant();
            // Checks run in this order and the first match wins. A name holding both "fire" and
            // "storm" counts as Fire.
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
            ObjectDB db = ObjectDB.instance;
            // Returns without setting _scanned, so a call made before the item list is filled
            // retries later.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            // Set before the try, so a scan that throws is not retried. Kits found before the
            // exception are kept.
            _scanned = true; // once — the staff scan below is not free
            try
            {
                // Several staffs can fit one kit (two fire staffs): the richest one wins.
                foreach (GameObject go in db.m_items)
                {
                    if (go == null) continue;
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                    if (s.m_skillType != Skills.SkillType.ElementalMagic && s.m_skillType != Skills.SkillType.BloodMagic) continue;
                    Attack a = s.m_attack;
                    if (a == null) continue;
                    GameObject proj = a.m_attackProjectile;
                    // Matching uses the item name and its projectile's name together.
                    Element? el = Classify(go.name + " " + (proj != null ? proj.name : ""));
                    if (el == null) continue;

                    Kit k = new Kit { Source = go.name, Projectile = proj, Anim = a.m_attackAnimation };
                    if (Has(a.m_startEffect)) k.Start = a.m_startEffect;
                    Projectile pr = proj != null ? proj.GetComponent<Projectile>() : null;
                    // The projectile's own hit effects take precedence over the attack's hit
                    // effect.
                    if (pr != null && Has(pr.m_hitEffects)) k.Hit = pr.m_hitEffects;
                    else if (Has(a.m_hitEffect)) k.Hit = a.m_hitEffect;

                    int sc = Score(el.Value, go.name, k);
                    int cur;
                    // The comparison is strict, so on a tied score the item met first in m_items
                    // keeps the kit.
                    if (!Scores.TryGetValue(el.Value, out cur) || sc > cur) { Kits[el.Value] = k; Scores[el.Value] = sc; }
                    Plugin.Log.LogDebug("Эффекты игры: " + go.name + " (" + SpellDefs.ElementName(el.Value) +
                        "), снаряд " + (proj != null ? proj.name : "нет") + ", каст " + (k.Start != null) + ", попадание " + (k.Hit != null));
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Эффекты игры: " + ex.Message); }

            foreach (Element e in new[] { Element.Fire, Element.Lightning, Element.Ice, Element.Dark, Element.Life })
            {
                Kit k;
                Plugin.Log.LogInfo("Эффекты для «" + SpellDefs.ElementName(e) + "»: " +
                    (Kits.TryGetValue(e, out k) ? k.Source : "свои (в игре не найдено)"));
            }
        }

        private static Kit Get(SpellDef d)
        {
            if (d == null) return null;
            Scan();
            // A hybrid looks up HybA first and falls back to HybB. Its own Element is not
            // consulted.
            Element el = d.IsHybrid ? d.HybA : d.Element;
            Kit k;
            if (Kits.TryGetValue(el, out k)) return k;
            if (d.IsHybrid && Kits.TryGetValue(d.HybB, out k)) return k;
            return null; // no game equivalent: own effects
        }

        // Local-only spawn: m_forceDisableInit keeps the spawned effects' netviews from
        // initialising, so nothing gets networked.
        private static void Spawn(EffectList list, Vector3 pos, Quaternion rot, float scale = 1f)
        {
            if (list == null) return;
            // The previous value is restored in finally, so an exception cannot leave the flag on,
            // and an outer caller's setting survives.
            bool prev = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject[] all = list.Create(pos, rot, null, scale, -1, ZDOID.None);
                // A scale within 0.01 of 1 is treated as unscaled.
                if (all != null && Mathf.Abs(scale - 1f) > 0.01f)
                    foreach (GameObject go in all) if (go != null) go.transform.localScale *= scale;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Эффект: " + e.Message); }
            finally { ZNetView.m_forceDisableInit = prev; }
        }

        public static void CastAnim(Player p, SpellDef d)
        {
            Kit k = Get(d);
            if (p == null || k == null || string.IsNullOrEmpty(k.Anim)) return;
            // No cast gesture while dead, attacking, dodging, swimming or staggered.
            if (p.IsDead() || p.InAttack() || p.InDodge() || p.IsSwimming() || p.IsStaggering()) return;
            string anim = OneShot(k.Anim);
            if (anim == null) return;
            try
            {
                // m_zanim is read by reflection. If the field is absent, no gesture plays and
                // nothing is logged.
                FieldInfo fi = AccessTools.Field(typeof(Character), "m_zanim");
                ZSyncAnimation z = fi != null ? fi.GetValue(p) as ZSyncAnimation : null;
                if (z != null) z.SetTrigger(anim);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Анимация каста: " + e.Message); }
        }

        // A cast gesture plays once: charge-up / loop animations are swapped for the
        // fire staff's one-shot gesture.
        private static string OneShot(string anim)
        {
            // This relies on Kits already being filled, which Get has done by calling Scan. If the
            // fire kit's gesture is also looping or missing, the result is null.
            if (!Looping(anim.ToLowerInvariant())) return anim;
            Kit fire;
            if (Kits.TryGetValue(Element.Fire, out fire) && !string.IsNullOrEmpty(fire.Anim) &&
                !Looping(fire.Anim.ToLowerInvariant())) return fire.Anim;
            return null; // no one-shot gesture available
        }

        private static bool Looping(string n)
        {
            return n.Contains("rapid") || n.Contains("charge") || n.Contains("hold") ||
                   n.Contains("loop") || n.Contains("channel");
        }

        // Effect lists are split into a sound part (prefabs holding a ZSFX) and a picture
        // part, each cached per source list.
        private static readonly Dictionary<EffectList, EffectList> SoundPart = new Dictionary<EffectList, EffectList>();
        private static readonly Dictionary<EffectList, EffectList> PicturePart = new Dictionary<EffectList, EffectList>();

        private static bool IsSound(GameObject go)
        {
            if (go == null) return false;
            // Matched by type name over all children, inactive ones included.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "ZSFX") return true;
            return false;
        }

        private static EffectList Part(EffectList src, bool sound)
        {
            if (src == null || src.m_effectPrefabs == null) return null;
            Dictionary<EffectList, EffectList> cache = sound ? SoundPart : PicturePart;
            EffectList part;
            // A null part is cached too, so a list with nothing of the wanted kind is filtered
            // only once. The key is the list reference.
            if (cache.TryGetValue(src, out part)) return part;
            List<EffectList.EffectData> list = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData d in src.m_effectPrefabs)
                if (d != null && d.m_prefab != null && IsSound(d.m_prefab) == sound) list.Add(d);
            part = list.Count > 0 ? new EffectList { m_effectPrefabs = list.ToArray() } : null;
            cache[src] = part;
            return part;
        }

        // Cast sound: the staff's cast sound, falling back to its impact sound.
        public static void CastSound(SpellDef d, Vector3 pos)
        {
            Kit k = Get(d); if (k == null) return;
            // Falls back to the impact sound only when the start list has no sound part.
            EffectList s = Part(k.Start, true) ?? Part(k.Hit, true);
            if (s != null) Spawn(s, pos, Quaternion.identity);
        }

        // Impact sound of the staff.
        public static void HitSound(SpellDef d, Vector3 pos)
        {
            Kit k = Get(d);
            EffectList s = k != null ? Part(k.Hit, true) : null;
            if (s != null) Spawn(s, pos, Quaternion.identity);
        }

        // Cast picture, oriented along the gaze; false if no source exists.
        public static bool CastEffect(SpellDef d, Vector3 pos, Vector3 dir)
        {
            Kit k = Get(d);
            EffectList s = k != null ? Part(k.Start, false) : null;
            if (s == null) return false;
            // A near-zero direction falls back to forward, since LookRotation cannot orient along
            // a zero vector.
            Spawn(s, pos, Quaternion.LookRotation(dir.sqrMagnitude > 1e-3f ? dir : Vector3.forward));
            return true;
        }

        // Impact effect, scaled; false if no source exists.
        public static bool HitEffect(SpellDef d, Vector3 pos, float scale = 1f)
        {
            Kit k = Get(d);
            // Unlike HitSound, this spawns the whole hit list, sound and picture both.
            if (k == null || k.Hit == null) return false;
            Spawn(k.Hit, pos, Quaternion.identity, scale);
            return true;
        }

        // Projectile: the vanilla prefab model, flying straight with no hit processing
        // of its own.
        public static GameObject Projectile(SpellDef d, Vector3 from, Vector3 dir, float speed, float life)
        {
            Kit k = Get(d);
            if (k == null || k.Projectile == null) return null;
            GameObject go;
            bool prev = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                go = UnityEngine.Object.Instantiate(k.Projectile, from, Quaternion.LookRotation(dir));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Снаряд игры: " + e.Message); return null; }
            finally { ZNetView.m_forceDisableInit = prev; }
            // Strip the prefab's projectile logic, transform sync, physics and colliders;
            // FxMover moves the model at a constant velocity instead.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                // Removed with DestroyImmediate, so none of these components moves, syncs or
                // collides after this call.
                if (c is Projectile || c is ZSyncTransform || c is Rigidbody || c is Collider)
                    UnityEngine.Object.DestroyImmediate(c);
            }
            go.name = "GaldrVanillaProjectile";
            FxMover m = go.AddComponent<FxMover>();
            m.Velocity = dir.normalized * speed;
            // Destroyed after life seconds whether or not anything was hit.
            UnityEngine.Object.Destroy(go, life);
            return go;
        }
    }
}
