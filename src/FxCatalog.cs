/*
 * Reads the running game's prefab and item databases and turns them into text or a short-lived
 * preview, without changing any of them. Dump walks the scene prefabs, then the item list, then
 * the status effects, and writes five name-sorted sections to a file. Names flattens an effect
 * list and Describe sums up what a prefab is built from for each row. Find answers a search in one
 * line, and Show spawns one prefab in front of the local player. Each returns a short message when
 * the scene or player is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// finds every effect, projectile, aoe, attack swing and status effect the game ships,
    /// so the ones that fit the lightning weapons and the FX library can be picked.
    /// only reads and shows, nothing vanilla is replaced here.
    /// </summary>
    public static class FxCatalog
    {
        /// <summary>
        /// joins the prefab names of an effect list with commas, skipping null entries; a null
        /// list, or one where nothing is left, gives "-" so a column is never blank.
        /// </summary>
        static string Names(EffectList e)
        {
            if (e == null || e.m_effectPrefabs == null) return "-";
            var names = new List<string>();
            foreach (var d in e.m_effectPrefabs)
                if (d != null && d.m_prefab != null) names.Add(d.m_prefab.name);
            return names.Count > 0 ? string.Join(",", names.ToArray()) : "-";
        }

        /// <summary>what an effect prefab is made of, one line, so the bolt can be told
        /// apart from the cloud of smoke it leaves.</summary>
        static string Describe(GameObject go)
        {
            // the true argument includes inactive children, so disabled parts of the prefab are
            // counted as well.
            var ps = go.GetComponentsInChildren<ParticleSystem>(true);
            int lights = go.GetComponentsInChildren<Light>(true).Length;
            bool sound = false;
            // compares the runtime type name and stops at the first match, so only a component
            // whose class is named exactly AudioSource sets the flag.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "AudioSource") { sound = true; break; }
            int meshes = go.GetComponentsInChildren<MeshRenderer>(true).Length;
            float dur = 0f;
            // dur is the largest duration plus maximum start lifetime over all particle systems,
            // for example 2 and 1.5 give 3.5, printed "3.5"; a system that throws while being read
            // is skipped and leaves dur unchanged.
            foreach (var p in ps)
                try { dur = Mathf.Max(dur, p.main.duration + p.main.startLifetime.constantMax); } catch { }
            // the count is checked before each add, so once four distinct shader names are
            // collected the rest are dropped.
            var shaders = new HashSet<string>();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m != null && m.shader != null && shaders.Count < 4) shaders.Add(m.shader.name);
            var kids = new List<string>();
            // only direct children are listed, and only the first eight of them.
            foreach (Transform t in go.transform) if (kids.Count < 8) kids.Add(t.name);
            return "ps=" + ps.Length + " light=" + lights + (sound ? " audio" : "")
                + " mesh=" + meshes + " dur=" + dur.ToString("0.0")
                + " sh=[" + string.Join(";", shaders.ToArray()) + "] kids=[" + string.Join(";", kids.ToArray()) + "]";
        }

        public static string Dump()
        {
            var zs = ZNetScene.instance;
            var odb = ObjectDB.instance;
            // both databases are needed because later sections read items and status effects;
            // nothing is written when either is missing.
            if (zs == null || odb == null) return "no scene";
            var sb = new StringBuilder();

            sb.Append("=== EFFECTS (fx_/vfx_/sfx_ and anything with particles that isn't a character/item/piece)\n");
            foreach (var g in zs.m_prefabs.Where(g => g != null).OrderBy(g => g.name))
            {
                string nm = g.name.ToLowerInvariant();
                // a prefab qualifies by name prefix or by having any particle system anywhere
                // below it, then is dropped if its root holds a Character, ItemDrop or Piece.
                bool effect = nm.StartsWith("fx_") || nm.StartsWith("vfx_") || nm.StartsWith("sfx_");
                bool hasPs = g.GetComponentInChildren<ParticleSystem>(true) != null;
                if (!effect && !hasPs) continue;
                if (g.GetComponent<Character>() || g.GetComponent<ItemDrop>() || g.GetComponent<Piece>()) continue;
                // a sound prefab with no particles gets just the word "sound", since Describe
                // would show nothing useful for it.
                if (nm.StartsWith("sfx_") && !hasPs) { sb.Append(g.name).Append(" | sound\n"); continue; }
                sb.Append(g.name).Append(" | ").Append(Describe(g)).Append('\n');
            }

            sb.Append("\n=== PROJECTILES\n");
            foreach (var g in zs.m_prefabs.Where(g => g != null && g.GetComponent<Projectile>()).OrderBy(g => g.name))
            {
                var p = g.GetComponent<Projectile>();
                sb.Append(g.name).Append(" | hit=").Append(Names(p.m_hitEffects))
                    .Append(" | water=").Append(Names(p.m_hitWaterEffects))
                    .Append(" | spawnOnHit=").Append(p.m_spawnOnHit != null ? p.m_spawnOnHit.name : "-")
                    .Append(" | ").Append(Describe(g)).Append('\n');
            }

            sb.Append("\n=== AOE\n");
            foreach (var g in zs.m_prefabs.Where(g => g != null && g.GetComponent<Aoe>()).OrderBy(g => g.name))
                sb.Append(g.name).Append(" | ").Append(Describe(g)).Append('\n');

            sb.Append("\n=== ATTACKS (items and creature weapons)\n");
            foreach (var g in odb.m_items.Where(g => g != null).OrderBy(g => g.name))
            {
                var id = g.GetComponent<ItemDrop>();
                // any null link in the item's shared data skips the item instead of throwing.
                var atk = id != null && id.m_itemData != null && id.m_itemData.m_shared != null
                    ? id.m_itemData.m_shared.m_attack : null;
                if (atk == null) continue;
                // attacks are kept only with a projectile or at least one start or trigger effect
                // prefab; hit effects alone do not qualify.
                if (atk.m_attackProjectile == null
                    && (atk.m_startEffect == null || atk.m_startEffect.m_effectPrefabs == null || atk.m_startEffect.m_effectPrefabs.Length == 0)
                    && (atk.m_triggerEffect == null || atk.m_triggerEffect.m_effectPrefabs == null || atk.m_triggerEffect.m_effectPrefabs.Length == 0)) continue;
                sb.Append(g.name)
                    .Append(" | anim=").Append(atk.m_attackAnimation)
                    .Append(" | proj=").Append(atk.m_attackProjectile != null ? atk.m_attackProjectile.name : "-")
                    .Append(" | start=").Append(Names(atk.m_startEffect))
                    .Append(" | trigger=").Append(Names(atk.m_triggerEffect))
                    .Append(" | hit=").Append(Names(atk.m_hitEffect))
                    .Append(" | skill=").Append(id.m_itemData.m_shared.m_skillType).Append('\n');
            }

            sb.Append("\n=== STATUS EFFECTS\n");
            foreach (var s in odb.m_StatusEffects.Where(s => s != null).OrderBy(s => s.name))
                sb.Append(s.name).Append(" | start=").Append(Names(s.m_startEffects))
                    .Append(" | stop=").Append(Names(s.m_stopEffects)).Append('\n');

            // the directory is created if needed, and each dump overwrites the previous
            // fxdump.txt, written as UTF-8 without a byte order mark.
            string dir = System.IO.Path.Combine(Paths.ConfigPath, "Galdr");
            System.IO.Directory.CreateDirectory(dir);
            string path = System.IO.Path.Combine(dir, "fxdump.txt");
            System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>every prefab whose name contains the word, just the names, so a search can be a line.</summary>
        public static string Find(string word)
        {
            var zs = ZNetScene.instance;
            if (zs == null) return "no scene";
            // both the word and each name are lowercased, so the search ignores case.
            word = word.ToLowerInvariant();
            var hits = zs.m_prefabs.Where(g => g != null && g.name.ToLowerInvariant().Contains(word))
                .Select(g => g.name).OrderBy(x => x).Take(60).ToArray();
            return hits.Length > 0 ? string.Join(", ", hits) : "nothing";
        }

        /// <summary>put one existing effect in front of the player, to see what it looks like.</summary>
        public static string Show(string name, float scale)
        {
            var zs = ZNetScene.instance;
            var pl = Player.m_localPlayer;
            if (pl == null || zs == null) return "no player";
            var prefab = zs.GetPrefab(name);
            if (prefab == null) return "no prefab " + name;
            // six metres ahead of the player and slightly raised, so the effect is not buried in
            // the ground.
            var pos = pl.transform.position + pl.transform.forward * 6f + Vector3.up * 0.2f;
            // the global flag is saved, set for the spawn and restored in finally even if anything
            // throws, so the rest of the game finds it as it was.
            bool off = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(pl.transform.forward));
                // scale multiplies the prefab's own scale and is applied only when it differs from
                // 1 by more than 0.01.
                if (Mathf.Abs(scale - 1f) > 0.01f) go.transform.localScale *= scale;
                // colliders, area effects and projectiles are switched off so the copy only shows
                // itself and does not act on the world.
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                foreach (var a in go.GetComponentsInChildren<Aoe>(true)) a.enabled = false;
                foreach (var p in go.GetComponentsInChildren<Projectile>(true)) p.enabled = false;
                // the copy removes itself after twelve seconds.
                UnityEngine.Object.Destroy(go, 12f);
            }
            finally { ZNetView.m_forceDisableInit = off; }
            return "shown " + name;
        }
    }
}
