using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// scan command: walks the prefab database of the current game and writes a file of
    /// every creature, boss, weapon, armor piece, food, consumable, trophy and material, with
    /// its real numbers and classification. For tuning: this shows what the game actually contains.
    /// Does nothing at startup.
    /// </summary>
    public static class GaldrScan
    {
        /// <summary>
        /// Unlike "galdr", this is not a cheat, since it only reads the game and changes nothing.
        /// </summary>
        public static void Register()
        {
            new Terminal.ConsoleCommand("galdrscan",
                Lang.T("galdrconsole.scan_help"),
                Run, isCheat: false, onlyServer: false);
        }

        static void Run(Terminal.ConsoleEventArgs args)
        {
            // An empty item list counts as "not in a world yet", so the scan never writes an empty
            // report.
            if (ObjectDB.instance == null || ZNetScene.instance == null
                || ObjectDB.instance.m_items.Count == 0)
            {
                args.Context.AddString(Lang.T("galdrconsole.galdr_enter_a_world_first"));
                return;
            }
            string text;
            // If the report cannot be built, only the message is shown, and neither the file nor
            // the clipboard is touched.
            try { text = Build(); }
            catch (Exception e) { args.Context.AddString("galdrscan: " + e.Message); return; }

            // on disk so it can be pasted somewhere, AND on the clipboard because nobody
            // digs through the BepInEx folder for a report. the disk write failing is
            // tolerated, the clipboard is the one they can actually use.
            string path = Path.Combine(Paths.BepInExRootPath, "Galdr-scan.txt");
            try { File.WriteAllText(path, text, new UTF8Encoding(false)); }
            catch (Exception e) { Plugin.Log.LogWarning("galdrscan: " + e.Message); }
            // A clipboard failure is ignored without any message.
            try { GUIUtility.systemCopyBuffer = text; } catch { }
            // The text ends with a newline, so the split has one more piece than there are rows.
            // For example, "a\nb\n" counts 3.
            args.Context.AddString(Lang.F("galdrconsole.scan_done",
                text.Split('\n').Length, "BepInEx/Galdr-scan.txt"));
        }

        /// <summary>
        /// Only the five elemental modifiers are shown. Slash, blunt and pierce are left out.
        /// </summary>
        static string Mods(HitData.DamageModifiers m)
        {
            return "fire " + m.m_fire + ", frost " + m.m_frost + ", lightning " + m.m_lightning
                + ", spirit " + m.m_spirit + ", poison " + m.m_poison;
        }

        /// <summary>the translated name, since the prefab name is not the one the player reads.</summary>
        static string Loc(string token)
        {
            // Falls back to the raw token when there is no localization or when it throws.
            try { return Localization.instance != null ? Localization.instance.Localize(token) : token; }
            catch { return token; }
        }

        static string Build()
        {
            var sb = new StringBuilder();
            sb.Append("Galdr scan, Galdr ").Append(Plugin.Version).Append(", game ");
            // If the game version cannot be read, a "?" is written and the scan carries on.
            try { sb.Append(Version.CurrentVersion); } catch { sb.Append('?'); }
            sb.Append('\n');

            var bosses = new List<string>();
            var creatures = new List<string>();
            foreach (var go in ZNetScene.instance.m_prefabs)
            {
                if (go == null) continue;
                var ch = go.GetComponent<Character>();
                // Every character prefab except the player is included, and the boss flag alone
                // decides which list it goes to.
                if (ch == null || ch is Player) continue;
                string row = go.name + " | " + ch.m_name + " = " + Loc(ch.m_name)
                    + " | hp " + ch.m_health + " | " + ch.m_faction + " | " + Mods(ch.m_damageModifiers);
                if (ch.m_boss)
                {
                    // the trophy a boss leaves is the obvious handle for pairing them.
                    string trophy = "-";
                    var drop = go.GetComponent<CharacterDrop>();
                    if (drop != null && drop.m_drops != null)
                        foreach (var d in drop.m_drops)
                            if (d != null && d.m_prefab != null && d.m_prefab.name.StartsWith("Trophy")) { trophy = d.m_prefab.name; break; }
                    bosses.Add(row + " | key " + ch.m_defeatSetGlobalKey + " | order "
                        + ch.m_bossOrder + " | trophy " + trophy + " | galdr index "
                        + Bosses.IndexOf(ch));
                }
                else creatures.Add(row);
            }
            Section(sb, "BOSSES", bosses);
            Section(sb, "CREATURES", creatures);

            var staves = new List<string>();
            var weapons = new List<string>();
            var armor = new List<string>();
            var food = new List<string>();
            var cons = new List<string>();
            var trophies = new List<string>();
            var mats = new List<string>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                var id = go != null ? go.GetComponent<ItemDrop>() : null;
                if (id == null || id.m_itemData == null || id.m_itemData.m_shared == null) continue;
                var sh = id.m_itemData.m_shared;
                // name and translation next to each other: the prefab name is what
                // identifies, the translation is what the player reads.
                string row = go.name + " | " + sh.m_name + " = " + Loc(sh.m_name);
                // This add-on's own items are never put under magic staves. They fall through to
                // the branches below.
                bool ours = go.name.StartsWith("Galdr");
                var type = sh.m_itemType;
                // The branches are exclusive and the first match wins. A magic weapon is never
                // also listed under weapons, and an item that matches no branch is not written at
                // all.
                if (!ours && (sh.m_skillType == Skills.SkillType.ElementalMagic
                    || sh.m_skillType == Skills.SkillType.BloodMagic))
                {
                    // said both ways, so a change of method can be seen in the numbers.
                    float dmg;
                    var byDmg = Staves.ClassifyByDamage(sh, out dmg);
                    staves.Add(row + " | " + sh.m_skillType + " | damage " + Mathf.RoundToInt(dmg)
                        + " | by name " + Fmt(Staves.Classify(go.name))
                        + ", by damage " + Fmt(byDmg));
                }

                else if (IsWeapon(sh))
                    weapons.Add(row + " | " + sh.m_skillType + " | " + Dmg(sh.m_damages)
                        + " | per level " + Mathf.RoundToInt(sh.m_damagesPerLevel.GetTotalDamage())
                        + " | stamina " + (sh.m_attack != null ? sh.m_attack.m_attackStamina : 0f)
                        + (sh.m_attack != null && sh.m_attack.m_attackChainLevels > 1
                            ? " | chain " + sh.m_attack.m_attackChainLevels + ", last x" + sh.m_attack.m_lastChainDamageMultiplier : "")
                        + (sh.m_attack != null && Mathf.Abs(sh.m_attack.m_damageMultiplier - 1f) > 0.001f
                            ? " | mult " + sh.m_attack.m_damageMultiplier : ""));
                else if (ArmorSets.IsArmor(sh))
                    // the set's own name next to the piece's armor, since the prefab alone
                    // cannot say whether a set is generated or vanilla.
                    armor.Add(row + " | set " + (string.IsNullOrEmpty(sh.m_setName) ? "-" : sh.m_setName)
                        + " | armor " + sh.m_armor + " | " + type
                        + " | galdr " + ArmorSets.Describe(go.name));
                else if (sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f)
                    food.Add(row + " | hp " + sh.m_food + ", stamina " + sh.m_foodStamina
                        + ", eitr " + sh.m_foodEitr + ", regen " + sh.m_foodRegen
                        + ", " + sh.m_foodBurnTime + " s" + (ours ? " | galdr" : ""));
                else if (type == ItemDrop.ItemData.ItemType.Consumable)
                    cons.Add(row + (sh.m_consumeStatusEffect != null
                        ? " | " + sh.m_consumeStatusEffect.name : "") + (ours ? " | galdr" : ""));
                else if (type == ItemDrop.ItemData.ItemType.Trophy)
                    trophies.Add(row);
                else if (type == ItemDrop.ItemData.ItemType.Material)
                    mats.Add(row);
            }

            Section(sb, "MAGIC STAVES", staves);
            Section(sb, "WEAPONS", weapons);
            Section(sb, "ARMOR", armor);
            Section(sb, "FOOD", food);
            Section(sb, "CONSUMABLES", cons);
            Section(sb, "TROPHIES", trophies);
            Section(sb, "MATERIALS", mats);

            // entries whose prefab was not created, so the row does not vanish without a word.
            var missing = new List<string>();
            // Lists entries whose prefab is null, which the item loop above cannot see.
            foreach (var m in ManaFoods.All)
                if (m.Prefab == null) missing.Add(m.Id + " (source " + m.Source + ")");
            Section(sb, "GALDR ITEMS NOT CREATED", missing);
            return sb.ToString();
        }

        /// <summary>
        /// A missing classification prints "-".
        /// </summary>
        static string Fmt(Element? e) { return e.HasValue ? e.Value.ToString() : "-"; }

        static bool IsWeapon(ItemDrop.ItemData.SharedData sh)
        {
            var t = sh.m_itemType;
            if (t != ItemDrop.ItemData.ItemType.OneHandedWeapon && t != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && t != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                && t != ItemDrop.ItemData.ItemType.Bow)
                return false;
            // The four weapon types only count when the base damage is above zero.
            return sh.m_damages.GetTotalDamage() > 0f;
        }

        /// <summary>damages minus zero entries, so a row stays readable.</summary>
        static string Dmg(HitData.DamageTypes d)
        {
            var sb = new StringBuilder();
            sb.Append("total ").Append(Mathf.RoundToInt(d.GetTotalDamage()));
            Part(sb, "slash", d.m_slash); Part(sb, "blunt", d.m_blunt); Part(sb, "pierce", d.m_pierce);
            Part(sb, "fire", d.m_fire); Part(sb, "frost", d.m_frost); Part(sb, "lightning", d.m_lightning);
            Part(sb, "poison", d.m_poison); Part(sb, "spirit", d.m_spirit);
            return sb.ToString();
        }

        static void Part(StringBuilder sb, string n, float v)
        {
            // Only positive values are written. Rounding can still show 0 for a value under 0.5.
            if (v > 0f) sb.Append(", ").Append(n).Append(' ').Append(Mathf.RoundToInt(v));
        }

        /// <summary>
        /// Sorts the caller's list in place. An empty section is still written with a count of 0,
        /// so its absence in a diff means something.
        /// </summary>
        static void Section(StringBuilder sb, string title, List<string> lines)
        {
            // sorted so two runs of the same game give the same file and the rows can
            // be diffed, which is the whole point of running this on several versions.
            lines.Sort(StringComparer.Ordinal);
            sb.Append("\n== ").Append(title).Append(" (").Append(lines.Count).Append(") ==\n");
            foreach (var l in lines) sb.Append(l).Append('\n');
        }
    }
}
