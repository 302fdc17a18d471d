/*
 * Keeps each player's magic progress and stores it in two places: a text file under the BepInEx
 * config folder and an entry in the character's custom data dictionary. SpellState holds one
 * spell's unlock flag, three rank counters and its spoken words per language, with the language
 * chosen by VoiceLang.Current. PlayerMagicData gathers all spells plus counters, presets and
 * statistics, and Sanitize repairs nulls and wrong array sizes after loading. Persistence.Load
 * reads both copies, decides which file belongs to this character, keeps the one with the newer
 * savedAt and remembers the file path. Save needs that path from an earlier Load, and writes the
 * same serialized text to the file and to the character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Galdr
{
    [Serializable]
    public class SpellState
    {
        public string id;
        /// <summary>
        /// Three rank counters, summed by TotalRanks; Sanitize and Deserialize both keep the length
        /// at exactly three.
        /// </summary>
        public int[] ranks = new int[3];
        public bool unlocked;
        public string name = "";
        /// <summary>
        /// Words for language code "ru"; formsEn holds "en", and formsBy holds every other code, so
        /// one language's words live in only one of these three places.
        /// </summary>
        public List<string> forms = new List<string>();
        public List<string> formsEn = new List<string>();
        public Dictionary<string, List<string>> formsBy = new Dictionary<string, List<string>>();
        /// <summary>
        /// One preferred word per language code, written by SetWord; Word reads this before falling
        /// back to the form lists.
        /// </summary>
        public Dictionary<string, string> nameBy = new Dictionary<string, string>();
        public int TotalRanks { get { return ranks[0] + ranks[1] + ranks[2]; } }

        /// <summary>
        /// Shared by every SpellState as the result for a language with no words, so this list must
        /// stay empty.
        /// </summary>
        private static readonly List<string> Empty = new List<string>();
        /// <summary>
        /// Routes "ru" and "en" to their dedicated lists and any other code to formsBy; a null or
        /// unknown code gets the shared Empty list, not null.
        /// </summary>
        public List<string> FormsFor(string code)
        {
            if (code == "ru") return forms;
            if (code == "en") return formsEn;
            List<string> s;
            return (code != null && formsBy.TryGetValue(code, out s)) ? s : Empty;
        }
        public void SetFormsFor(string code, List<string> f)
        {
            if (code == "ru") forms = f;
            else if (code == "en") formsEn = f;
            else if (code != null) formsBy[code] = f;
        }
        // the word in the player's current voice language
        public string Word
        {
            get
            {
                // Picks the current language's nameBy entry when it is non-empty, else the first
                // form in that language, else the plain name, else "".
                string w;
                if (nameBy != null && VoiceLang.Current != null && nameBy.TryGetValue(VoiceLang.Current, out w) && !string.IsNullOrEmpty(w))
                    return w;
                List<string> f = Forms;
                return (f != null && f.Count > 0) ? f[0] : (name ?? "");
            }
        }
        public void SetWord(string code, string word)
        {
            if (nameBy == null) nameBy = new Dictionary<string, string>();
            if (code != null) nameBy[code] = word ?? "";
            // The name is overwritten for every code, so it always holds the most recently set
            // word in any language.
            name = word ?? "";
        }
        /// <summary>
        /// True when the spell has words in the current language or in any other one.
        /// </summary>
        public bool AnyWord { get { return HasWord || HasOtherWord; } }
        public List<string> Forms { get { return FormsFor(VoiceLang.Current); } }
        public void SetForms(List<string> f) { SetFormsFor(VoiceLang.Current, f); }
        public bool HasWord { get { List<string> f = Forms; return f != null && f.Count > 0; } }
        public bool HasOtherWord
        {
            get
            {
                string cur = VoiceLang.Current;
                // Example: with current language "en" and two entries in forms, this returns true
                // even if formsEn is empty.
                if (cur != "ru" && forms.Count > 0) return true;
                if (cur != "en" && formsEn.Count > 0) return true;
                foreach (KeyValuePair<string, List<string>> kv in formsBy)
                    if (kv.Key != cur && kv.Value != null && kv.Value.Count > 0) return true;
                return false;
            }
        }
    }

    [Serializable]
    public class PlayerMagicData
    {
        /// <summary>
        /// Player ID of the owning profile; 0 means unstamped, which makes FileIsMine fall back to
        /// other checks.
        /// </summary>
        public long owner;
        /// <summary>
        /// UTC tick count set by Save; Load compares it to pick the newer of the file copy and the
        /// character copy.
        /// </summary>
        public long savedAt;
        public float knowledge;
        public float healProgress;
        public int bookPages;
        public bool loadoutSet;
        public int preset;
        public int kills;
        public int shouts;
        public int whispers;
        public int misfires;
        public int quick;
        public int runes;
        public int combos;
        public float manaSpent;
        public float bestHit;
        public long firstCast;
        public int version = 1;
        /// <summary>
        /// Element index of the chosen native element; -1 means none, which Summary prints as "not
        /// chosen".
        /// </summary>
        public int native = -1;
        public List<SpellState> spells = new List<SpellState>();
        public int[] core = new int[3];
        public List<string> stones = new List<string>();
        public List<int> bosses = new List<int>();
        public List<string> trophies = new List<string>();
        public List<string> tricks = new List<string>();
        public List<string> loadout = new List<string>();
        public string passive = "";
        /// <summary>
        /// Three preset loadouts, indexed by preset (kept in 0..2); presetSet marks which slots
        /// hold a saved list.
        /// </summary>
        public List<string>[] presets = new List<string>[] { new List<string>(), new List<string>(), new List<string>() };
        public bool[] presetSet = new bool[3];
        /// <summary>
        /// Cast count per spell id, written as "id:count" pairs by Serialize.
        /// </summary>
        public Dictionary<string, int> casts = new Dictionary<string, int>();
        public string bestHitSpell = "";

        /// <summary>
        /// Linear search by id; with create set, a missing spell is appended as a new locked entry
        /// with zero ranks, so later lookups find the same instance.
        /// </summary>
        public SpellState Get(string id, bool create)
        {
            for (int i = 0; i < spells.Count; i++) if (spells[i].id == id) return spells[i];
            if (!create) return null;
            SpellState s = new SpellState { id = id };
            spells.Add(s);
            return s;
        }

        /// <summary>
        /// Called after every parse because JSON input or a partial text file can leave nulls or
        /// wrongly sized arrays; after it, every collection is non-null and core, ranks, presets
        /// and presetSet have length three.
        /// </summary>
        public void Sanitize()
        {
            if (spells == null) spells = new List<SpellState>();
            if (core == null || core.Length != 3) core = new int[3];
            if (stones == null) stones = new List<string>();
            if (bosses == null) bosses = new List<int>();
            if (trophies == null) trophies = new List<string>();
            if (tricks == null) tricks = new List<string>();
            if (loadout == null) loadout = new List<string>();
            // Drops ids that SpellDefs doesn't know and ids of tier 0, so only real tiered spells
            // stay in the active loadout.
            loadout.RemoveAll(delegate (string id) { return SpellDefs.Get(id) == null || SpellDefs.Get(id).Tier == 0; });
            if (presets == null || presets.Length != 3)
                presets = new List<string>[] { new List<string>(), new List<string>(), new List<string>() };
            for (int i = 0; i < 3; i++)
            {
                if (presets[i] == null) presets[i] = new List<string>();
                presets[i].RemoveAll(delegate (string id) { return SpellDefs.Get(id) == null || SpellDefs.Get(id).Tier == 0; });
            }
            if (presetSet == null || presetSet.Length != 3) presetSet = new bool[3];
            // A preset of 7 becomes 2 and -1 becomes 0, so it can always index presets and
            // presetSet.
            preset = Mathf.Clamp(preset, 0, 2);
            if (casts == null) casts = new Dictionary<string, int>();
            if (bestHitSpell == null) bestHitSpell = "";
            if (passive == null) passive = "";
            foreach (SpellState s in spells)
            {
                if (s.ranks == null || s.ranks.Length != 3) s.ranks = new int[3];
                if (s.forms == null) s.forms = new List<string>();
                if (s.formsEn == null) s.formsEn = new List<string>();
                if (s.formsBy == null) s.formsBy = new Dictionary<string, List<string>>();
                if (s.name == null) s.name = "";
                if (s.nameBy == null) s.nameBy = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Log line text: counts unlocked spells and spells with a word in the current voice
        /// language, and floors knowledge (12.9 prints as 12).
        /// </summary>
        public string Summary()
        {
            int unlocked = 0;
            foreach (SpellState s in spells) if (s.unlocked) unlocked++;
            string el = native >= 0 ? SpellDefs.ElementName((Element)native) : "not chosen";
            int named = 0;
            foreach (SpellState s in spells) if (s.HasWord) named++;
            return "element " + el + ", Knowledge " + Mathf.FloorToInt(knowledge)
                + ", spells unlocked " + unlocked + ", words " + named;
        }
    }

    public static class Persistence
    {
        const string Key = "Galdr_Data";
        /// <summary>
        /// Reads the game's private m_customData field by reflection; if the field isn't found,
        /// this stays null and Dict returns null, so the character copy is skipped.
        /// </summary>
        private static readonly FieldInfo CustomDataField = AccessTools.Field(typeof(Player), "m_customData");
        /// <summary>
        /// Invariant culture keeps numbers like 1.5 written with a dot, so files read the same
        /// under any system locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Set by Load and used by Save; stays null until Load has run, and Save does nothing while
        /// it is null.
        /// </summary>
        private static string _currentPath;
        private static bool _loggedSave;
        /// <summary>
        /// Paths already rotated in this session, so Backup runs once per file per session.
        /// </summary>
        private static readonly HashSet<string> BackedUp = new HashSet<string>();

        static Dictionary<string, string> Dict(Player p)
        {
            return CustomDataField == null || p == null ? null : CustomDataField.GetValue(p) as Dictionary<string, string>;
        }

        /// <summary>
        /// Creates the Galdr folder if needed; an empty name becomes "unnamed", and invalid
        /// filename characters turn into '_', so "A/B" maps to "A_B.txt".
        /// </summary>
        static string FilePath(string playerName)
        {
            string dir = Path.Combine(BepInEx.Paths.ConfigPath, "Galdr");
            Directory.CreateDirectory(dir);
            string safe = string.IsNullOrEmpty(playerName) ? "unnamed" : playerName;
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            return Path.Combine(dir, safe + ".txt");
        }

        /// <summary>
        /// Text starting with '{' after leading whitespace is read as Unity JSON, anything else as
        /// the key=value format; any exception is logged with the source label and gives null.
        /// </summary>
        static PlayerMagicData Parse(string text, string source)
        {
            if (string.IsNullOrEmpty(text)) return null;
            try
            {
                PlayerMagicData d = text.TrimStart().StartsWith("{")
                    ? JsonUtility.FromJson<PlayerMagicData>(text)
                    : Deserialize(text);
                if (d != null) d.Sanitize();
                return d;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Corrupted magic data (" + source + "): " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Words and stone names are Base64-encoded so commas, pipes or newlines inside them can't
        /// break the comma, pipe and line separators; null encodes as "".
        /// </summary>
        static string B64(string s) { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s ?? "")); }
        static string UnB64(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Invalid Base64 decodes to "" instead of throwing, and callers then skip or keep that
            // empty entry.
            try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s)); } catch { return ""; }
        }
        static string Join(IEnumerable<int> xs)
        {
            var sb = new System.Text.StringBuilder();
            foreach (int x in xs) { if (sb.Length > 0) sb.Append(','); sb.Append(x.ToString(Inv)); }
            return sb.ToString();
        }
        /// <summary>
        /// Entries that don't parse are skipped without a placeholder, so "1,x,3" gives [1,3].
        /// </summary>
        static List<int> Ints(string s)
        {
            var list = new List<int>();
            if (string.IsNullOrEmpty(s)) return list;
            foreach (string p in s.Split(','))
            {
                int v;
                if (int.TryParse(p, NumberStyles.Integer, Inv, out v)) list.Add(v);
            }
            return list;
        }

        // The file is a flat list of records "key=fields", one per line
        public static string Serialize(PlayerMagicData d)
        {
            var sb = new System.Text.StringBuilder();
            // Header line; Deserialize has no case for this key, so it is skipped on reading.
            sb.Append("galdr=2\n");
            sb.Append("savedAt=").Append(d.savedAt.ToString(Inv)).Append('\n');
            // Owner is left out when 0, so the file stays unstamped and reads back as 0.
            if (d.owner != 0) sb.Append("owner=").Append(d.owner.ToString(Inv)).Append('\n');
            sb.Append("native=").Append(d.native.ToString(Inv)).Append('\n');
            // "R" round-trip format keeps the exact float value through a save and load.
            sb.Append("knowledge=").Append(d.knowledge.ToString("R", Inv)).Append('\n');
            sb.Append("heal=").Append(d.healProgress.ToString("R", Inv)).Append('\n');
            sb.Append("core=").Append(Join(d.core)).Append('\n');
            sb.Append("bosses=").Append(Join(d.bosses)).Append('\n');
            var sto = new List<string>();
            foreach (string x in d.stones) sto.Add(B64(x));
            sb.Append("trophies=").Append(string.Join(",", d.trophies.ToArray())).Append('\n');
            sb.Append("pages=").Append(d.bookPages.ToString(Inv)).Append('\n');
            sb.Append("tricks=").Append(string.Join(",", d.tricks.ToArray())).Append('\n');
            sb.Append("stones=").Append(string.Join(",", sto.ToArray())).Append('\n');
            // Loadout is written only once set; Deserialize sets loadoutSet whenever this key is
            // present, so the flag survives the round trip.
            if (d.loadoutSet) sb.Append("loadout=").Append(string.Join(",", d.loadout.ToArray())).Append('\n');
            sb.Append("preset=").Append(d.preset.ToString(Inv)).Append('\n');
            if (!string.IsNullOrEmpty(d.passive)) sb.Append("passive=").Append(d.passive).Append('\n');
            // Only saved preset slots other than the active one get a "presetN" line; for example,
            // with preset 1 and slots 0 and 1 set, only "preset0=" is written.
            for (int i = 0; i < 3; i++)
                if (d.presetSet[i] && i != d.preset)
                    sb.Append("preset").Append(i.ToString(Inv)).Append('=').Append(string.Join(",", d.presets[i].ToArray())).Append('\n');
            if (d.casts.Count > 0)
            {
                var parts = new List<string>();
                // Each pair is "id:count"; Deserialize splits on the last colon, so an id may
                // itself contain ':'.
                foreach (KeyValuePair<string, int> kv in d.casts) parts.Add(kv.Key + ":" + kv.Value.ToString(Inv));
                sb.Append("casts=").Append(string.Join(",", parts.ToArray())).Append('\n');
            }
            // Seven counters joined by commas, then mana spent, first cast ticks, best hit and
            // best-hit spell separated by '|', in the positions that the "chron" case reads back.
            sb.Append("chron=").Append(Join(new int[] { d.kills, d.shouts, d.whispers, d.misfires, d.quick, d.runes, d.combos }))
              .Append('|').Append(d.manaSpent.ToString("R", Inv))
              .Append('|').Append(d.firstCast.ToString(Inv))
              .Append('|').Append(d.bestHit.ToString("R", Inv))
              .Append('|').Append(d.bestHitSpell ?? "").Append('\n');
            foreach (SpellState s in d.spells)
            {
                var frs = new List<string>(); foreach (string x in s.forms) frs.Add(B64(x));
                var fre = new List<string>(); if (s.formsEn != null) foreach (string x in s.formsEn) fre.Add(B64(x));
                // Fields: id, unlock flag, ranks, Base64 name, Base64 "ru" forms, Base64 "en"
                // forms; this line comes before the spell's words and word lines, which matters
                // because reading it replaces forms and formsEn.
                sb.Append("spell=").Append(s.id).Append('|').Append(s.unlocked ? '1' : '0')
                  .Append('|').Append(Join(s.ranks))
                  .Append('|').Append(B64(s.name))
                  .Append('|').Append(string.Join(",", frs.ToArray()))
                  .Append('|').Append(string.Join(",", fre.ToArray())).Append('\n');
                if (s.formsBy != null)
                    foreach (KeyValuePair<string, List<string>> kv in s.formsBy)
                    {
                        // Empty languages are omitted, so they read back as absent and FormsFor
                        // returns Empty for them.
                        if (kv.Value == null || kv.Value.Count == 0) continue;
                        var fr = new List<string>(); foreach (string x in kv.Value) fr.Add(B64(x));
                        sb.Append("words=").Append(s.id).Append('|').Append(kv.Key).Append('|').Append(string.Join(",", fr.ToArray())).Append('\n');
                    }
                if (s.nameBy != null)
                    foreach (KeyValuePair<string, string> kv in s.nameBy)
                        if (!string.IsNullOrEmpty(kv.Value)) sb.Append("word=").Append(s.id).Append('|').Append(kv.Key).Append('|').Append(B64(kv.Value)).Append('\n');
            }
            return sb.ToString();
        }

        // unknown keys are skipped and a missing group keeps its default
        public static PlayerMagicData Deserialize(string text)
        {
            // Starts from defaults, so a key missing from the text keeps its initial value, for
            // example native -1.
            var d = new PlayerMagicData();
            foreach (string raw in text.Split('\n'))
            {
                // Stripping '\r' lets files with Windows line endings parse the same.
                string line = raw.Trim('\r', ' ');
                int eq = line.IndexOf('=');
                // Skips blank lines and lines that start with '='.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq);
                string val = line.Substring(eq + 1);
                switch (key)
                {
                    case "savedAt": long.TryParse(val, NumberStyles.Integer, Inv, out d.savedAt); break;
                    case "owner": long.TryParse(val, NumberStyles.Integer, Inv, out d.owner); break;
                    case "native": int.TryParse(val, NumberStyles.Integer, Inv, out d.native); break;
                    case "knowledge": float.TryParse(val, NumberStyles.Float, Inv, out d.knowledge); break;
                    case "heal": float.TryParse(val, NumberStyles.Float, Inv, out d.healProgress); break;
                    // Only the first three numbers are used; fewer leave the remaining core
                    // entries at 0.
                    case "core": { List<int> v = Ints(val); for (int i = 0; i < 3 && i < v.Count; i++) d.core[i] = v[i]; break; }
                    case "bosses": d.bosses = Ints(val); break;
                    case "trophies": d.trophies = new List<string>(val.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)); break;
                    case "pages": int.TryParse(val, NumberStyles.Integer, Inv, out d.bookPages); break;
                    case "tricks": d.tricks = new List<string>(val.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)); break;
                    case "stones": d.stones = new List<string>(); if (val.Length > 0) foreach (string x in val.Split(',')) d.stones.Add(UnB64(x)); break;
                    case "loadout": d.loadout = new List<string>(val.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)); d.loadoutSet = true; break;
                    case "passive": d.passive = val.Trim(); break;
                    case "preset": int.TryParse(val, NumberStyles.Integer, Inv, out d.preset); d.preset = Mathf.Clamp(d.preset, 0, 2); break;
                    case "preset0": case "preset1": case "preset2":
                        // The character after "preset" is the digit, so "preset2" gives index 2.
                        int pi = key[6] - '0';
                        d.presets[pi] = new List<string>(val.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries));
                        d.presetSet[pi] = true;
                        break;
                    case "casts":
                        foreach (string e in val.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                        {
                            int c = e.LastIndexOf(':'); int n;
                            if (c > 0 && int.TryParse(e.Substring(c + 1), NumberStyles.Integer, Inv, out n)) d.casts[e.Substring(0, c)] = n;
                        }
                        break;
                    case "chron":
                    {
                        string[] parts = val.Split('|');
                        // Split always returns at least one element, so parts[0] exists even when
                        // the value is empty.
                        var nums = Ints(parts[0]);
                        if (nums.Count > 0) d.kills = nums[0];
                        if (nums.Count > 1) d.shouts = nums[1];
                        if (nums.Count > 2) d.whispers = nums[2];
                        if (nums.Count > 3) d.misfires = nums[3];
                        if (nums.Count > 4) d.quick = nums[4];
                        if (nums.Count > 5) d.runes = nums[5];
                        if (nums.Count > 6) d.combos = nums[6];
                        if (parts.Length > 1) float.TryParse(parts[1], NumberStyles.Float, Inv, out d.manaSpent);
                        if (parts.Length > 2) long.TryParse(parts[2], NumberStyles.Integer, Inv, out d.firstCast);
                        if (parts.Length > 3) float.TryParse(parts[3], NumberStyles.Float, Inv, out d.bestHit);
                        if (parts.Length > 4) d.bestHitSpell = parts[4];
                        break;
                    }
                    case "word":
                    {
                        string[] f = val.Split('|');
                        // Lines for spell ids that SpellDefs doesn't know are dropped; otherwise
                        // the spell is created on demand so its word can be stored.
                        if (f.Length < 3 || SpellDefs.Get(f[0]) == null) break;
                        SpellState w = d.Get(f[0], true);
                        if (w.nameBy == null) w.nameBy = new Dictionary<string, string>();
                        w.nameBy[f[1]] = UnB64(f[2]);
                        break;
                    }
                    case "words":
                    {
                        string[] f = val.Split('|');
                        if (f.Length < 3 || SpellDefs.Get(f[0]) == null) break;
                        SpellState w = d.Get(f[0], true);
                        var list = new List<string>();
                        // Entries that decode to "" are left out, and SetFormsFor sends "ru" and
                        // "en" codes to their dedicated lists.
                        if (f[2].Length > 0) foreach (string x in f[2].Split(',')) { string u = UnB64(x); if (u.Length > 0) list.Add(u); }
                        w.SetFormsFor(f[1], list);
                        break;
                    }
                    case "spell":
                    {
                        string[] f = val.Split('|');
                        // Needs at least five fields; the sixth field (English forms) is optional,
                        // so lines without it still load.
                        if (f.Length < 5 || SpellDefs.Get(f[0]) == null) break;
                        SpellState s = d.Get(f[0], true);
                        s.unlocked = f[1] == "1";
                        List<int> rk = Ints(f[2]);
                        for (int i = 0; i < 3 && i < rk.Count; i++) s.ranks[i] = rk[i];
                        s.name = UnB64(f[3]);
                        // Resets both lists, so words lines for "ru" or "en" that came before this
                        // line would be replaced; Serialize writes this line first.
                        s.forms = new List<string>();
                        if (f[4].Length > 0) foreach (string x in f[4].Split(',')) { string u = UnB64(x); if (u.Length > 0) s.forms.Add(u); }
                        s.formsEn = new List<string>();
                        if (f.Length > 5 && f[5].Length > 0) foreach (string x in f[5].Split(',')) { string u = UnB64(x); if (u.Length > 0) s.formsEn.Add(u); }
                        break;
                    }
                }
            }
            return d;
        }

        // progress is read both from the file and from the character; the newer save wins
        public static PlayerMagicData Load(Player p, string playerName)
        {
            // Both copies are parsed separately; Parse returns null for empty or broken text, so a
            // bad copy just drops out of the comparison.
            PlayerMagicData fromFile = null;
            PlayerMagicData fromChar = null;
            string path = null;
            try
            {
                path = FilePath(playerName);
                _currentPath = path;
                // _currentPath is set before reading, so a later Save targets this name-based file
                // unless the stamp logic below switches it.
                if (File.Exists(path)) fromFile = Parse(File.ReadAllText(path), "file");
            }
            catch (Exception e) { Plugin.Log.LogError("Couldn't read the progress file: " + e.Message); }
            try
            {
                Dictionary<string, string> d = Dict(p);
                string s;
                if (d != null && d.TryGetValue(Key, out s)) fromChar = Parse(s, "character");
            }
            catch (Exception e) { Plugin.Log.LogError("Couldn't read progress from the character: " + e.Message); }
            // Current profile's player ID, or 0 when none is available; with 0, no stamped file
            // name is built and the name-based file is used as is.
            long my = MyId();
            // a file stamped "_<id>" is that exact character's own — take it unconditionally;
            // an unstamped file is an older save: it belongs to whoever's character it's read on,
            // but a file left by someone else with the same name must not be taken over
            string stamped = (my != 0 && path != null)
                ? Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "_" + my.ToString(Inv) + ".txt")
                : null;
            // Example: for "Hero.txt" and ID 42 the stamped file is "Hero_42.txt"; when it exists
            // it replaces the unstamped result and becomes the save target, and a read failure
            // leaves no file copy.
            if (stamped != null && File.Exists(stamped))
            {
                try { fromFile = Parse(File.ReadAllText(stamped), "file"); } catch { fromFile = null; }
                _currentPath = stamped;
            }
            else if (fromFile != null && stamped != null && !FileIsMine(fromFile, fromChar, p, my))
            {
                // The unstamped file is left as it is and saves are redirected to the stamped
                // file, so the other character's progress isn't overwritten.
                Plugin.Log.LogWarning("The progress file «" + Path.GetFileName(path) + "» belongs to another character with the same name; it is left as it is and not used");
                fromFile = null;
                _currentPath = stamped;
            }
            // Rotates backups of whichever file will be saved to, before any save can overwrite
            // it.
            Backup(_currentPath);
            PlayerMagicData data = fromFile;
            string src = "file";
            // Strictly greater, so on equal savedAt the file copy wins; the character copy is also
            // used when no file copy survived.
            if (fromChar != null && (data == null || fromChar.savedAt > data.savedAt))
            {
                data = fromChar;
                src = "character";
            }
            if (data == null)
            {
                data = new PlayerMagicData();
                data.Sanitize();
                Plugin.Log.LogInfo("Magic progress for «" + playerName + "» not found, starting fresh (" + path + ")");
            }
            else
            {
                // Native element indexes 0 to 4 get that element's tier-1 spell unlocked, creating
                // its entry if missing.
                if (data.native >= 0 && data.native < 5) data.Get(SpellDefs.Id((Element)data.native, 1), true).unlocked = true;
                Plugin.Log.LogInfo("Magic progress loaded (" + src + "): " + data.Summary());
            }
            // Stamps the data so the next Save writes an owner line, which makes FileIsMine decide
            // by ID on later loads.
            if (my != 0) data.owner = my;
            return data;
        }

        /// <summary>
        /// Any exception or a missing game instance or profile gives 0, which Load treats as "no
        /// ID".
        /// </summary>
        static long MyId()
        {
            try
            {
                return Game.instance != null && Game.instance.GetPlayerProfile() != null
                    ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;
            }
            catch { return 0; }
        }

        // is this file's progress mine? Whoever's progress is on the character is mine; with
        // nothing to go by (a new character, no stamp) trust a save only when the character
        // already has some skill — a same-named stranger has none
        static bool FileIsMine(PlayerMagicData file, PlayerMagicData character, Player p, long me)
        {
            // A stamped file decides by ID alone, even if the character also holds progress.
            if (file.owner != 0) return file.owner == me;
            if (character != null) return true;
            try
            {
                Skills s = p != null ? p.GetSkills() : null;
                // Total skill of 5 or more counts as an established character; any exception while
                // checking returns true, so the file is kept.
                return s != null && s.GetTotalSkill() >= 5f;
            }
            catch { return true; }
        }

        // keep a short rolling history of the progress file: once per file and session,
        // the current file is copied into the .1 to .3 backups
        static void Backup(string path)
        {
            try
            {
                if (path == null || !File.Exists(path)) return;
                if (!BackedUp.Add(path)) return;
                // Runs from 3 down to 1 so every move goes into a slot freed in the step before:
                // .2.bak moves to .3.bak (replacing it), .1.bak moves to .2.bak, then the live
                // file is copied to .1.bak.
                for (int i = 3; i >= 1; i--)
                {
                    string from = i == 1 ? path : path + "." + (i - 1) + ".bak";
                    string to = path + "." + i + ".bak";
                    if (!File.Exists(from)) continue;
                    // The live file is copied, not moved, so it stays in place for the next save.
                    if (i == 1) File.Copy(from, to, true);
                    else { if (File.Exists(to)) File.Delete(to); File.Move(from, to); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Progress backup: " + e.Message); }
        }

        public static void Save(Player p, PlayerMagicData data)
        {
            // Without a path from Load, neither the file nor the character entry is written.
            if (data == null || _currentPath == null) return;
            // UTC ticks give the value that Load compares between the file copy and the character
            // copy.
            data.savedAt = DateTime.UtcNow.Ticks;
            string text = Serialize(data);
            try
            {
                // write to a temp file and swap it in — never leave the real one half-written
                string path = _currentPath;
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, text);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                // Logs the save path only once per session, not on every save.
                if (!_loggedSave)
                {
                    _loggedSave = true;
                    Plugin.Log.LogInfo("Magic progress is saved to " + path);
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Couldn't save the progress file: " + e.Message); }
            try
            {
                Dictionary<string, string> d = p != null ? Dict(p) : null;
                // Same text as the file, so both copies carry the same savedAt and Load finds them
                // equal next time.
                if (d != null) d[Key] = text;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't write progress to the character: " + e.Message); }
        }
    }
}
