using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;

namespace Galdr
{
    /// <summary>Выбор языка: auto (по языку игры), ru, en или код установленного пакета. Меняется сразу, без перезапуска.</summary>
    public static class Lang
    {
        /// <summary>
        /// A language's texts, stop words, fold pairs and speech model. Built-in packs come from
        /// the plug-in's own texts; installed packs are plug-in folders beside Galdr.
        /// </summary>
        public sealed class Pack
        {
            public string Code, Title, ModelDir, Version = "", Texts = "";
            public bool Builtin;
            // Keys an installed pack lacked, filled from the plug-in's own texts.
            public int FromCore;
            public readonly List<string> StopWords = new List<string>();
            public readonly List<KeyValuePair<string, string>> Fold = new List<KeyValuePair<string, string>>();
            public readonly Dictionary<string, string> S = new Dictionary<string, string>();
        }

        public static List<Pack> Packs = new List<Pack>();
        public static ConfigEntry<string> Setting;

        static Pack _ui, _en;
        static int _version;

        public static void Bind(ConfigFile cfg)
        {
            Setting = cfg.Bind("0. Язык (Language)", "Язык", "auto",
                "auto — как в игре, ru — русский, en — English, or an installed pack's code. Switches at once. / Меняется сразу.");
            Setting.SettingChanged += (s, e) => Check();
            Check();
        }

        /// <summary>
        /// Reads the built-in texts and the packs found in the plug-ins folder (by default the
        /// parent of Galdr's own folder), then picks the interface language again.
        /// </summary>
        public static void Load(string pluginsDir = null)
        {
            var core = new List<Pack>();
            var asm = typeof(Lang).Assembly;
            const string pre = "Galdr.Texts.";
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (!res.StartsWith(pre, StringComparison.Ordinal) || !res.EndsWith(".txt", StringComparison.Ordinal)) continue;
                var p = new Pack { Code = res.Substring(pre.Length, res.Length - pre.Length - 4).ToLowerInvariant(), Builtin = true };
                using (var r = new StreamReader(asm.GetManifestResourceStream(res)))
                    foreach (var kv in Parse(r.ReadToEnd().Split('\n'))) p.S[kv.Key] = kv.Value;
                p.Version = p.Texts = Plugin.Version;
                p.Title = p.S.TryGetValue("lang.title", out string t) ? t : p.Code.ToUpperInvariant();
                core.Add(p);
            }
            var packs = new List<Pack>();
            try
            {
                pluginsDir = pluginsDir ?? Path.GetDirectoryName(Plugin.PluginDir);
                var dirs = Directory.GetDirectories(pluginsDir);
                Array.Sort(dirs, StringComparer.Ordinal);
                foreach (string d in dirs)
                {
                    if (Path.GetFileName(d).IndexOf("Galdr_Voice", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try
                    {
                        var p = ReadPack(d);
                        if (packs.Exists(x => x.Code == p.Code)) continue;
                        var from = core.Find(x => x.Code == p.Code) ?? core.Find(x => x.Code == "en");
                        if (from != null)
                            foreach (var kv in from.S)
                                if (!p.S.ContainsKey(kv.Key)) { p.S[kv.Key] = kv.Value; p.FromCore++; }
                        packs.Add(p);
                    }
                    catch (Exception e) { Plugin.Log?.LogWarning("Language pack " + d + ": " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Language packs: " + e.Message); }
            // A built-in language shows up only where no installed pack has the same code.
            foreach (var p in core) if (!packs.Exists(x => x.Code == p.Code)) packs.Add(p);
            Packs = packs;
            _en = Find("en");
            _ui = null;
            Check();
            var names = new List<string>();
            foreach (var p in packs)
                names.Add(p.Code + (p.Builtin ? " built-in" : " " + p.Version + " +" + p.FromCore) + (p.ModelDir != null ? " [model]" : ""));
            Plugin.Log?.LogInfo("Language packs: " + (names.Count == 0 ? "none" : string.Join(", ", names.ToArray())));
        }

        /// <summary>
        /// One pack folder: lang.txt (code, title, version, texts = the Galdr version its texts
        /// were written for), texts.txt (key = text, also starter.&lt;element&gt; lists),
        /// stopwords.txt (comma or line separated), fold.txt (from = to, applied in order) and a
        /// speech model in a sub-folder (any folder with am/). Every file may be missing.
        /// </summary>
        public static Pack ReadPack(string dir)
        {
            var info = new Dictionary<string, string>();
            foreach (var kv in ReadFile(dir, "lang.txt")) info[kv.Key.ToLowerInvariant()] = kv.Value;
            string name = Path.GetFileName(dir.TrimEnd('\\', '/'));
            int i = name.IndexOf("Galdr_Voice", StringComparison.OrdinalIgnoreCase);
            var p = new Pack();
            p.Code = (info.TryGetValue("code", out string c) ? c : i >= 0 ? name.Substring(i + 11) : name).Trim().ToLowerInvariant();
            p.Title = info.TryGetValue("title", out string t) ? t : p.Code.ToUpperInvariant();
            if (info.TryGetValue("version", out string v)) p.Version = v;
            if (info.TryGetValue("texts", out string tx)) p.Texts = tx;
            foreach (var kv in ReadFile(dir, "texts.txt")) p.S[kv.Key] = kv.Value;
            p.Fold.AddRange(ReadFile(dir, "fold.txt"));
            string sw = Path.Combine(dir, "stopwords.txt");
            if (File.Exists(sw))
                foreach (string line in File.ReadAllLines(sw))
                    if (!line.TrimStart().StartsWith("#"))
                        foreach (string w in line.Split(','))
                            if (w.Trim().Length > 0) p.StopWords.Add(w.Trim());
            var subs = Directory.GetDirectories(dir);
            Array.Sort(subs, StringComparer.Ordinal);
            foreach (string s in subs) if (IsModel(s)) { p.ModelDir = s; break; }
            return p;
        }

        static List<KeyValuePair<string, string>> ReadFile(string dir, string file)
        {
            string f = Path.Combine(dir, file);
            return File.Exists(f) ? Parse(File.ReadAllLines(f)) : new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// "key = text" lines, in file order. Blank lines, lines starting with # and lines without
        /// = are skipped; the text starts one space after =, and \n in it stands for a new line.
        /// </summary>
        public static List<KeyValuePair<string, string>> Parse(IEnumerable<string> lines)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (string raw in lines)
            {
                string line = raw.TrimStart().TrimEnd('\r');
                int eq = line.IndexOf('=');
                if (line.Length == 0 || line[0] == '#' || eq <= 0) continue;
                // One space after = belongs to the layout; further leading spaces are the text's.
                string text = line.Substring(eq + 1);
                if (text.StartsWith(" ")) text = text.Substring(1);
                list.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), text.Replace("\\n", "\n")));
            }
            return list;
        }

        public static Pack Find(string code)
        {
            foreach (var p in Packs) if (p.Code == code) return p;
            return null;
        }

        // A speech model is a folder with am/ in it.
        public static bool IsModel(string dir)
        {
            try { return !string.IsNullOrEmpty(dir) && Directory.Exists(Path.Combine(dir, "am")); }
            catch { return false; }
        }

        /// <summary>An installed pack whose texts are for an older Galdr (or say no version).</summary>
        public static bool Outdated(Pack p)
        {
            if (p == null || p.Builtin) return false;
            return !System.Version.TryParse(p.Texts.Length > 0 ? p.Texts : p.Version, out var v)
                || v < System.Version.Parse(Plugin.Version);
        }

        /// <summary>The pack of the interface language.</summary>
        public static Pack Ui { get { Check(); return _ui; } }

        /// <summary>Raised whenever the interface language changes; the windows rebuild on it.</summary>
        public static int Version { get { Check(); return _version; } }

        // The code the setting asks for. Read again on every check, so a change of the game's
        // language follows in auto.
        static string Want()
        {
            string s = Setting?.Value?.Trim().ToLowerInvariant() ?? "auto";
            if (s == "ru" || s == "russian" || s == "рус" || s == "русский") return "ru";
            if (s == "en" || s == "english" || s == "eng") return "en";
            if (s.Length > 0 && s != "auto") return s;
            string l = "";
            // Any exception, or a localization not up yet, leaves the language empty: English.
            try { l = Localization.instance?.GetSelectedLanguage() ?? ""; }
            catch { }
            if (l == "Russian" || l == "Ukrainian" || l == "Belarusian") return "ru";
            foreach (var p in Packs)
                if (l.Length > 0 && string.Equals(p.Title, l, StringComparison.OrdinalIgnoreCase)) return p.Code;
            return "en";
        }

        static void Check()
        {
            string want = Want();
            if (_ui != null && _ui.Code == want) return;
            var p = Find(want) ?? _en ?? (Packs.Count > 0 ? Packs[0] : null);
            if (p == _ui) return;
            _ui = p;
            _version++;
        }

        /// <summary>Включён английский (any interface language but Russian).</summary>
        public static bool IsEn => (_ui != null ? _ui.Code : Want()) != "ru";

        public static string T(string ru, string en) => IsEn ? en : ru;

        /// <summary>The text of a key in the interface language, else in English, else the key.</summary>
        public static string T(string key)
        {
            if (key == null) return "";
            return Get(key, out string s) ? s : key;
        }

        static bool Get(string key, out string s)
        {
            s = null;
            return (_ui != null && _ui.S.TryGetValue(key, out s)) || (_en != null && _en.S.TryGetValue(key, out s));
        }

        public static bool Has(string key) => key != null && Get(key, out _);

        /// <summary>T(key) with {0}.. filled in; a text that does not format comes back as it is.</summary>
        public static string F(string key, params object[] args)
        {
            string t = T(key);
            try { return string.Format(CultureInfo.InvariantCulture, t, args); }
            catch { return t; }
        }

        /// <summary>The form of a plural entry ("one|many" or "one|few|many") for n.</summary>
        public static string Plural(int n, string key)
        {
            string[] f = T(key).Split('|');
            n = Math.Abs(n);
            int i;
            if (f.Length >= 3)
                i = n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? 1 : 2;
            else
                i = n == 1 ? 0 : 1;
            return f[Math.Min(i, f.Length - 1)];
        }

        /// <summary>How a heard or bound word is shown.</summary>
        public static string Word(string w) => Has("fmt.word") ? F("fmt.word", w) : "«" + w + "»";
    }

    /// <summary>Текст, который переключается вместе с языком, пока жив объект.</summary>
    public sealed class Tx
    {
        public readonly string Ru, En, Key;

        public Tx(string ru, string en)
        {
            Ru = ru; En = en;
        }

        public Tx(string key)
        {
            Key = key;
        }

        /// <summary>
        /// The language is checked on every conversion, so the text follows the interface language
        /// without keeping any state.
        /// </summary>
        public override string ToString() => Key != null ? Lang.T(Key) : Lang.IsEn ? En : Ru;

        /// <summary>
        /// A null Tx converts to a null string instead of throwing.
        /// </summary>
        public static implicit operator string(Tx t) => t?.ToString();
    }
}
