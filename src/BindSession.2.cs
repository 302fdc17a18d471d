/*
 * Collects speech-recognition samples of a single word for one spell, then checks them before
 * binding. Each sample is the first usable recognition variant. After three samples, their
 * distinct normalized forms must pass four checks in order: length, consistency with each other,
 * not a stop word, and no clash with another bound spell. The first failure sets a localized
 * Error. Save succeeds only after every check passed. It writes the forms and a display name into
 * the spell's state and marks the controller's data dirty. Reset clears everything except Name so
 * the player can start over.
 */
using System.Collections.Generic;

namespace Galdr
{
    /// <summary>Сеанс привязки заклинания: собрать пробы, проверить, сохранить.</summary>
    public class BindSession
    {
        /// <summary>
        /// Validation runs as soon as this many samples exist. After that, AddSample ignores
        /// further input, so a failed binding needs Reset before new samples count.
        /// </summary>
        public const int Needed = 3;

        public readonly SpellDef Spell;
        public string Error;
        public bool Valid;
        public string Name = "";
        public readonly List<string> Samples = new List<string>();

        public BindSession(SpellDef spell)
        {
            Spell = spell;
            // Rebinding a spell that already has a custom name keeps that name as the starting
            // value.
            var ss = Progression.State(spell);
            if (ss != null && !string.IsNullOrEmpty(ss.name)) Name = ss.name;
        }

        public void Reset()
        {
            Samples.Clear();
            Error = null;
            Valid = false;
        }

        /// <summary>Принять пробу: варианты слова от распознавания речи, берётся первый непустой.</summary>
        public void AddSample(string[] texts)
        {
            // Extra samples are dropped once the quota is met, even when validation failed.
            if (Samples.Count >= Needed) return;
            string sample = null;
            foreach (string t in texts)
            {
                // The raw text is stored, not its normalized form. Forms() normalizes again later,
                // so empty variants are skipped here and never reach the stored list.
                if (WordMatcher.Normalize(t).Length > 0) { sample = t; break; }
            }
            if (sample == null) { Error = Lang.T("Не расслышал", "Didn't catch that"); return; }
            Samples.Add(sample);
            Error = null;
            // Validation runs on the sample that fills the quota.
            if (Samples.Count >= Needed) Validate();
        }

        private void Validate()
        {
            Valid = false;
            // Forms are de-duplicated. Three identical samples give one form, so the pairwise
            // consistency loop compares nothing.
            List<string> forms = Forms();
            foreach (string f in forms)
            {
                if (f.Length < 3) { Error = Lang.T("Слишком коротко — от 3 букв", "Too short — 3 letters at least"); return; }
            }

            float consistency = GaldrConfig.BindConsistency.Value;
            // With three distinct forms the pairs checked are (0,1), (0,2) and (1,2). Any pair
            // below the threshold rejects the whole set.
            for (int i = 0; i < forms.Count; i++)
            {
                for (int j = i + 1; j < forms.Count; j++)
                {
                    if (WordMatcher.Similarity(forms[i], forms[j]) < consistency)
                    {
                        Error = Lang.T("Звучит по-разному: «", "Sounds different each time: «") + forms[i] + "» / «" + forms[j] + "»";
                        return;
                    }
                }
            }

            HashSet<string> stopWords = GaldrConfig.StopWordSet();
            foreach (string f in forms)
            {
                if (stopWords.Contains(f)) { Error = "«" + f + Lang.T("» — слишком обычное слово", "» is too common a word"); return; }
            }

            float conflict = GaldrConfig.BindConflict.Value;
            foreach (SpellState other in Progression.BoundSpells())
            {
                // The spell's own earlier forms are skipped, so rebinding to the same word does
                // not conflict with itself.
                if (other.id == Spell.Id) continue;
                if (WordMatcher.ScoreAgainst(forms, other.forms) >= conflict)
                {
                    SpellDef def = SpellDefs.Get(other.id);
                    // The name shown falls back from the custom name, to the definition's name, to
                    // the raw id.
                    string otherName = !string.IsNullOrEmpty(other.name) ? other.name : def != null ? def.Name : other.id;
                    Error = Lang.T("Похоже на «", "Too close to «") + otherName + "»";
                    return;
                }
            }
            Valid = true;
        }

        /// <summary>
        /// Keeps first-seen order, drops empty normalizations and duplicates.
        /// </summary>
        private List<string> Forms()
        {
            var forms = new List<string>();
            foreach (string s in Samples)
            {
                string n = WordMatcher.Normalize(s);
                if (n.Length > 0 && !forms.Contains(n)) forms.Add(n);
            }
            return forms;
        }

        public bool Save()
        {
            if (!Valid) return false;
            SpellState ss = MagicController.Instance.Data.Get(Spell.Id, true);
            ss.forms = Forms();
            string n = (Name ?? "").Trim();
            // If no name was entered, the raw first sample is used, not its normalized form.
            ss.name = n.Length > 0 ? n : Samples[0];
            MagicController.Instance.MarkDirty();
            return true;
        }
    }
}
