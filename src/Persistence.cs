/*
 * Keeps a character's magic progress in two copies, a text file under the BepInEx config folder
 * and an entry in the player's private custom-data dictionary, and picks the newer one on load.
 * Load must run first: it records the file path that Save later writes to, and Save does nothing
 * until then. Save stamps the data with the current UTC ticks, serializes it once into line-based
 * key=value text, and writes that same text to both places, so both copies carry the same savedAt.
 * Load reads each copy through Parse, which also accepts JSON text, and keeps whichever has the
 * larger savedAt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    /// <summary>
    /// Magic progress is kept in two places: a per-character file in the config
    /// folder, named after the character, and the character's own custom data.
    /// The format is plain text: one value per key, without JSON escaping.
    /// </summary>
    public static class Persistence
    {
        /// <summary>
        /// Looked up once by name through Harmony reflection. If the field does not exist, it is
        /// null, Dict returns null, and the character copy is skipped on both load and save.
        /// </summary>
        private static readonly FieldInfo CustomDataField =
            AccessTools.Field(typeof(Player), "m_customData");

        /// <summary>
        /// Dictionary key under which the whole serialized text is stored in the character's custom
        /// data.
        /// </summary>
        private const string Key = "Galdr_Data";
        /// <summary>
        /// Invariant culture keeps numbers independent of the locale, so a value written as 1.5 is
        /// read back the same under a comma-decimal locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Set by Load. Save returns early while it is null, so a save before any load writes
        /// nothing.
        /// </summary>
        private static string _currentPath;     // the file of the current character
        /// <summary>
        /// Makes Save log the file location only on its first successful write in a session.
        /// </summary>
        private static bool _loggedSave;

        private static System.Collections.Generic.Dictionary<string, string> Dict(Player p)
        {
            // A missing field or a missing player gives null. The as-cast also gives null if the
            // field holds some other type.
            if (CustomDataField == null || p == null) return null;
            return CustomDataField.GetValue(p) as System.Collections.Generic.Dictionary<string, string>;
        }

        private static string FilePath(string playerName)
        {
            // Creates the folder on every call; an existing folder is left as it is.
            string dir = Path.Combine(Paths.ConfigPath, "Galdr");
            Directory.CreateDirectory(dir);
            string safe = string.IsNullOrEmpty(playerName) ? "unnamed" : playerName;
            // Every character that is invalid in a file name becomes an underscore, so "A/B"
            // becomes "A_B.txt". A null or empty name becomes "unnamed.txt".
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return Path.Combine(dir, safe + ".txt");
        }

        private static PlayerMagicData Parse(string text, string source)
        {
            // Empty or null text counts as an absent copy, not as empty progress.
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                // Text whose first non-blank character is a brace is read with Unity's
                // JsonUtility. Anything else goes to the key=value reader.
                PlayerMagicData d = text.TrimStart().StartsWith("{")
                    ? JsonUtility.FromJson<PlayerMagicData>(text)   // the older JSON format
                    : Deserialize(text);
                // Sanitize fills in null lists and wrong-length rank arrays that JSON input can
                // leave behind.
                if (d != null) d.Sanitize();
                return d;
            }
            catch (Exception e)
            {
                // Any parse exception is logged with its source label and turns into null, so Load
                // falls back to the other copy or to fresh data.
                Plugin.Log.LogError("Испорченные данные магии (" + source + "): " + e.Message);
                return null;
            }
        }

        // Names may contain any characters, including separators (| = /).
        private static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        private static string UnB64(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Invalid Base64 decodes to an empty string instead of throwing.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return ""; }
        }
        private static string Join(System.Collections.Generic.IEnumerable<int> xs)
        {
            StringBuilder sb = new StringBuilder();
            // Values are comma-separated with invariant digits, so {3,0,7} gives "3,0,7".
            foreach (int x in xs) { if (sb.Length > 0) sb.Append(','); sb.Append(x.ToString(Inv)); }
            return sb.ToString();
        }
        private static System.Collections.Generic.List<int> Ints(string s)
        {
            System.Collections.Generic.List<int> r = new System.Collections.Generic.List<int>();
            if (string.IsNullOrEmpty(s)) return r;
            foreach (string p in s.Split(','))
            {
                // Pieces that fail to parse are dropped rather than stored as zero. For example,
                // "1,x,3" yields [1,3], and every later item moves forward one place.
                int v; if (int.TryParse(p, NumberStyles.Integer, Inv, out v)) r.Add(v);
            }
            return r;
        }

        public static string Serialize(PlayerMagicData d)
        {
            StringBuilder sb = new StringBuilder();
            // Format marker line. Deserialize has no case for it and skips it like any unknown
            // key.
            sb.Append("galdr=2\n");
            sb.Append("savedAt=").Append(d.savedAt.ToString(Inv)).Append('\n');
            sb.Append("native=").Append(d.native.ToString(Inv)).Append('\n');
            // The "R" round-trip format makes float.TryParse give back exactly the same value.
            sb.Append("knowledge=").Append(d.knowledge.ToString("R", Inv)).Append('\n');
            sb.Append("heal=").Append(d.healProgress.ToString("R", Inv)).Append('\n');
            sb.Append("core=").Append(Join(d.core)).Append('\n');
            sb.Append("bosses=").Append(Join(d.bosses)).Append('\n');
            System.Collections.Generic.List<string> ws = new System.Collections.Generic.List<string>();
            // Stone words are Base64-encoded so that commas or separators inside them cannot split
            // the list. Trophies and tricks below are joined as they are.
            foreach (string w in d.stones) ws.Add(B64(w));
            sb.Append("trophies=").Append(string.Join(",", d.trophies.ToArray())).Append('\n');
            sb.Append("pages=").Append(d.bookPages.ToString(Inv)).Append('\n');
            sb.Append("tricks=").Append(string.Join(",", d.tricks.ToArray())).Append('\n');
            sb.Append("stones=").Append(string.Join(",", ws.ToArray())).Append('\n');
            foreach (SpellState s in d.spells)
            {
                System.Collections.Generic.List<string> ws2 = new System.Collections.Generic.List<string>();
                foreach (string w in s.forms) ws2.Add(B64(w));
                // id | unlocked | ranks | name | forms (',')
                sb.Append("spell=").Append(s.id).Append('|')
                  .Append(s.unlocked ? '1' : '0').Append('|')
                  .Append(Join(s.ranks)).Append('|')
                  .Append(B64(s.name)).Append('|')
                  .Append(string.Join(",", ws2.ToArray())).Append('\n');
            }
            return sb.ToString();
        }

        public static PlayerMagicData Deserialize(string text)
        {
            PlayerMagicData d = new PlayerMagicData();
            // Lines are read in any order. Keys absent from the text keep PlayerMagicData's field
            // defaults, and unknown keys are ignored.
            foreach (string raw in text.Split('\n'))
            {
                // Strips carriage returns and spaces at both ends, so files with Windows line
                // endings parse the same way.
                string line = raw.Trim('\r', ' ');
                int eq = line.IndexOf('=');
                // Lines without '=' or with an empty key are skipped.
                if (eq <= 0) continue;
                string k = line.Substring(0, eq);
                string v = line.Substring(eq + 1);
                switch (k)
                {
                    // When TryParse fails, it writes zero into the out field instead of keeping
                    // the default. A malformed native value therefore becomes 0, not -1.
                    case "savedAt": long.TryParse(v, NumberStyles.Integer, Inv, out d.savedAt); break;
                    case "native":  int.TryParse(v, NumberStyles.Integer, Inv, out d.native); break;
                    case "knowledge": float.TryParse(v, NumberStyles.Float, Inv, out d.knowledge); break;
                    case "heal": float.TryParse(v, NumberStyles.Float, Inv, out d.healProgress); break;
                    case "core":
                        System.Collections.Generic.List<int> c = Ints(v);
                        // Only the first three values fill core. Extra values are ignored, and
                        // missing ones stay 0.
                        for (int i = 0; i < 3 && i < c.Count; i++) d.core[i] = c[i];
                        break;
                    case "bosses": d.bosses = Ints(v); break;
                    case "trophies": d.trophies = new System.Collections.Generic.List<string>(v.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)); break;
                    case "pages": int.TryParse(v, NumberStyles.Integer, Inv, out d.bookPages); break;
                    case "tricks": d.tricks = new System.Collections.Generic.List<string>(v.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)); break;
                    case "stones":
                        d.stones = new System.Collections.Generic.List<string>();
                        // An empty value gives an empty list. Otherwise every piece is decoded and
                        // kept, even one that decodes to an empty string.
                        if (v.Length > 0) foreach (string x in v.Split(',')) d.stones.Add(UnB64(x));
                        break;
                    case "spell":
                    {
                        // id | unlocked | ranks | name | forms
                        string[] f = v.Split('|');
                        // Entries with fewer than five fields, or with an id the spell catalogue
                        // does not know, are skipped.
                        if (f.Length < 5 || SpellDefs.Get(f[0]) == null) break;   // a damaged string
                        // Get with create reuses an existing entry, so a repeated spell line
                        // overwrites the earlier one field by field.
                        SpellState s = d.Get(f[0], true);
                        s.unlocked = f[1] == "1";
                        System.Collections.Generic.List<int> r = Ints(f[2]);
                        for (int i = 0; i < 3 && i < r.Count; i++) s.ranks[i] = r[i];
                        s.name = UnB64(f[3]);
                        s.forms = new System.Collections.Generic.List<string>();
                        if (f[4].Length > 0)
                            foreach (string x in f[4].Split(','))
                            {
                                string w = UnB64(x);
                                // Forms that decode to an empty string are left out.
                                if (w.Length > 0) s.forms.Add(w);
                            }
                        break;
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Of both copies (the file in BepInEx/config and the data of the
        /// character), takes the one saved most recently, compared by savedAt.
        /// </summary>
        public static PlayerMagicData Load(Player p, string playerName)
        {
            PlayerMagicData fileData = null;
            PlayerMagicData charData = null;
            string path = null;

            try
            {
                // FilePath also creates the folder. If it throws, _currentPath keeps its earlier
                // value.
                path = FilePath(playerName);
                _currentPath = path;
                // A missing file leaves fileData null without logging an error.
                if (File.Exists(path)) fileData = Parse(File.ReadAllText(path), "файл");
            }
            catch (Exception e) { Plugin.Log.LogError("Не удалось прочитать файл прогресса: " + e.Message); }

            try
            {
                System.Collections.Generic.Dictionary<string, string> dict = Dict(p);
                string raw;
                if (dict != null && dict.TryGetValue(Key, out raw))
                    charData = Parse(raw, "персонаж");
            }
            catch (Exception e) { Plugin.Log.LogError("Не удалось прочитать прогресс из персонажа: " + e.Message); }

            PlayerMagicData d = fileData;
            string from = "файл";
            // The character copy replaces the file copy only when it is strictly newer; on equal
            // savedAt the file wins. For example, a file stamped 500 and a character copy stamped
            // 700 give the character copy. If only one copy parsed, that one is used.
            if (charData != null && (d == null || charData.savedAt > d.savedAt)) { d = charData; from = "персонаж"; }

            if (d == null)
            {
                // With no usable copy, progress starts from defaults with native = -1, meaning no
                // element is chosen yet.
                d = new PlayerMagicData();
                d.Sanitize();
                Plugin.Log.LogInfo("Прогресс магии для «" + playerName + "» не найден, начинаю с нуля (" + path + ")");
            }
            else
            {
                // The first tier of the native element is always unlocked.
                if (d.native >= 0 && d.native < 5)
                    d.Get(SpellDefs.Id((Element)d.native, 1), true).unlocked = true;
                Plugin.Log.LogInfo("Прогресс магии загружен (" + from + "): " + d.Summary());
            }
            return d;
        }

        /// <summary>
        /// Save to both stores: the file in BepInEx/config and the
        /// character's data.
        /// </summary>
        public static void Save(Player p, PlayerMagicData data)
        {
            // Requires an earlier Load to have set the path. Null data is ignored.
            if (data == null || _currentPath == null) return;
            // The stamp is set before serializing, so the file and the character copy carry the
            // same value and tie in the next Load's comparison.
            data.savedAt = DateTime.UtcNow.Ticks;
            string ser = Serialize(data);

            // Primary: a write through a temporary file into the mod's file.
            try
            {
                string path = _currentPath;
                string tmp = path + ".tmp";
                // The full text goes to a .tmp file first, so a failed write leaves the existing
                // file untouched.
                File.WriteAllText(tmp, ser);
                // The old file is deleted first because File.Move does not overwrite an existing
                // destination.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                if (!_loggedSave) { _loggedSave = true; Plugin.Log.LogInfo("Прогресс магии сохраняется в " + path); }
            }
            catch (Exception e) { Plugin.Log.LogError("Не удалось сохранить файл прогресса: " + e.Message); }

            // Secondary: the character's data.
            try
            {
                System.Collections.Generic.Dictionary<string, string> dict = p != null ? Dict(p) : null;
                // Overwrites any earlier entry stored under the same key.
                if (dict != null) dict[Key] = ser;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Не удалось записать прогресс в персонажа: " + e.Message); }
        }
    }
}
