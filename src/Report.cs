/*
 * Builds a plain-text report of "name: value" lines from the plugin, game, config, language packs,
 * recognition engine, spell loadout and heard-speech log. Copy builds the report, puts it on the
 * system clipboard and logs it. Copy returns false if anything throws along the way.
 */
using System.Text;
using BepInEx.Configuration;

namespace Galdr;

/// <summary>
/// A compact analysis header to paste with an issue or a question: versions, language
/// packs, the active loadout and what each spoken line produced — so a misunderstanding
/// can be traced to a specific miss. Copied to the clipboard.
/// </summary>
public static class Report
{
    public static string Build()
    {
        var sb = new StringBuilder();
        // Local time, to the minute.
        sb.Append("Galdr report ").Append(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append('\n');
        Line(sb, "Galdr", Plugin.Version);
        // Safe turns an exception from a lookup into "? (TypeName)" instead of aborting the whole
        // report.
        Line(sb, "Game", Safe(() => Version.CurrentVersion.ToString()));
        Line(sb, "UI language", Safe(() => Lang.Ui != null ? Lang.Ui.Code : "-"));
        Line(sb, "Statistics", Stats.Status + "; game counters " + Stats.SessionStatus + "; since last send: " + Stats.Counters);

        var packInfo = new System.Collections.Generic.List<string>();
        // Each pack entry gives its code, then "built-in", its version or "?", then its text
        // count. Non-built-in packs with mod texts add "(+N from mod)". A model folder name, if
        // there is one, comes last in brackets.
        foreach (var p in Lang.Packs)
            packInfo.Add(p.Code + " " + (p.Builtin ? "built-in" : (p.Version.Length > 0 ? p.Version : "?"))
                + " texts " + (p.Texts.Length > 0 ? p.Texts : "?")
                + (!p.Builtin && p.FromCore > 0 ? " (+" + p.FromCore + " from mod)" : "")
                + (p.ModelDir != null ? " [" + System.IO.Path.GetFileName(p.ModelDir) + "]" : ""));
        Line(sb, "Packs", packInfo.Count == 0 ? "none" : string.Join(", ", packInfo));

        var engine = VoiceEngine.Instance;
        Line(sb, "Voice language", VoiceLang.Current);
        // The engine state is checked in order: no engine means off, then ready, then loading;
        // otherwise it is an error with its message or "?".
        Line(sb, "Recognition", engine == null ? "off" : engine.Ready ? "ready"
            : engine.Loading ? "loading" : "error: " + (engine.Error ?? "?"));
        if (engine != null && engine.MicError != null) Line(sb, "Mic error", engine.MicError);
        Line(sb, "Microphones", Safe(() => string.Join(" | ", VoiceEngine.Devices().ToArray())));
        Line(sb, "Mic setting", string.IsNullOrEmpty(GaldrConfig.MicDevice.Value) ? "default" : GaldrConfig.MicDevice.Value);
        Line(sb, "Mic level now", engine != null ? engine.MicLevel.ToString("0.000") : "-");
        Line(sb, "Listen mode", GaldrConfig.ListenMode.Value + " (" + GaldrConfig.CastKey.Value + ")");
        Line(sb, "Thresholds", "match " + GaldrConfig.MatchThreshold.Value.ToString("0.00")
            + ", instant " + GaldrConfig.InstantThreshold.Value.ToString("0.00")
            + ", gate " + GaldrConfig.NoiseGate.Value.ToString("0.000"));
        Line(sb, "Options", "quick " + On(GaldrConfig.QuickCast) + ", learn " + On(GaldrConfig.LearnWords)
            + ", suggest " + On(GaldrConfig.SuggestWords) + ", loudness " + On(GaldrConfig.Loudness)
            + ", misfires " + (GaldrConfig.Misfires.Value > 0.5f ? "on" : "off"));

        var loadout = new System.Collections.Generic.List<string>();
        foreach (var s in Progression.ActiveSpells())
            if (s != null) loadout.Add(s.id + (s.HasWord ? " \"" + s.Word + "\" (" + s.Forms.Count + ")" : " -"));
        Line(sb, "Loadout", loadout.Count == 0 ? "empty" : string.Join(", ", loadout));
        Line(sb, "Players", Safe(() => VersionCheck.Others()));

        sb.Append("Heard:\n");
        // An empty log still gets one "-" line, so the section is never blank.
        if (VoiceHelp.Log.Count == 0) sb.Append("  -\n");
        // Tags removes anything in angle brackets, so the pasted lines are plain text.
        foreach (var line in VoiceHelp.Log) sb.Append("  ").Append(Tags.Replace(line, "")).Append('\n');
        return sb.ToString();
    }

    private static void Line(StringBuilder sb, string name, string value)
    {
        // A null value prints as "-".
        sb.Append(name).Append(": ").Append(value ?? "-").Append('\n');
    }

    /// <summary>
    /// A missing config entry reads as off.
    /// </summary>
    private static string On(ConfigEntry<bool> e) { return e != null && e.Value ? "on" : "off"; }

    private static string Safe(System.Func<string> f)
    {
        try { return f(); } catch (System.Exception e) { return "? (" + e.GetType().Name + ")"; }
    }

    /// <summary>Copies the report to the clipboard; also written to the console log.</summary>
    public static bool Copy()
    {
        try
        {
            var text = Build();
            // Exceptions from Build or from setting the clipboard both land in the catch and are
            // reported as a warning.
            UnityEngine.GUIUtility.systemCopyBuffer = text;
            Plugin.Log.LogInfo("Report copied:\n" + text);
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Report: " + e.Message);
            return false;
        }
    }

    private static readonly System.Text.RegularExpressions.Regex Tags =
        new System.Text.RegularExpressions.Regex("<[^>]+>");
}
