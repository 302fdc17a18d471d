/*
 * Builds a text catalogue of the game's effect prefabs and offers two live helpers for trying
 * them. Dump walks the scene's prefab list and the object database in five sections: effect
 * prefabs, projectiles, area effects, item attacks and status effects. It uses Names to list the
 * prefabs of an effect list and Describe to summarise what a prefab contains, then writes
 * everything to a file under the BepInEx config folder. Find searches prefab names by substring,
 * and Show spawns one prefab in front of the local player with its colliders and damage components
 * switched off. Each entry point returns a short message instead of working when the scene is not
 * loaded.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Galdr
{
    // Справочник эффектов игры: для каждого эффекта — что именно он
    // проигрывает (частицы, свет, звук, меши). Дампится одной командой в файл,
    // из него берутся имена для казиса. Фильтр: fx_/vfx_/sfx_ в имени или
    // любой эффект с частицами; персонажи, предметы и постройки исключаются.
    public static class FxCatalog
    {
        /// <summary>
        /// Joins the names of an effect list's prefabs with commas, skipping null entries and
        /// entries without a prefab. A null list, a null array or a list whose entries are all
        /// skipped gives "-", so every dump column has a value.
        /// </summary>
        private static string Names(EffectList e)
        {
            if (e == null || e.m_effectPrefabs == null) return "-";
            List<string> n = new List<string>();
            foreach (EffectList.EffectData d in e.m_effectPrefabs)
                if (d != null && d.m_prefab != null) n.Add(d.m_prefab.name);
            return n.Count > 0 ? string.Join(",", n.ToArray()) : "-";
        }

        /// <summary>
        /// Summarises one prefab on a single line. Every lookup passes true, so components on
        /// inactive children are counted as well.
        /// </summary>
        private static string Describe(GameObject go)
        {
            ParticleSystem[] ps = go.GetComponentsInChildren<ParticleSystem>(true);
            int lights = go.GetComponentsInChildren<Light>(true).Length;
            bool audio = false;
            // Audio is detected by comparing the component's type name, not by asking for the
            // component type directly.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
                if (c != null && c.GetType().Name == "AudioSource") { audio = true; break; }
            int meshes = go.GetComponentsInChildren<MeshRenderer>(true).Length;
            float maxDur = 0f;
            foreach (ParticleSystem p in ps)
            {
                // The longest particle system wins, taking its duration plus the upper bound of
                // its start lifetime. For example, a duration of 2 with a lifetime range of 0.5 to
                // 1.5 gives 3.5. An exception while reading one system is swallowed, so the rest
                // of the dump continues.
                try { maxDur = Mathf.Max(maxDur, p.main.duration + p.main.startLifetime.constantMax); }
                catch { }
            }
            // The set keeps shader names distinct, and adding stops once four are collected, so at
            // most four shaders are listed.
            HashSet<string> shaders = new HashSet<string>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials)
                    if (m != null && m.shader != null && shaders.Count < 4) shaders.Add(m.shader.name);
            List<string> kids = new List<string>();
            // Only direct children are listed, at most the first eight.
            foreach (Transform t in go.transform) if (kids.Count < 8) kids.Add(t.name);
            return "ps=" + ps.Length + " light=" + lights + (audio ? " audio" : "") + " mesh=" + meshes +
                " dur=" + maxDur.ToString("0.0") + " sh=[" + string.Join(";", shaders.ToArray()) + "] kids=[" + string.Join(";", kids.ToArray()) + "]";
        }

        public static string Dump()
        {
            ZNetScene s = ZNetScene.instance; ObjectDB db = ObjectDB.instance;
            if (s == null || db == null) return "нет сцены";
            StringBuilder sb = new StringBuilder();
            sb.Append("=== EFFECTS (fx_/vfx_/sfx_ и всё с частицами без персонажа/предмета/постройки)\n");
            foreach (GameObject g in s.m_prefabs.Where(g => g != null).OrderBy(g => g.name))
            {
                // The lowercase copy is used only for the prefix tests, so the output keeps the
                // prefab's own spelling.
                string name = g.name.ToLowerInvariant();
                bool tagged = name.StartsWith("fx_") || name.StartsWith("vfx_") || name.StartsWith("sfx_");
                bool hasPs = g.GetComponentInChildren<ParticleSystem>(true) != null;
                if (!tagged && !hasPs) continue;
                if (g.GetComponent<Character>() != null || g.GetComponent<ItemDrop>() != null ||
                    g.GetComponent<Piece>() != null) continue;
                // An sfx_ prefab without particles gets only the word "sound" instead of a full
                // Describe line.
                if (name.StartsWith("sfx_") && !hasPs) { sb.Append(g.name).Append(" | sound\n"); continue; }
                sb.Append(g.name).Append(" | ").Append(Describe(g)).Append('\n');
            }

            sb.Append("\n=== PROJECTILES\n");
            // This section does not use the effects filter, so a projectile that also has
            // particles can appear in both sections.
            foreach (GameObject g in s.m_prefabs.Where(g => g != null && g.GetComponent<Projectile>() != null).OrderBy(g => g.name))
            {
                Projectile p = g.GetComponent<Projectile>();
                sb.Append(g.name).Append(" | hit=").Append(Names(p.m_hitEffects)).Append(" | water=").Append(Names(p.m_hitWaterEffects))
                    .Append(" | spawnOnHit=").Append(p.m_spawnOnHit != null ? p.m_spawnOnHit.name : "-")
                    .Append(" | ").Append(Describe(g)).Append('\n');
            }

            sb.Append("\n=== AOE\n");
            foreach (GameObject g in s.m_prefabs.Where(g => g != null && g.GetComponent<Aoe>() != null).OrderBy(g => g.name))
                sb.Append(g.name).Append(" | ").Append(Describe(g)).Append('\n');

            sb.Append("\n=== ATTACKS (предметы и оружие монстров)\n");
            foreach (GameObject g in db.m_items.Where(g => g != null).OrderBy(g => g.name))
            {
                ItemDrop it = g.GetComponent<ItemDrop>();
                Attack a = it != null && it.m_itemData != null && it.m_itemData.m_shared != null ? it.m_itemData.m_shared.m_attack : null;
                // Items without an attack are skipped. Items whose attack has no projectile and
                // whose start and trigger lists are both empty are skipped too, so hit effects
                // alone never qualify an item.
                if (a == null || (a.m_attackProjectile == null &&
                    (a.m_startEffect == null || a.m_startEffect.m_effectPrefabs == null || a.m_startEffect.m_effectPrefabs.Length == 0) &&
                    (a.m_triggerEffect == null || a.m_triggerEffect.m_effectPrefabs == null || a.m_triggerEffect.m_effectPrefabs.Length == 0))) continue;
                sb.Append(g.name).Append(" | anim=").Append(a.m_attackAnimation)
                    .Append(" | proj=").Append(a.m_attackProjectile != null ? a.m_attackProjectile.name : "-")
                    .Append(" | start=").Append(Names(a.m_startEffect)).Append(" | trigger=").Append(Names(a.m_triggerEffect))
                    .Append(" | hit=").Append(Names(a.m_hitEffect)).Append(" | skill=")
                    .Append(it.m_itemData.m_shared.m_skillType).Append('\n');
            }

            sb.Append("\n=== STATUS EFFECTS\n");
            foreach (StatusEffect se in db.m_StatusEffects.Where(x => x != null).OrderBy(x => x.name))
                sb.Append(se.name).Append(" | start=").Append(Names(se.m_startEffects)).Append(" | stop=").Append(Names(se.m_stopEffects)).Append('\n');

            // The folder is created if needed, and each run overwrites the previous fxdump.txt.
            // The text is written as UTF-8 without a byte order mark.
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "Galdr");
            Directory.CreateDirectory(dir);
            string p2 = Path.Combine(dir, "fxdump.txt");
            File.WriteAllText(p2, sb.ToString(), new UTF8Encoding(false));
            // The full path is returned so the console can print where the file went.
            return p2;
        }

        // Живой поиск: имена префабов с подстрокой, без спавна.
        public static string Find(string word)
        {
            ZNetScene s = ZNetScene.instance;
            if (s == null) return "нет сцены";
            word = word.ToLowerInvariant();
            // Matching ignores case on both sides. Results are sorted alphabetically and capped at
            // 60 names.
            string[] hits = s.m_prefabs.Where(g => g != null && g.name.ToLowerInvariant().Contains(word))
                .Select(g => g.name).OrderBy(x => x).Take(60).ToArray();
            return hits.Length > 0 ? string.Join(", ", hits) : "ничего";
        }

        // Показать эффект перед игроком: Z-сеть, коллайдеры и AOE/снаряды выключены,
        // префаб вырастает до `scale`, исчезает через 12 секунд.
        public static string Show(string name, float scale)
        {
            Player p = Player.m_localPlayer;
            ZNetScene s = ZNetScene.instance;
            if (p == null || s == null) return "нет игрока";
            GameObject prefab = s.GetPrefab(name);
            if (prefab == null) return "нет префаба " + name;
            // The effect is placed 6 units ahead of the player and 0.2 units up, facing the same
            // way as the player.
            Vector3 pos = p.transform.position + p.transform.forward * 6f + Vector3.up * 0.2f;
            bool was = ZNetView.m_forceDisableInit;
            // The previous value of the flag is saved and restored in the finally block, so it is
            // reset even if Instantiate throws.
            ZNetView.m_forceDisableInit = true;
            try
            {
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(p.transform.forward));
                // Scale multiplies the prefab's existing local scale, so a prefab already at 2
                // shown with scale 1.5 ends up at 3. Values within 0.01 of 1 leave it untouched.
                if (Mathf.Abs(scale - 1f) > 0.01f) go.transform.localScale *= scale;
                // These components are disabled across the whole hierarchy, including inactive
                // children.
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                foreach (Aoe a in go.GetComponentsInChildren<Aoe>(true)) a.enabled = false;
                foreach (Projectile pr in go.GetComponentsInChildren<Projectile>(true)) pr.enabled = false;
                UnityEngine.Object.Destroy(go, 12f);
            }
            finally { ZNetView.m_forceDisableInit = was; }
            return "показан " + name;
        }
    }
}
