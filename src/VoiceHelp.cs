using System;
using System.Collections.Generic;
using UnityEngine;

namespace Galdr
{
    // Recovery from a word the recogniser hears as something else: learning a clear
    // near-miss as a new form of the spell, and offering a form the recogniser keeps
    // missing to the player for confirmation.
    public static class VoiceHelp
    {
        /// <summary>
        /// A learned form is refused once a spell has this many. A confirmed suggestion ignores
        /// this cap, but the hard limit of 16 in TryAdd still applies.
        /// </summary>
        public const int MaxForms = 12;

        // ---- Remembering a near-miss ----

        static SpellState _missSpell;
        /// <summary>
        /// The last near-miss heard. A second, similar one for the same spell within 90 seconds
        /// turns it into a suggestion.
        /// </summary>
        static string _missHeard;
        static int _missCount;
        static float _missAt;

        // Found twice running, for the same spell and the same way of saying it. It is
        // offered to the player; a yes makes it one of the spell's forms.
        public static readonly List<Suggestion> Suggestions = new List<Suggestion>();

        // The last things heard, newest first.
        public static readonly List<string> Log = new List<string>();

        // A form that matched clearly but not exactly is added to the spell's forms.
        public static void Learn(WordMatcher.Result m)
        {
            if (!GaldrConfig.LearnWords.Value || m.Spell == null || string.IsNullOrEmpty(m.Heard)) return;
            // A score of 0.97 or more is as good as an existing form, so there is nothing new to
            // learn.
            if (m.Score >= 0.97f) return;
            // With a threshold of 0.70, only scores from 0.73 up to just under 0.97 are learned.
            if (m.Score < GaldrConfig.MatchThreshold.Value + 0.03f) return;
            if (m.Score - m.Second < 0.12f) return;               // clear no one by a hair

            var forms = m.Spell.Forms;
            if (forms == null || forms.Count == 0) return;

            // The heard word must still be close to the spell's first forms.
            var probe = forms.GetRange(0, Mathf.Min(3, forms.Count));
            // Keeps learned forms from drifting away from the spell. With a threshold of 0.70, the
            // heard word must score at least 0.65 against the first three forms.
            if (WordMatcher.ScoreAgainst(new List<string> { m.Heard }, probe)
                < GaldrConfig.MatchThreshold.Value - 0.05f) return;

            if (TryAdd(m.Spell, m.Heard, false))
                Plugin.Log.LogInfo("Voice: learned a new form for " + m.Spell.id);
        }

        public static bool TryAdd(SpellState s, string heard, bool force)
        {
            // Words under three characters are never added.
            if (s == null || string.IsNullOrEmpty(heard) || heard.Length < 3) return false;
            var cur = s.Forms;
            if (cur == null) return false;

            // Already one of this spell's forms: nothing to learn from hearing it again.
            if (cur.Contains(heard)) return false;

            // force lets a confirmed suggestion go past MaxForms.
            if (!force && cur.Count >= MaxForms) return false;

            var candidate = new List<string> { heard };
            foreach (var o in Progression.BoundSpells())
            {
                // The spell itself is skipped by reference, so its own forms never block a new
                // one.
                if (ReferenceEquals(o, s) || o.Forms == null || o.Forms.Count == 0) continue;
                // Never a word that is too close to another bound spell's forms.
                if (WordMatcher.ScoreAgainst(candidate, o.Forms)
                    >= GaldrConfig.BindConflict.Value) return false;
            }

            // A new list is built and handed to SetForms rather than editing the current list in
            // place.
            var news = new List<string>(cur) { heard };
            // The first three forms are kept; the oldest learned one after them makes room.
            while (news.Count > 16) news.RemoveAt(Mathf.Min(3, news.Count - 1));
            s.SetForms(news);
            // Reached only when the forms really changed, so a rejected word marks nothing.
            if (MagicController.Instance != null) MagicController.Instance.MarkDirty();
            return true;
        }

        // ---- A form the recogniser keeps dropping ----

        static SpellState _ask;
        static string _askHeard;
        static float _askUntil;

        public class Suggestion { public SpellState Spell; public string Heard; public int Count; }

        // Bumped whenever the suggestions or the log change.
        public static int Changed;

        /// <summary>
        /// A pending question lapses by time alone; Tick then drops the stale reference.
        /// </summary>
        public static bool Asking => _ask != null && Time.time < _askUntil;

        public static void Reset()
        {
            // The near-miss memory is cleared too, so a miss from before the reset never pairs
            // with one after it.
            _ask = null; _missSpell = null; _missCount = 0;
            Log.Clear(); Suggestions.Clear(); Changed++;
        }

        public static void Miss(WordMatcher.Result m)
        {
            if (!GaldrConfig.SuggestWords.Value) return;
            if (m.Spell == null || string.IsNullOrEmpty(m.Heard) || m.Heard.Length < 3) return;

            // Only misses not far below the threshold count.
            if (m.Score < GaldrConfig.MatchThreshold.Value - 0.28f) return;

            // Only a second time of asking counts, and only the same way of saying it.
            bool same = ReferenceEquals(_missSpell, m.Spell) && Time.time - _missAt < 90f
                      && WordMatcher.Similarity(_missHeard, m.Heard) >= 0.7f;
            // Any of these starts the count again at 1: a different spell, a gap of 90 seconds or
            // more, or a word heard differently.
            _missCount = same ? _missCount + 1 : 1;
            _missSpell = m.Spell; _missHeard = m.Heard; _missAt = Time.time;
            if (_missCount < 2) return;

            var def = SpellDefs.Get(m.Spell.id);
            if (def == null) return;

            // A near repeat of a standing suggestion only raises its count; no new question is
            // asked.
            var existing = Suggestions.Find(x => ReferenceEquals(x.Spell, m.Spell)
                                                 && WordMatcher.Similarity(x.Heard, m.Heard) >= 0.85f);
            if (existing != null) { existing.Count++; Changed++; return; }

            // The newest goes first, and beyond three the oldest is dropped.
            Suggestions.Insert(0, new Suggestion
            {
                Spell = m.Spell,
                Heard = m.Heard,
                Count = _missCount
            });
            Stats.OnWord(m.Spell.id, 2);
            while (Suggestions.Count > 3) Suggestions.RemoveAt(Suggestions.Count - 1);
            Changed++;

            // Shown as a message and confirmable by voice or key.
            _ask = m.Spell; _askHeard = m.Heard; _askUntil = Time.time + 30f;
            // The prompt names the gamepad combination when a pad is in use, otherwise the
            // keyboard key.
            var keyName = Pad.Active
                ? Pad.Combo("JoyRStick")
                : SettingsWindow.KeyName(GaldrConfig.ConfirmKey.Value);
            Msg(Lang.F("suggest.ask", Lang.Word(m.Heard), def.Name, keyName));
        }

        public static void Accept(Suggestion sg)
        {
            if (sg == null) return;
            Suggestions.Remove(sg);
            Changed++;
            // The pending question is closed only when it is about this very suggestion.
            if (ReferenceEquals(_ask, sg.Spell) && _askHeard == sg.Heard) _ask = null;
            Stats.OnWord(sg.Spell.id, 3);
            var def = SpellDefs.Get(sg.Spell.id);
            if (def == null) return;
            // force lets a confirmed word go past MaxForms, but a clash with another bound spell
            // still refuses it.
            if (TryAdd(sg.Spell, sg.Heard, force: true))
                Msg(Lang.F("suggest.added", Lang.Word(sg.Heard), def.Name));
            else
                Msg(Lang.F("suggest.conflict", Lang.Word(sg.Heard)));
        }

        public static void Decline(Suggestion sg)
        {
            if (sg == null) return;
            Stats.OnWord(sg.Spell.id, 4);
            Suggestions.Remove(sg);
            Changed++;
            if (ReferenceEquals(_ask, sg.Spell) && _askHeard == sg.Heard) _ask = null;
        }

        // A spoken yes or no to the pending suggestion. Only the configured words count,
        // so nothing gets answered by accident.
        public static bool Answer(string[] texts)
        {
            if (!Asking || texts == null || texts.Length == 0) return false;
            // Only the first and most likely alternative is checked against the yes and no words.
            string said = WordMatcher.Normalize(texts[0]);

            if (IsOneOf(said, "suggest.yes_words")) { Accept(); return true; }
            if (IsOneOf(said, "suggest.no_words"))  { Decline(); return true; }
            return false;
        }

        static bool IsOneOf(string said, string key)
        {
            // An empty utterance never matches, even when a list entry normalises to empty.
            if (said.Length == 0) return false;
            // The lists are comma separated and normalised the same way as speech, so case,
            // punctuation and the pack's folding don't matter.
            foreach (var w in Lang.T(key).Split(new[] { ',' },
                StringSplitOptions.RemoveEmptyEntries))
                if (WordMatcher.Normalize(w) == said) return true;
            return false;
        }

        // "Again", said aloud.
        public static bool IsAgain(string said)
        {
            return IsOneOf(WordMatcher.Normalize(said ?? ""), "voice.again_words");
        }

        public static void Tick()
        {
            // Once expired, the reference is dropped so a late key press finds nothing to accept.
            if (!Asking) { _ask = null; return; }
            // No key confirmation while a window is open.
            if (MagicController.Instance != null && MagicController.Instance.UiOpen) return;

            // On a gamepad, the stick press counts only while the modifier is held.
            if (Input.GetKeyDown(GaldrConfig.ConfirmKey.Value)
                || (Pad.Modifier && Pad.Pressed("JoyRStick")))
                Accept();
        }

        static Suggestion Current()
        {
            // The pending suggestion may already have fallen out of the list of three, in which
            // case this finds nothing.
            return Suggestions.Find(x => ReferenceEquals(x.Spell, _ask) && x.Heard == _askHeard);
        }

        static void Accept()
        {
            var s = Current();
            if (s != null) Accept(s);
            // Cleared even when the suggestion is gone, so the question ends either way.
            _ask = null;
        }

        static void Decline()
        {
            var s = Current();
            if (s != null) Decline(s);
            _ask = null;
            // The declined message is shown even when no suggestion was found.
            Msg(Lang.T("suggest.declined"));
        }

        static void Msg(string t) { MagicController.Msg(t); }

        public static void Note(string heard, WordMatcher.Result m, string outcomeKey)
        {
            var def = m.Spell != null ? SpellDefs.Get(m.Spell.id) : null;
            // A failure in the statistics must not stop the line from being logged.
            try { Stats.OnVoice(m.Spell != null ? m.Spell.id : null, outcomeKey, m.Score); }
            catch { }
            // The score is shown as a whole percent, so 0.834 shows as 83.
            string target = def != null
                ? Lang.F("log.target", def.Name, Mathf.RoundToInt(m.Score * 100f))
                : Lang.T("log.nothing");
            string line = Lang.F("log.line", DateTime.Now.ToString("HH:mm:ss"),
                Lang.Word(heard), target, Lang.T(outcomeKey));
            // At most ten lines are kept, newest first.
            Log.Insert(0, line);
            while (Log.Count > 10) Log.RemoveAt(Log.Count - 1);
        }
    }
}
