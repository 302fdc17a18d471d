/*
 * Checks voice casting two ways. VoiceTests run whole scripts through Play.Run, where "say" speaks
 * a phrase into the microphone and the assertions read the output text or the saved config files.
 * VoiceRuleTests boot a host in this process and call WordMatcher, BindSession, VoiceHelp and
 * VoiceEngine directly. Static state such as VoiceEngine.Instance, MagicController.Instance and
 * Progression states outlives one host. For that reason each Boot clears the engine, and each test
 * sets the forms it relies on before it asserts. Every Boot is paired with "quit" in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace Galdr.Tests
{
    // Voice jobs played through the example: speech made by festival goes into the stand-in microphone.
    public class VoiceTests
    {
        /// <summary>
        /// Opens the window, picks Fire and leaves the window open for the next command.
        /// </summary>
        const string Fire = "key K tap; click Fire; click Choose; ";
        /// <summary>
        /// Push-to-talk: Mouse3 is held while the phrase in {0} is spoken.
        /// </summary>
        const string Hold = "key Mouse3 down; say {0}; key Mouse3 up; ";

        /// <summary>
        /// Said("fire ball", 3) gives three separate held utterances, one binding sample each.
        /// </summary>
        static string Said(string word, int times = 1) => string.Concat(Enumerable.Repeat(string.Format(Hold, word), times));

        // J9: three spoken samples bind a word in the rune tree; saved for the voice language, it then casts (on a partial).
        [Fact]
        public void BindSpokenWordThenCast()
        {
            // Keeps the game folder so the saved word file can be read after the run.
            string game = Play.NewGame();
            string o = Play.Run(Fire + "click Change word; " + Said("fire ball", 3) + "screen; click Save; key K tap; "
                + Said("fire ball") + "key K tap; click Voice & keys; screen", game);
            Assert.Contains("text: 3 / 3", o);
            // The spoken "fire ball" is matched as «fireball» with the space removed.
            Assert.Contains("damage: «fireball»", o);
            Assert.Contains("«fireball» → Firebolt 100% · cast", o);
            string save = File.ReadAllText(Path.Combine(game, "game/BepInEx/config/Galdr/Bjorn.txt"));
            // The saved line is id|language|Base64 of the UTF-8 word. The encoding is computed
            // here rather than written out.
            Assert.Contains("word=0_1|en|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("fireball")), save);
        }

        // J10: toggle mode, then staff mode; a cast spends the mana and starts the cooldown; "again"; an unknown word.
        [Fact]
        public void CastByVoiceInToggleAndStaffModes()
        {
            // In toggle mode Mouse3 taps start and stop listening. The second "fire" meets the 30
            // s cooldown set through args. "console galdr cd" clears it before staff mode.
            string o = Play.Run(Fire + "key K tap; config ListenMode=toggle; console devcommands; console galdr mana 10; key Mouse3 tap; "
                + "say fire; say fire; key Mouse3 tap; console galdr cd; config ListenMode=staff; equip Galdr_StaffFireball; wait 1; "
                + "say again; console galdr mana; say again; say banana", null, "Bjorn", "--set \"6. Spell 0_1/Cooldown=30\"");
            Assert.Contains("said \"fire\"\ndamage: «fire»", o);
            // Allows 10 to 29 s remaining on that cooldown.
            Assert.Matches(@"said ""fire""\nmessage: TopLeft: fire: [12]\d s", o);
            // The first "again" is refused for mana. The one after "console galdr mana" repeats
            // the cast (146).
            Assert.Contains("said \"again\"\nmessage: TopLeft: Not enough mana", o);
            Assert.Contains("said \"again\"\ndamage: «fire» — again", o);
            Assert.Contains("said \"banana\"\nmessage: TopLeft: «banana»?", o);
        }

        // J40: a word heard twice close to a spell is offered in a message and in the settings, with the heard log; added there.
        [Fact]
        public void MisheardWordSuggestedAndAdded()
        {
            // "fried" is heard twice. The second miss raises the suggestion, and Add accepts it in
            // the settings.
            string o = Play.Run(Fire + "key K tap; " + Said("fried", 2) + "key K tap; click Voice & keys; screen; click Add; screen");
            Assert.Contains("message: TopLeft: Misfire: «fried» was close, but not clear enough", o);
            Assert.Contains("Heard «fried» — did you mean Firebolt? Say «yes» or press Y to add the word.", o);
            Assert.Contains("text: «fried» → Firebolt  ×2", o);
            // Both hearings appear in the heard log as 60% misfires, each with a clock prefix.
            Assert.Matches(@"(text: [\d:]+  «fried» → Firebolt 60% · misfire\n){2}", o);
            Assert.Contains("message: TopLeft: «fried» now casts Firebolt too.", o);
        }

        // J41: while listening, the hand glows, the aim ring shows, a sound plays and the crosshair shows the word; the cast word floats.
        [Fact]
        public void ListeningFeedback()
        {
            // Four screens are taken: before holding, while holding, after the word and after
            // release.
            string o = Play.Run(Fire + "key K tap; screen; key Mouse3 down; wait 0.3; screen; say fire; screen; key Mouse3 up; wait 1; screen");
            // Each part starts at a "status: " dump. s[2] also holds what "say fire" printed
            // before the third screen, which is why the damage line is checked there.
            var s = o.Split("status: ");
            Assert.DoesNotContain("light: GaldrListenGlow", s[1]);
            foreach (var seen in new[] { "light: GaldrListenGlow", "ring: GaldrAimMarker", "sound: sfx_Potion_eitr_minor", "text: …" })
                Assert.Contains(seen, s[2]);
            Assert.Contains("damage: «fire»", s[2]);
            Assert.Contains("…  <color=#ED853D>→ Firebolt</color>", s[3]);
            Assert.DoesNotContain("GaldrListenGlow", s[4]);
            Assert.DoesNotContain("GaldrAimMarker", s[4]);
        }

        // J44: the microphones listed and switched in Settings, a second speech model found, the voice language switched.
        [Fact]
        public void MicrophonesAndVoiceLanguage()
        {
            // Copies the English model into a second folder, keeping its subfolders, so a second
            // language model can be found at the ru path.
            string game = Play.NewGame(), ru = Path.Combine(game, "vosk-model-small-ru"), from = Path.Combine(AppContext.BaseDirectory, "Galdr_VoiceEN", "model");
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(ru, Path.GetRelativePath(from, f));
                // Creates each subfolder before its file is copied.
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            string o = Play.Run("mics Stand-in Microphone;USB Headset; key K tap; click Voice & keys; click › near Microphone; click › near Microphone; "
                + "wait 1; screen; click › near Voice language; wait 2; screen", game, "Bjorn", "--set \"2. Voice/ModelPath=" + ru + "\"");
            // en comes from the plugin folder and ru from ModelPath, listed in that order.
            Assert.Contains("Speech models: en = " + Path.Combine(game, "game/BepInEx/plugins/Galdr_VoiceEN/model") + " | ru = " + ru, o);
            Assert.Contains("text: USB Headset", o);
            Assert.Contains("Microphone: USB Headset", o);
            // The chosen microphone is written to the plugin's config file.
            Assert.Contains("Microphone = USB Headset", File.ReadAllText(Path.Combine(game, "game/BepInEx/config/com.galdr.voicemagic.cfg")));
            Assert.Contains("text: Русский", o);
            Assert.Contains("Speech recognition ready (ru: " + ru + ")", o);
        }

        // J30: the settings' microphone test shows what was heard and what it would cast; calibration sets the noise gate.
        [Fact]
        public void MicrophoneTestAndCalibration()
        {
            // Listen is pressed once to start and once to stop. The first Calibrate runs in
            // silence; the second hears speech.
            string o = Play.Run(Fire + "click Voice & keys; click Listen; say fire; screen; click Listen; click Calibrate; wait 3.5; screen; "
                + "click Calibrate; say fire ball; wait 2; screen");
            Assert.Contains("text: Heard: «fire»", o);
            Assert.Contains("→ Firebolt 100%", o);
            Assert.Contains("text: The room is quiet: the noise gate is off.", o);
            // With speech present, calibration sets the gate to 80, while the quiet room left it
            // off.
            Assert.Contains("text: Done: the noise gate is set to 80.", o);
        }
    }

    // The rules under the voice, called as the plug-in calls them (the example run in this process).
    [Collection("InProcess")]
    public class VoiceRuleTests
    {
        /// <summary>
        /// Called once with a whole PCM buffer and its byte count in EnginePartialsThenFinal.
        /// </summary>
        [DllImport("winmm")] static extern void mic_feed(byte[] pcm, int bytes);

        /// <summary>
        /// Fire2 is unlocked in Boot and shows as Ignite in the messages checked below; Fire1 is
        /// Firebolt.
        /// </summary>
        static readonly SpellDef Fire1 = SpellDefs.Get(Element.Fire, 1), Fire2 = SpellDefs.Get(Element.Fire, 2);

        /// <summary>
        /// Picks Fire and unlocks Fire2, then polls Ready every 100 ms for at most 10 s. After that
        /// it returns even if the engine is not ready.
        /// </summary>
        static Example.Host Boot()
        {
            // The engine of an earlier game in this process shut down with it.
            VoiceEngine.Instance = null;
            var h = Play.Boot();
            foreach (var c in new[] { "key K", "click Fire", "click Choose", "key K" }) h.Run(c);
            MagicController.Instance.Data.Get(Fire2.Id, true).unlocked = true;
            for (int i = 0; i < 100 && !VoiceEngine.Instance.Ready; i++) Thread.Sleep(100);
            return h;
        }

        /// <summary>
        /// The state comes from Progression, so forms set here are what the matcher, BindSession
        /// and VoiceHelp see.
        /// </summary>
        static SpellState Forms(SpellDef d, params string[] forms)
        {
            var s = Progression.State(d);
            s.SetForms(forms.ToList());
            return s;
        }

        [Fact]
        public void MatcherScores()
        {
            var h = Boot();
            try
            {
                // Kitten and sitting differ by 3 edits over 7 letters, so the score is 1 − 3/7 ≈
                // 0.5714.
                Assert.Equal(1f - 3f / 7f, WordMatcher.Similarity("kitten", "sitting"), 4);
                Assert.Equal(0f, WordMatcher.Similarity("", "fire"));
                // Case, the hyphen and the "!" are dropped, and "Ph" becomes "f".
                Assert.Equal("firebolt", WordMatcher.Normalize("Phire-Bolt!"));
                // The whole phrase joined comes first, then every run of adjacent words, grouped
                // by starting word.
                Assert.Equal(new[] { "fireboltnow", "fire", "firebolt", "bolt", "boltnow", "now" }, WordMatcher.Candidates("fire bolt now"));
                SpellState a = Forms(Fire1, "fire"), b = Forms(Fire2, "fired");
                // Scores every heard alternative against every spell. The result keeps the best
                // spell, the alternative that won, and the next-best spell with its score.
                var r = WordMatcher.Best(new[] { "fired", "fire" }, new[] { a, b });
                Assert.Same(b, r.Spell);
                Assert.Equal(1f, r.Score);
                Assert.Same(a, r.Runner);
                Assert.Equal(0.97f, r.Second, 4);
                Assert.Equal("fired", r.Heard);
            }
            finally { h.Run("quit"); }
        }

        [Fact]
        public void BindSessionRefusals()
        {
            var h = Boot();
            try
            {
                // Fire1 holds three forms, so a new word near them is refused.
                var fire = Forms(Fire1, "fire", "fired", "fires");
                var s = new BindSession(Fire2);
                // Starts a fresh session and adds each sample as a one-alternative hearing, then
                // returns the session's error or null.
                string Bind(params string[] samples)
                {
                    s.Reset();
                    foreach (var t in samples) s.AddSample(new[] { t });
                    return s.Error;
                }
                Assert.Equal(Lang.T("bindsession.too_short_3_letters_at"), Bind("ax", "ax", "ax"));
                // The error names the first sample and the one that differs.
                Assert.Equal(Lang.F("bindsession.differs", "thunder", "banana"), Bind("thunder", "thunder", "banana"));
                Assert.Equal(Lang.F("bindsession.too_common", "hello"), Bind("hello", "hello", "hello"));
                Assert.Equal(Lang.F("bindsession.close_to", fire.Word), Bind("fires", "fires", "fires"));
                // A refused session does not save.
                Assert.False(s.Save());
                s.Reset();
                // A hearing with only punctuation or nothing in it counts as not caught.
                s.AddSample(new[] { "?!", "" });
                Assert.Equal(Lang.T("bindsession.didn_t_catch_that"), s.Error);
                // Case differences are folded. The saved forms keep one copy of each, and the
                // first becomes the name.
                Assert.Null(Bind("thunder", "thunders", "Thunder"));
                Assert.True(s.Save());
                var st = Progression.State(Fire2);
                Assert.Equal(new[] { "thunder", "thunders" }, st.FormsFor("en"));
                Assert.Equal("thunder", st.nameBy["en"]);
            }
            finally { h.Run("quit"); }
        }

        [Fact]
        public void VoiceHelpLearnsAndSuggests()
        {
            var h = Boot();
            try
            {
                Forms(Fire1, "fire");
                var st = Forms(Fire2, "thunder");
                VoiceHelp.Reset();
                WordMatcher.Result M(string heard, float score, float second = 0f) => new WordMatcher.Result { Spell = st, Heard = heard, Score = score, Second = second };
                VoiceHelp.Learn(M("thunders", 0.98f));
                VoiceHelp.Learn(M("thunders", 0.74f));
                VoiceHelp.Learn(M("thunders", 0.9f, 0.8f));
                VoiceHelp.Learn(M("banana", 0.9f));
                // None of the four hearings above adds a form. The next confident, unambiguous
                // "thunders" does.
                Assert.Equal(new[] { "thunder" }, st.Forms);
                VoiceHelp.Learn(M("thunders", 0.9f));
                Assert.Equal(new[] { "thunder", "thunders" }, st.Forms);

                // One miss gives no suggestion. A second miss of the same word gives one with
                // Count 2.
                VoiceHelp.Miss(M("tundra", 0.6f));
                Assert.Empty(VoiceHelp.Suggestions);
                VoiceHelp.Miss(M("tundra", 0.6f));
                Assert.Equal(2, Assert.Single(VoiceHelp.Suggestions).Count);
                // Y accepts the pending suggestion and adds the word to Fire2.
                string o = h.Run("key Y");
                Assert.Contains("Heard «tundra» — did you mean Ignite? Say «yes» or press Y to add the word.", o);
                Assert.Contains("«tundra» now casts Ignite too.", o);
                Assert.Contains("tundra", st.Forms);

                VoiceHelp.Miss(M("fired", 0.6f));
                VoiceHelp.Miss(M("fired", 0.6f));
                // "Yeah" answers yes. The following "yes" returns false because nothing is
                // pending.
                Assert.True(VoiceHelp.Answer(new[] { "Yeah" }));
                Assert.False(VoiceHelp.Answer(new[] { "yes" }));
                // The addition is refused because "fired" is too close to another spell's word, so
                // st is unchanged.
                Assert.Contains("«fired» is too close to another spell's word — not added.", h.Run("wait 0.1"));
                Assert.DoesNotContain("fired", st.Forms);
            }
            finally { h.Run("quit"); }
        }

        // Partial results while speech goes on, one final at the silence after it, and one (empty) more at the stop.
        [Fact]
        public void EnginePartialsThenFinal()
        {
            var h = Boot();
            try
            {
                var v = VoiceEngine.Instance;
                byte[] pcm = Example.Host.Speech("fire ball");
                v.StartListening();
                Thread.Sleep(500);
                mic_feed(pcm, pcm.Length);
                // Waits for the fed audio plus 2 s of silence; 64000 bytes gives 2000 + 2000 =
                // 4000 ms.
                Thread.Sleep(pcm.Length / 32 + 2000);
                v.StopListening();
                Thread.Sleep(500);
                var evs = new List<VoiceEvent>();
                while (v.TryDequeue(out var e)) evs.Add(e);
                // The first final must come after at least one partial, and every partial carries
                // text.
                int first = evs.FindIndex(e => !e.Partial);
                Assert.True(first > 0);
                Assert.All(evs.Take(first), e => Assert.NotEmpty(e.Texts[0]));
                Assert.Equal("fireball", WordMatcher.Normalize(evs[first].Texts[0]));
                // A final's alternatives hold no repeats.
                Assert.Equal(evs[first].Texts.Distinct(), evs[first].Texts);
                // Exactly one event follows the final: the empty one from StopListening.
                Assert.Equal(first + 2, evs.Count);
                Assert.Empty(evs[first + 1].Texts);
            }
            finally { h.Run("quit"); }
        }

        // Two spells heard alike: no cast but a question; a bound word out of the loadout: told so.
        [Fact]
        public void AmbiguousAndNotInLoadout()
        {
            var h = Boot();
            try
            {
                // "fibre" and "fired" are both near "fire". Fire2 joins the loadout so both can be
                // chosen.
                SpellState fire = Forms(Fire1, "fibre"), ignite = Forms(Fire2, "fired");
                Progression.Loadout().Add(Fire2.Id);
                string o = h.Run("key Mouse3 down") + h.Run("say fire") + h.Run("key Mouse3 up");
                Assert.Contains(Lang.F("voicehint.ambiguous", Lang.Word(fire.Word), Lang.Word(ignite.Word)), o);
                // Now only Fire1 matches "fire", and Fire1 is removed from the loadout.
                Forms(Fire1, "fire");
                Forms(Fire2, "banana");
                Progression.Loadout().Remove(Fire1.Id);
                o = h.Run("key Mouse3 down") + h.Run("say fire") + h.Run("key Mouse3 up");
                Assert.Contains("«fire» is Firebolt, but it isn't in your loadout. Add it in the galdr window.", o);
                // Nothing is cast, only the hint.
                Assert.DoesNotContain("damage:", o);
            }
            finally { h.Run("quit"); }
        }
    }
}
