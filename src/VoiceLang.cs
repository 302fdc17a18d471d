using System;
using System.Collections.Generic;
using System.IO;

namespace Galdr
{
    // Which speech models are installed, one per language, and which one to listen with.
    public static class VoiceLang
    {
        /// <summary>
        /// Code of the language being listened for. It selects the pack used for stop words and
        /// folding.
        /// </summary>
        public static string Current = "";

        // A language's display name, or its code when no pack describes it.
        public static string Title(string code)
        {
            var p = Lang.Find(code);
            return p != null ? p.Title : (code ?? "").ToUpperInvariant();
        }

        static Dictionary<string, string> _found;

        // code → directory, for what is actually installed.
        public static Dictionary<string, string> Found()
        {
            // Scanned once, on first use. Call Rescan after models are added or the path changes.
            if (_found == null) Rescan();
            return _found;
        }

        public static void Rescan()
        {
            var found = new Dictionary<string, string>();
            try
            {
                // One per language, under that code.
                foreach (var p in Lang.Packs)
                    if (p.ModelDir != null && !found.ContainsKey(p.Code)) found[p.Code] = p.ModelDir;

                // The configured model path, with the language worked out from its folder name.
                var extra = GaldrConfig.ModelPath.Value;
                // Assigned rather than added, so the configured path replaces a pack's model for
                // the same language.
                if (!string.IsNullOrEmpty(extra) && Lang.IsModel(extra))
                    found[Detect(extra)] = extra;

                string bare = Path.Combine(Plugin.PluginDir, "model");
                // A bare "model" folder is taken as Russian, and only when no Russian model is
                // already known.
                if (Lang.IsModel(bare) && !found.ContainsKey("ru")) found["ru"] = bare;
            }
            catch (Exception e)
            {
                // Whatever was found before the error is still kept.
                Plugin.Log.LogWarning("Speech models: " + e.Message);
            }
            _found = found;

            var names = new List<string>();
            foreach (var kv in found) names.Add(kv.Key + " = " + kv.Value);
            Plugin.Log.LogInfo("Speech models: " + (names.Count == 0 ? "none" : string.Join(" | ", names.ToArray())));
        }

        // A model's language is in its own folder name — "vosk-model-small-en-us-0.15",
        // "vosk-model-ru". Otherwise it falls back on the interface language, or Russian.
        static string Detect(string dir)
        {
            string name = Path.GetFileName(dir.TrimEnd('\\', '/')).ToLowerInvariant();
            foreach (var p in Lang.Packs)
                if (name.Contains("-" + p.Code) || name.Contains("_" + p.Code)) return p.Code;
            var ui = Lang.Ui;
            return ui != null ? ui.Code : "ru";
        }

        public static bool NoneInstalled { get { return Found().Count == 0; } }

        public static List<string> Codes()
        {
            var list = new List<string>(Found().Keys);
            // Sorted so that the fallback in Choose is the same every time.
            list.Sort(StringComparer.Ordinal);
            return list;
        }

        // The language to listen for: the configured one when its model is actually there,
        // otherwise the interface language if that has one, otherwise whatever exists.
        public static string Choose()
        {
            var found = Found();
            var want = (GaldrConfig.VoiceLanguage.Value ?? "auto").Trim().ToLowerInvariant();
            if (want != "auto" && found.ContainsKey(want)) return want;

            var ui = Lang.Ui;
            if (ui != null && found.ContainsKey(ui.Code)) return ui.Code;
            var any = Codes();
            if (any.Count > 0) return any[0];
            // This may return a code with no model installed; Missing reports that case.
            return ui != null ? ui.Code : want;
        }

        public static string ModelDir(string code)
        {
            if (code != null && Found().TryGetValue(code, out string dir)) return dir;
            return null;
        }

        // What is shown when nothing at all is there to listen with.
        public static string NoneMessage() { return Lang.T("voice.none_installed"); }

        // What is said when the chosen language has no model.
        public static string Missing(string code)
        {
            return NoneInstalled ? NoneMessage()
                                 : Lang.F("voice.no_model", Title(code), (code ?? "").ToUpperInvariant());
        }

        // ---- The rules a language might need, found in its own file ----

        static Lang.Pack VoicePack { get { return Lang.Find(VoiceLang.Current); } }

        // Filler words, from the voice pack of the language being listened for, with the
        // player's own additions on top.
        public static IEnumerable<string> StopWords()
        {
            var p = VoicePack;
            if (p != null) foreach (var w in p.StopWords) yield return w;
            var extra = GaldrConfig.ExtraStopWords != null ? GaldrConfig.ExtraStopWords.Value : "";
            if (!string.IsNullOrEmpty(extra))
                foreach (var w in extra.Split(','))
                    yield return w;
        }

        // The voice pack's character replacements, applied to every word compared.
        public static string Fold(string s)
        {
            var p = VoicePack;
            if (p == null || p.Fold.Count == 0 || string.IsNullOrEmpty(s)) return s;
            // Replacements run in pack order, each on the result of the one before. Empty keys are
            // skipped because string.Replace rejects an empty search string.
            foreach (var kv in p.Fold)
                if (kv.Key.Length > 0) s = s.Replace(kv.Key, kv.Value);
            return s;
        }
    }
}
