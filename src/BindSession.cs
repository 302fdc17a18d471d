/*
 * Collects three heard samples of a spell's word, checks them, and writes them into the player's
 * spell data. AddSample keeps the first usable text from each hearing and runs Validate once the
 * third arrives. Validate sets either Error or Valid, and Save only writes when Valid is set.
 * Reset clears the samples and state but keeps Name.
 */
using System.Collections.Generic;

namespace Galdr
{
    /// The binding ritual: three spoken samples of the spell's word, checked
    /// for consistency and clashes before they are saved.
    public class BindSession
    {
        public const int Needed = 3;

        public readonly SpellDef Spell;
        public readonly List<string> Samples = new List<string>();
        public string Name = "";
        /// <summary>
        /// Holds a localized message for the last problem, or null when there is none.
        /// </summary>
        public string Error;
        /// <summary>
        /// Set only by Validate and cleared by Reset, and Save refuses to write without it.
        /// </summary>
        public bool Valid;

        public BindSession(SpellDef spell) => Spell = spell;

        public void Reset()
        {
            Samples.Clear();
            Error = null;
            Valid = false;
        }

        /// A sample is the first of the heard texts that normalizes to
        /// something.
        public void AddSample(string[] texts)
        {
            // Samples past the third are ignored until Reset.
            if (Samples.Count >= Needed) return;
            string best = null;
            foreach (var t in texts)
                if (WordMatcher.Normalize(t).Length > 0) { best = t; break; }
            // Error is set but no sample is counted, so the player can simply try again.
            if (best == null) { Error = Lang.T("bindsession.didn_t_catch_that"); return; }
            Samples.Add(best);
            Error = null;
            if (Samples.Count >= Needed) Validate();
        }

        void Validate()
        {
            // Each check stops at the first failure with Valid false, and the three samples stay,
            // so the caller must Reset before trying again.
            Valid = false;
            // Forms are deduplicated, so three identical samples give one form and the pairwise
            // check below compares nothing.
            var forms = Forms();
            foreach (var f in forms)
                if (f.Length < 3) { Error = Lang.T("bindsession.too_short_3_letters_at"); return; }
            float consistency = GaldrConfig.BindConsistency.Value;
            // Every pair of distinct forms must be at least as similar as the configured
            // consistency value.
            for (int i = 0; i < forms.Count; i++)
                for (int j = i + 1; j < forms.Count; j++)
                    if (WordMatcher.Similarity(forms[i], forms[j]) < consistency)
                    { Error = Lang.F("bindsession.differs", forms[i], forms[j]); return; }
            var stop = GaldrConfig.StopWordSet();
            foreach (var f in forms)
                if (stop.Contains(f)) { Error = Lang.F("bindsession.too_common", f); return; }
            float floor = GaldrConfig.BindConflict.Value;
            foreach (var s in Progression.BoundSpells())
            {
                // The spell being bound is skipped so that rebinding it does not clash with its
                // own old forms.
                if (s.id == Spell.Id) continue;
                if (WordMatcher.ScoreAgainst(forms, s.Forms) >= floor)
                {
                    var def = SpellDefs.Get(s.id);
                    // Names the clashing spell by its saved word, then by its definition's name,
                    // then by its id.
                    string named = s.Word.Length > 0 ? s.Word : def != null ? def.Name : s.id;
                    Error = Lang.F("bindsession.close_to", named);
                    return;
                }
            }
            Valid = true;
        }

        List<string> Forms()
        {
            var forms = new List<string>();
            foreach (var s in Samples)
            {
                string n = WordMatcher.Normalize(s);
                if (n.Length > 0 && !forms.Contains(n)) forms.Add(n);
            }
            return forms;
        }

        public bool Save()
        {
            if (!Valid) return false;
            var st = MagicController.Instance.Data.Get(Spell.Id, true);
            st.SetForms(Forms());
            var txt = (Name ?? "").Trim();
            // The word stored for the current voice language is the trimmed Name if one is given,
            // otherwise the first raw sample.
            st.SetWord(VoiceLang.Current, txt.Length > 0 ? txt : Samples[0]);
            // Marks the data changed after the forms and the word are written.
            MagicController.Instance.MarkDirty();
            Progression.AutoAdd(Spell);
            Stats.OnWord(Spell.Id, 5);
            return true;
        }
    }
}
