/*
 * Builds and runs an in-game settings window for the voice-casting plugin, kept as one persistent
 * instance that is created on first use. Build lays out the whole canvas once. Refresh rewrites
 * every value label from GaldrConfig, and the step and toggle buttons change a config value and
 * then call Refresh. Update runs every frame while the window is open: it rebuilds on a language
 * change, captures keys for rebinding, drives the microphone test and level meter, and turns
 * queued recognition events into a line showing what was heard and which spell it would match.
 * Calibration samples the level inside Update and writes the noise gate when it finishes.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    // Settings window for voice and buttons. Besides the settings it holds a
    // microphone test that shows live what was heard, and what it would be
    // decided as.
    public class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// The single window instance, created by Open and kept across scene loads.
        /// </summary>
        private static SettingsWindow _inst;
        /// <summary>
        /// True only when the instance exists, its canvas is built and the canvas is active. Update
        /// checks this, so a hidden window does no per-frame work.
        /// </summary>
        public static bool IsOpen => _inst != null && _inst._root != null && _inst._root.activeSelf;

        private const float LW = 980f;   // width of the left column
        /// <summary>
        /// Size of the window panel; the layout coordinates below are measured from its top-left
        /// corner.
        /// </summary>
        private const float W  = 1600f, H = 990f;
        /// <summary>
        /// Pad is the outer margin of both columns. RX is where the right column starts, 30 units
        /// past the left column's 980 width.
        /// </summary>
        private const float Pad = 46f, RX = 1010f;

        /// <summary>
        /// The first call creates a GameObject kept alive through scene loads and attaches the
        /// window to it. Later calls reuse that instance and only show it again.
        /// </summary>
        public static void Open()
        {
            if (_inst == null)
            {
                var go = new GameObject("GaldrSettings");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<SettingsWindow>();
            }
            _inst.Show();
        }

        public static void Close() { if (_inst != null) _inst.Hide(); }

        // Switching the language rebuilds the window. Done before opening and
        // before each frame that shows text, so a change made elsewhere shows
        // up without having to reopen anything.
        private void RebuildIfLanguageChanged()
        {
            // Returns early if nothing is built yet or if the text still matches the language the
            // window was built in. Show then builds it fresh anyway.
            if (_root == null || _builtLang == Lang.Version) return;
            // The active state is kept so a rebuild of a hidden window does not open it.
            bool was = _root.activeSelf;
            StopTest();
            // Build moves the canvas's parent under this component's transform. Destroying that
            // parent takes the whole canvas with it, and the root alone is destroyed only if it
            // has no such separate parent.
            Destroy(_root.transform.parent != null && _root.transform.parent != transform
                ? _root.transform.parent.gameObject : _root);
            _root = null;
            // These lists point into the destroyed canvas. BuildRight appends six new log lines,
            // so without this clear the old, destroyed entries would stay at the front.
            _logLines.Clear();
            _suggestRows.Clear();
            Build();
            _root.SetActive(was);
            if (was) Refresh();
        }

        private void Show()
        {
            // Done first, so a language change made while the window was hidden is already applied
            // before it appears.
            RebuildIfLanguageChanged();
            if (_root == null) Build();
            _root.SetActive(true);
            // The device list is read again on each opening, so a microphone plugged in since the
            // last opening appears.
            _devices = VoiceEngine.Devices();
            // Find the saved microphone in the list - otherwise the window
            // shows nothing while it is actually in use.
            var saved = GaldrConfig.MicDevice.Value;
            // -1 stands for the system default device. A saved name matches the first device that
            // contains it, ignoring case: a saved "usb" selects "USB Microphone".
            _micIndex = -1;
            if (!string.IsNullOrEmpty(saved))
                for (int i = 0; i < _devices.Count; i++)
                    if (_devices[i].IndexOf(saved, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    { _micIndex = i; break; }
            // Clears any half-finished key rebinding and the last heard text from an earlier
            // opening.
            _waitKey = 0;
            _heardText = "";
            Refresh();
        }

        private void Hide()
        {
            // Stopping first means the microphone does not keep listening behind a closed window.
            StopTest();
            if (_root != null) _root.SetActive(false);
            // The click that closed this window also lands on the game
            // behind it; for two frames no spells are cast through it.
            if (MagicController.Instance != null)
                MagicController.Instance.BlockInputUntilFrame = Time.frameCount + 2;
        }

        /// <summary>
        /// The canvas object that is shown and hidden. It is null until Build runs.
        /// </summary>
        private UnityEngine.GameObject _root;
        /// <summary>
        /// The window panel; every widget is placed relative to it.
        /// </summary>
        private Transform _win;

        /// <summary>
        /// Text objects whose contents Refresh or Update rewrites. The buttons beside them keep no
        /// field because their labels never change.
        /// </summary>
        private UnityEngine.GameObject _micName;
        private UnityEngine.GameObject _voiceLang;
        private UnityEngine.GameObject _voiceNote;
        private UnityEngine.GameObject _castKey;
        private UnityEngine.GameObject _treeKey;
        private UnityEngine.GameObject _state;
        private UnityEngine.GameObject _heard;
        private UnityEngine.GameObject _silence;
        private UnityEngine.GameObject _showHeard;
        private UnityEngine.GameObject _hideWords;
        private UnityEngine.GameObject _spellBar;
        private UnityEngine.GameObject _strict;
        private UnityEngine.GameObject _gate;
        private UnityEngine.GameObject _mode;
        private UnityEngine.GameObject _modeNote;
        private UnityEngine.GameObject _calib;
        /// <summary>
        /// The six "recent casts" lines, filled top to bottom by RefreshLog.
        /// </summary>
        private readonly List<UnityEngine.GameObject> _logLines = new List<UnityEngine.GameObject>();
        private UnityEngine.GameObject _logHead;
        private UnityEngine.GameObject _reportNote;
        private UnityEngine.GameObject _stats;
        private UnityEngine.GameObject _pad;
        private UnityEngine.UI.Button _rate;
        private UnityEngine.UI.Image _levelFill;
        /// <summary>
        /// 0 when no rebinding is under way. 1 while waiting for a new cast key and 2 while waiting
        /// for a new window key; Update passes control to CatchKey until it returns to 0.
        /// </summary>
        private int _waitKey;
        /// <summary>
        /// True while this window has the voice engine listening for the microphone test. StartTest
        /// and StopTest are the only places that change it.
        /// </summary>
        private bool _listen;
        /// <summary>
        /// Smoothed level shown by the meter, from 0 to 1.
        /// </summary>
        private float _level;
        /// <summary>
        /// Top of the suggestion area, set by BuildRight and used by RefreshSuggestions for the
        /// first row.
        /// </summary>
        private float _suggestY;
        /// <summary>
        /// The string last written to the heard text. Update compares references, so the text is
        /// set again only when a new string has been assigned to _heardText.
        /// </summary>
        private string _heardShown;
        private readonly List<UnityEngine.GameObject> _suggestRows = new List<UnityEngine.GameObject>();
        /// <summary>
        /// The VoiceHelp.Changed value the suggestion rows were last built from. It starts at -1,
        /// so the first frame always builds them.
        /// </summary>
        private int _suggestSeen = -1;

        // The language version the window was built in.
        private int _builtLang = -1;

        private void Build()
        {
            // Recorded before anything else, so RebuildIfLanguageChanged compares against the
            // language this layout's text was taken from.
            _builtLang = Lang.Version;

            _root = UiKit.Canvas("GaldrSettingsCanvas", 32500, 1640f, 1030f);
            // The canvas parent is placed under this persistent object, so it survives scene loads
            // with it and goes when RebuildIfLanguageChanged destroys that parent.
            _root.transform.parent.SetParent(transform, false);

            // Dims the game and blocks clicks to what is behind it. Sized
            // well beyond the window so it covers the whole screen.
            UiKit.Box(_root.transform, -2000, -1500, 5920, 4080, new Color(0, 0, 0, 0.55f)).raycastTarget = true;
            // The panel sits at 160,45 inside the canvas, and all later coordinates are relative
            // to it.
            _win = UiKit.Panel(_root.transform, 160, 45, W, H).transform;

            UiKit.Header(_win, Lang.T("treewindow.galdr"), Pad, 26, 400, Pad, 34, UiKit.Gold, UiKit.Align.TopLeft);
            UiKit.Text(_win, Lang.T("settingswindow.voice_and_buttons"), Pad + 2, 70, 400, 26, 17, UiKit.TextDim, UiKit.Align.TopLeft);
            UiKit.Text(_win, Lang.T("treewindow.galdr") + " " + Plugin.Version, W - Pad - 320, 44, 320, 26, 17, UiKit.TextDim, UiKit.Align.Right);
            UiKit.Divider(_win, Pad, 104, W - 2 * Pad);

            // Usable width of the left column: 980 - 2 × 46 = 888.
            float inner = LW - 2 * Pad;
            float rowY = 128;

            // --- Microphone -------------------------------------------------
            Label(Lang.T("settingswindow.microphone"), rowY);
            // Each "‹ value ›" row calls a Step method with -1 or +1. That method changes the
            // setting and calls Refresh to update the value text.
            UiKit.Button(_win, "‹", Pad + 284, rowY - 4, 48, 44, 24, () => StepMic(-1));
            _micName = UiKit.Text(_win, "", Pad + 342, rowY + 4, inner - 418, 30, 18, UiKit.TextLight);
            UiKit.Button(_win, "›", Pad + 822, rowY - 4, 48, 44, 24, () => StepMic(+1));
            rowY += 60;

            // --- Voice language ---------------------------------------------
            // Picked beside the microphone. A language without a model on
            // disk is shown with a note.
            Label(Lang.T("settingswindow.voice_language"), rowY);
            UiKit.Button(_win, "‹", Pad + 284, rowY - 4, 48, 44, 24, () => StepLang(-1));
            _voiceLang = UiKit.Text(_win, "", Pad + 342, rowY + 4, inner - 418, 30, 18, UiKit.TextLight);
            UiKit.Button(_win, "›", Pad + 822, rowY - 4, 48, 44, 24, () => StepLang(+1));
            // A second line under the language row, filled in by Refresh depending on how many
            // voice models were found.
            _voiceNote = UiKit.Text(_win, "", Pad + 284, rowY + 40, inner - 302, 22, 14, UiKit.TextDim);
            rowY += 72;

            // --- Casting button ---------------------------------------------
            Label(Lang.T("settingswindow.cast_button"), rowY);
            _castKey = UiKit.Text(_win, "", Pad + 284, rowY + 4, 400, 30, 18, UiKit.TextLight, UiKit.Align.TopLeft);
            // Only marks which key is being rebound. Refresh then shows the prompt in place of the
            // key name, and Update hands the next key press to CatchKey.
            UiKit.Button(_win, Lang.T("settingswindow.change"), Pad + 690, rowY - 4, 180, 44, 18, () => { _waitKey = 1; Refresh(); });
            rowY += 60;

            // --- Galdr Window button -------------------------------------------------
            Label(Lang.T("settingswindow.galdr_window"), rowY);
            _treeKey = UiKit.Text(_win, "", Pad + 284, rowY + 4, 400, 30, 18, UiKit.TextLight, UiKit.Align.TopLeft);
            UiKit.Button(_win, Lang.T("settingswindow.change"), Pad + 690, rowY - 4, 180, 44, 18, () => { _waitKey = 2; Refresh(); });
            rowY += 54;

            // --- Gamepad ----------------------------------------------------
            // Off until switched on.
            Label(Lang.T("settingswindow.gamepad"), rowY);
            _pad = UiKit.Text(_win, "", Pad + 284, rowY + 4, 400, 30, 18, UiKit.TextLight, UiKit.Align.TopLeft);
            // Galdr.Pad is written in full elsewhere in this class because the constant Pad here
            // hides the class of the same name.
            UiKit.Button(_win, Lang.T("settingswindow.toggle"), Pad + 690, rowY - 4, 180, 44, 18,
                () => { GaldrConfig.GamepadMagic.Value = !GaldrConfig.GamepadMagic.Value; Refresh(); });
            rowY += 60;

            UiKit.Divider(_win, Pad, rowY, inner);
            rowY += 18;

            // --- The microphone test ----------------------------------------
            UiKit.Header(_win, Lang.T("settingswindow.microphone_test"), Pad, rowY, 500, 34, 24, UiKit.Gold);
            _state = UiKit.Text(_win, "", Pad, rowY + 38, inner, 26, 16, UiKit.TextDim, UiKit.Align.TopLeft);
            rowY += 74;

            // How loud the microphone is coming in.
            UiKit.Frame(_win, Pad, rowY, 688f, 26);
            // The fill starts 0 wide, and Update sets its width from the smoothed level every
            // frame.
            _levelFill = UiKit.Box(_win, Pad + 4, rowY + 4, 0f, 18f, new Color(0.45f, 0.7f, 1f, 0.9f));
            // --- Listen button ----------------------------------------------
            UiKit.Button(_win, Lang.T("settingswindow.listen"), Pad + 708, rowY - 9, 180, 44, 18, ToggleTest);
            rowY += 40;

            _heard = UiKit.Text(_win, "", Pad, rowY, inner, 60, 22, UiKit.TextLight, UiKit.Align.TopLeft);
            _heardShown = null;   // the new text object knows nothing about it yet
            _silence = UiKit.Text(_win, "", Pad, rowY + 62, inner, 26, 16, UiKit.Bad, UiKit.Align.TopLeft);
            rowY += 92;

            Label(Lang.T("settingswindow.strictness"), rowY);
            UiKit.Button(_win, "‹", Pad + 554, rowY - 4, 48, 44, 24, () => StepStrict(-1));
            _strict = UiKit.Text(_win, "", Pad + 606, rowY + 4, 212, 30, 18, UiKit.TextLight);
            UiKit.Button(_win, "›", Pad + 822, rowY - 4, 48, 44, 24, () => StepStrict(+1));
            rowY += 50;
            Label(Lang.T("settingswindow.noise_gate"), rowY);
            UiKit.Button(_win, "‹", Pad + 554, rowY - 4, 48, 44, 24, () => StepGate(-1));
            _gate = UiKit.Text(_win, "", Pad + 606, rowY + 4, 212, 30, 18, UiKit.TextLight);
            UiKit.Button(_win, "›", Pad + 822, rowY - 4, 48, 44, 24, () => StepGate(+1));
            rowY += 50;
            UiKit.Divider(_win, Pad, rowY, inner);
            rowY += 16;

            Label(Lang.T("settingswindow.show_what_was_heard_above"), rowY);
            _showHeard = UiKit.Text(_win, "", Pad + 554, rowY + 4, 120, 30, 18, UiKit.TextLight);
            UiKit.Button(_win, Lang.T("settingswindow.toggle"), Pad + 690, rowY - 4, 180, 44, 18,
                () => { GaldrConfig.ShowHeard.Value = !GaldrConfig.ShowHeard.Value; Refresh(); });
            rowY += 50;
            Label(Lang.T("settingswindow.hide_words_in_the_window"), rowY);
            _hideWords = UiKit.Text(_win, "", Pad + 554, rowY + 4, 120, 30, 18, UiKit.TextLight);
            UiKit.Button(_win, Lang.T("settingswindow.toggle"), Pad + 690, rowY - 4, 180, 44, 18,
                () => { GaldrConfig.HideWords.Value = !GaldrConfig.HideWords.Value; Refresh(); });
            rowY += 50;
            Label(Lang.T("settingswindow.word_bar_above_the_mana"), rowY);
            _spellBar = UiKit.Text(_win, "", Pad + 554, rowY + 4, 120, 30, 18, UiKit.TextLight);
            UiKit.Button(_win, Lang.T("settingswindow.toggle"), Pad + 690, rowY - 4, 180, 44, 18,
                () => { GaldrConfig.SpellBar.Value = !GaldrConfig.SpellBar.Value; Refresh(); });

            // --- Results ----------------------------------------------------
            // Sending of stats, off until switched on. The rating can only be
            // opened while sending is on.
            _stats = UiKit.Text(_win, "", Pad, 916, 440, 48, 14, UiKit.TextDim, UiKit.Align.TopLeft);
            // The button object is kept so Refresh can enable it only while sending stats is on.
            // The click also checks the setting again before opening the survey.
            _rate = UiKit.Button(_win, Lang.T("settingswindow.rate"), Pad + 454, 920, 220, 40, 15, () =>
            {
                if (GaldrConfig.SendStats != null && GaldrConfig.SendStats.Value) SurveyWindow.Open();
            });
            UiKit.Button(_win, Lang.T("settingswindow.toggle"), Pad + 690, 920, 180, 40, 15, () =>
            {
                // The null check guards against the stats setting not being bound. Refresh then
                // shows the new state and sets whether the rate button can be clicked.
                if (GaldrConfig.SendStats != null) GaldrConfig.SendStats.Value = !GaldrConfig.SendStats.Value;
                Refresh();
            });

            // --- Right column: what it actually hears, and learning ---------
            BuildRight();

            // Uses Hide, so closing this way also stops the test and blocks casting for two
            // frames.
            UiKit.Button(_win, Lang.T("treewindow.close"), W - Pad - 200, H - 72, 200, 50, 20, Hide);

            UiKit.Plain(_root);
        }

        // ---- The right column ----------------------------------------------
        // Listening mode, calibration, suggestions and the last casts.

        private void BuildRight()
        {
            // Right column width: 1600 - 1010 - 46 = 544.
            float w = W - RX - Pad;
            // A faint vertical line between the columns, 22 units left of the right column.
            UiKit.Box(_win, RX - 22, 128, 2, 760, new Color(1f, 1f, 1f, 0.08f));
            float y = 128;

            // --- Listening mode ---------------------------------------------
            UiKit.Header(_win, Lang.T("settingswindow.listen_title"), RX, y, w, 34, 24, UiKit.Gold);
            y += 48;
            UiKit.Button(_win, "‹", RX, y - 4, 48, 44, 24, () => StepMode(-1));
            _mode = UiKit.Text(_win, "", RX + 54, y + 4, w - 108, 30, 18, UiKit.TextLight);
            UiKit.Button(_win, "›", RX + w - 48, y - 4, 48, 44, 24, () => StepMode(+1));
            _modeNote = UiKit.Text(_win, "", RX, y + 46, w, 50, 14, UiKit.TextDim, UiKit.Align.TopLeft);
            y += 112;

            UiKit.Button(_win, Lang.T("settingswindow.calibrate"), RX, y - 4, 260, 44, 18, StartCalib);
            _calib = UiKit.Text(_win, "", RX + 276, y - 4, w - 276, 48, 14, UiKit.TextDim, UiKit.Align.TopLeft);
            y += 66;
            UiKit.Divider(_win, RX, y, w);
            y += 20;

            // --- Things to try ----------------------------------------------
            // Read from VoiceHelp: a word heard close to a spell more than once.
            UiKit.Header(_win, Lang.T("settingswindow.suggest_title"), RX, y, w, 34, 24, UiKit.Gold);
            // Only the top position is kept. The rows themselves are made and remade by
            // RefreshSuggestions, not here.
            _suggestY = y + 40;
            y += 4 * 48;   // room for four rows
            UiKit.Divider(_win, RX, y, w);
            y += 20;

            // --- Recent casts -----------------------------------------------
            UiKit.Header(_win, Lang.T("settingswindow.log_title"), RX, y, w, 34, 24, UiKit.Gold);
            _logHead = UiKit.Text(_win, "", RX, y + 38, w, 24, 14, UiKit.TextDim, UiKit.Align.TopLeft);
            y += 72;
            // A fixed six lines are made once. RefreshLog fills as many as the log has entries and
            // blanks the rest.
            for (int i = 0; i < 6; i++)
            {
                // The top line, the newest entry, is drawn brighter than the others.
                _logLines.Add(UiKit.Text(_win, "", RX, y, w, 30, 15, i == 0 ? UiKit.TextLight : UiKit.TextDim, UiKit.Align.TopLeft));
                y += 34;
            }

            // --- A report ----------------------------------------------------
            // A report of a casting problem goes to the clipboard. Beside it
            // a line says whether that worked, since nothing on screen shows
            // a clipboard.
            UiKit.Button(_win, Lang.T("settingswindow.copy_report"), RX, H - 72, 300, 50, 18, CopyReport);
            _reportNote = UiKit.Text(_win, Lang.T("settingswindow.report_hint"), RX, H - 112, w, 34, 14, UiKit.TextDim, UiKit.Align.TopLeft);
        }

        private void CopyReport()
        {
            // Report.Copy reports whether the copy worked, and the note beside the button is set
            // to match.
            Stats.Act("report");
            UiKit.SetText(_reportNote, Lang.T(Report.Copy()
                ? "settingswindow.report_copied" : "settingswindow.report_failed"));
        }


        // --- Mode and calibration ------------------------------------------

        private static readonly string[] Modes = { "hold", "toggle", "staff" };

        private void StepMode(int dir)
        {
            int i = MagicController.ListenMode();
            // The double modulo keeps the index within 0..2 for negative steps as well. From
            // "hold" (0), stepping -1 gives (-1 % 3 + 3) % 3 = 2, "staff".
            i = ((i + dir) % Modes.Length + Modes.Length) % Modes.Length;
            GaldrConfig.ListenMode.Value = Modes[i];
            Refresh();
        }

        // Measure the room for three seconds, and set the gate a little
        // above its loud moments.
        private float _calibUntil;
        /// <summary>
        /// Does nothing until the voice engine is loaded and ready. Otherwise it makes sure the
        /// microphone is listening, clears any old samples and sets a deadline three seconds away
        /// in unscaled time, so pausing or slowing the game does not stretch it.
        /// </summary>
        private void StartCalib()
        {
            var ve = VoiceEngine.Instance;
            if (ve == null || !ve.Ready) return;
            if (!_listen) StartTest();
            _calibLevels.Clear();
            // Non-zero means a calibration is running. TickCalib and the event loop in Update both
            // check this.
            _calibUntil = Time.unscaledTime + 3f;
            UiKit.SetText(_calib, Lang.T("settingswindow.calibrating"));
        }

        private readonly List<float> _calibLevels = new List<float>();

        /// <summary>
        /// Called from Update with the raw microphone level each frame, so the sample count depends
        /// on the frame rate: at 60 frames per second, three seconds give about 180 samples.
        /// </summary>
        private void TickCalib(float lvl)
        {
            // Zero means no calibration is running.
            if (_calibUntil <= 0f) return;
            _calibLevels.Add(lvl);
            if (Time.unscaledTime < _calibUntil) return;
            // Cleared before anything else, so the next frame neither samples nor ends the
            // calibration again.
            _calibUntil = 0f;
            // Calibration stops listening when it ends, even if the test was already running
            // before it started.
            StopTest();
            if (_calibLevels.Count < 10) return;   // microphone not running
            // Sorting lets an index stand for a percentile. With 100 samples the index is
            // floor(100 × 0.9) = 90, the 91st smallest level, and the Min keeps the index in
            // range.
            _calibLevels.Sort();
            // Ninety percent up - so the odd click of the keyboard doesn't count.
            float floor = _calibLevels[Mathf.Min(_calibLevels.Count - 1,
                Mathf.FloorToInt(_calibLevels.Count * 0.9f))];
            // Below 0.004 the room counts as quiet and the gate is switched off. Otherwise it is
            // 1.6 × the level, held between 0.006 and 0.08: 0.01 gives 0.016, 0.06 gives 0.096,
            // which is capped at 0.08.
            float gate = floor < 0.004f ? 0f : Mathf.Clamp(floor * 1.6f, 0.006f, 0.08f);
            // Stored rounded to three decimals, so 0.0163 becomes 0.016. Refresh then shows it as
            // the custom gate value 16, since it does not sit on a step.
            GaldrConfig.NoiseGate.Value = Mathf.Round(gate * 1000f) / 1000f;
            UiKit.SetText(_calib, gate <= 0f ? Lang.T("settingswindow.calib_quiet")
                : Lang.F("settingswindow.calib_done", Mathf.RoundToInt(gate * 1000f)));
            Refresh();
        }

        // --- Suggestions and the last casts ---------------------------------

        private void RefreshSuggestions()
        {
            // The change counter is recorded first, so Update stops calling this until VoiceHelp
            // reports another change.
            _suggestSeen = VoiceHelp.Changed;
            // Every row is destroyed and made again, so accepting or declining a suggestion cannot
            // leave a stale row on screen.
            foreach (var g in _suggestRows) if (g != null) Destroy(g);
            _suggestRows.Clear();

            float w = W - RX - Pad;
            var items = VoiceHelp.Suggestions;
            // With no suggestions, one hint text is shown instead. It goes into the same list, so
            // the next refresh destroys it too.
            if (items.Count == 0)
            {
                _suggestRows.Add(UiKit.Text(_win, Lang.T("settingswindow.suggest_empty"), RX, _suggestY + 6, w, 60, 14, UiKit.TextDim, UiKit.Align.TopLeft));
                return;
            }
            float y = _suggestY;
            // Iterates over a copy of the suggestions. Each row takes 48 units: its text, then a
            // yes button and a no button on the right.
            foreach (var item in items.ToArray())
            {
                // A suggestion whose spell id is no longer defined is skipped and takes no space.
                var sp = SpellDefs.Get(item.Spell.id);
                if (sp == null) continue;
                // Each button's callback holds its own item, so yes or no acts on the row it sits
                // in. The list is then rebuilt.
                var s = item;
                _suggestRows.Add(UiKit.Text(_win,
                    Lang.F("settingswindow.suggest_row", Lang.Word(item.Heard), sp.Name, item.Count),
                    RX, y + 8, w - 260, 30, 16, UiKit.TextLight, UiKit.Align.TopLeft));
                _suggestRows.Add(UiKit.Button(_win, Lang.T("settingswindow.suggest_yes"), RX + w - 250, y, 140, 40, 16,
                    () => { VoiceHelp.Accept(s); RefreshSuggestions(); }).gameObject);
                _suggestRows.Add(UiKit.Button(_win, Lang.T("settingswindow.suggest_no"), RX + w - 100, y, 100, 40, 16,
                    () => { VoiceHelp.Decline(s); RefreshSuggestions(); }).gameObject);
                y += 48;
            }
        }

        private void RefreshLog()
        {
            // Line i shows log entry i. When the log is empty, the first line shows the "nothing
            // yet" text and the rest are blank.
            var log = VoiceHelp.Log;
            for (int i = 0; i < _logLines.Count; i++)
                UiKit.SetText(_logLines[i], i < log.Count ? log[i]
                    : (i == 0 ? Lang.T("settingswindow.log_empty") : ""));
        }

        private void Label(string text, float y) { UiKit.Label(_win, text, Pad, y + 4, 520, 30, 19); }

        /// <summary>
        /// Public so other code can show key names the same way. A few mouse and modifier keys get
        /// translated names; every other key uses its KeyCode name.
        /// </summary>
        public static string KeyName(KeyCode k)
        {
            if (k == KeyCode.Mouse2) return Lang.T("settingswindow.mouse_wheel");
            if (k == KeyCode.Mouse3) return Lang.T("settingswindow.back_side_mouse_button");
            if (k == KeyCode.Mouse4) return Lang.T("settingswindow.front_side_mouse_button");
            if (k == KeyCode.Mouse5) return Lang.T("settingswindow.mouse_button_6");
            if (k == KeyCode.Mouse6) return Lang.T("settingswindow.mouse_button_7");
            if (k == KeyCode.LeftAlt) return Lang.T("settingswindow.left_alt");
            if (k == KeyCode.LeftControl) return Lang.T("settingswindow.left_ctrl");
            if (k == KeyCode.LeftShift) return Lang.T("settingswindow.left_shift");
            if (k == KeyCode.CapsLock) return Lang.T("settingswindow.caps_lock");
            if (k == KeyCode.BackQuote) return Lang.T("settingswindow.text");
            // Gamepad buttons are numbered from 0, so JoystickButton3 is shown as button 3.
            if (k >= KeyCode.JoystickButton0 && k <= KeyCode.JoystickButton19)
                return Lang.F("settingswindow.gamepad_button", (int)k - (int)KeyCode.JoystickButton0);
            return k.ToString();
        }

        private List<string> _devices = new List<string>();
        /// <summary>
        /// An index into _devices, or -1 for the default microphone.
        /// </summary>
        private int _micIndex = -1;
        /// <summary>
        /// When the microphone was last heard above 0.02. A value of -1 turns the silence warning
        /// off until the next loud frame sets it again.
        /// </summary>
        private float _quietSince = -1f;
        /// <summary>
        /// Rich text shown after "heard", built from recognition events in Update.
        /// </summary>
        private string _heardText = "";

        /// <summary>
        /// Writes every value label from the current settings. It is called after each change and
        /// does nothing before the window is built.
        /// </summary>
        private void Refresh()
        {
            if (_root == null) return;

            // An index outside the list, either -1 or a device that has gone since the last scan,
            // is shown as the default microphone.
            string mic = _micIndex < 0 || _micIndex >= _devices.Count ? Lang.T("settingswindow.default_as_in_windows") : _devices[_micIndex];
            UiKit.SetText(_micName, mic);

            // The current language is marked when its model is not on disk.
            var found = VoiceLang.Found();
            // Prefers the language the running engine actually uses over the configured one, so
            // the row shows what is really in effect.
            var cur = VoiceEngine.Instance != null ? VoiceEngine.Instance.LangCode : VoiceLang.Current;
            UiKit.SetText(_voiceLang, VoiceLang.Title(cur)
                + (found.ContainsKey(cur) ? "" : Lang.T("settingswindow.no_model")));
            // The note depends on how many models were found: a message when there are none, one
            // text for a single model, another for several.
            UiKit.SetText(_voiceNote, found.Count == 0 ? VoiceLang.NoneMessage()
                : found.Count == 1 ? Lang.T("settings.one_voice")
                : Lang.T("settingswindow.words_are_bound_separately_for"));

            // While a rebind is waiting, its row shows the prompt in place of the key name.
            UiKit.SetText(_castKey, _waitKey == 1 ? Lang.T("settingswindow.press_a_button_esc_to") : KeyName(GaldrConfig.CastKey.Value));
            UiKit.SetText(_treeKey, _waitKey == 2 ? Lang.T("settingswindow.press_a_button_esc_to") : KeyName(GaldrConfig.TreeKey.Value));

            UiKit.SetText(_showHeard, GaldrConfig.ShowHeard.Value ? Lang.T("settingswindow.yes") : Lang.T("settingswindow.no"));
            UiKit.SetText(_hideWords, GaldrConfig.HideWords.Value ? Lang.T("settingswindow.yes") : Lang.T("settingswindow.no"));
            UiKit.SetText(_spellBar, GaldrConfig.SpellBar.Value ? Lang.T("settingswindow.yes") : Lang.T("settingswindow.no"));
            UiKit.SetText(_pad, GaldrConfig.GamepadMagic.Value
                ? Lang.F("settingswindow.gamepad_on", Galdr.Pad.Combo("JoyButtonY")) : Lang.T("settingswindow.no"));

            // Stats count as off when the setting is missing. The rate button is enabled only
            // while they are on.
            bool on = GaldrConfig.SendStats != null && GaldrConfig.SendStats.Value;
            UiKit.SetText(_stats, Lang.F("settingswindow.stats_line", on ? Lang.T("settingswindow.yes") : Lang.T("settingswindow.no")));
            if (_rate != null) _rate.interactable = on;

            // The label key is picked by the step nearest the stored match threshold, for example
            // "settingswindow.strict_2".
            UiKit.SetText(_strict, Lang.T("settingswindow.strict_" + StrictIndex()));

            // A value that does not sit on a step - from the file or the
            // calibration - is shown as the number it is.
            UiKit.SetText(_gate, GateExact()
                ? Lang.T("settingswindow.gate_" + GateIndex())
                : Lang.F("settingswindow.gate_custom", Mathf.RoundToInt(GaldrConfig.NoiseGate.Value * 1000f)));

            // The listening mode index picks both the mode label and its note. The note is given
            // the gamepad cast button's name to fill in.
            int md = MagicController.ListenMode();
            UiKit.SetText(_mode, Lang.T("settingswindow.mode_" + md));
            UiKit.SetText(_modeNote, Lang.F("settingswindow.mode_note_" + md, Galdr.Pad.CastName()));
            // The threshold is shown as a whole percent: 0.78 becomes 78.
            UiKit.SetText(_logHead, Lang.F("settingswindow.log_head", Mathf.RoundToInt(GaldrConfig.MatchThreshold.Value * 100f)));
            RefreshLog();
            RefreshSuggestions();
        }

        /// <summary>
        /// Steps through -1 (default) and the device indices, wrapping at both ends. With three
        /// devices, stepping -1 from -1 gives 2, and +1 from 2 gives -1. With none, it stays at -1.
        /// </summary>
        private void StepMic(int dir)
        {
            int n = _devices.Count;
            _micIndex += dir;
            if (_micIndex < -1) _micIndex = n - 1;
            if (_micIndex >= n) _micIndex = -1;
            // The default is stored as an empty string, which Show later treats as "no saved
            // device".
            GaldrConfig.MicDevice.Value = _micIndex < 0 ? "" : _devices[_micIndex];
            VoiceEngine.ApplyMic();
            // The silence timer is cleared, so the new microphone is not warned about until it has
            // been heard once.
            _quietSince = -1f;
            Refresh();
        }

        // Steps through the languages that have a model on disk.
        private void StepLang(int dir)
        {
            // Listening stops before the language changes underneath it.
            StopTest();
            VoiceLang.Rescan();
            var codes = VoiceLang.Codes();
            var cur = VoiceEngine.Instance != null ? VoiceEngine.Instance.LangCode : VoiceLang.Current;
            // With no models, or only the one already in use, there is nothing to switch to, so
            // only the labels are refreshed.
            if (codes.Count == 0 || codes.Count == 1 && codes[0] == cur) { Refresh(); return; }

            var i = codes.IndexOf(cur);
            // The double modulo wraps the index in both directions: with codes [a, b, c], +1 from
            // c gives a and -1 from a gives c. If the current language is not in the list, the
            // first code is picked whatever the direction.
            var pick = codes[((i < 0 ? 0 : i + dir) % codes.Count + codes.Count) % codes.Count];
            GaldrConfig.VoiceLanguage.Value = pick;
            VoiceEngine.ApplyLanguage();
            _heardText = "";
            _quietSince = -1f;
            Refresh();
        }

        /// <summary>
        /// Paired by index: each strictness step sets both a match threshold and an instant
        /// threshold. Step 2 means 0.78 and 0.90.
        /// </summary>
        private static readonly float[] StrictMatch = { 0.68f, 0.74f, 0.78f, 0.86f };
        private static readonly float[] StrictInstant = { 0.82f, 0.86f, 0.90f, 0.94f };
        private static readonly float[] Gates = { 0.004f, 0.012f, 0.02f, 0.05f, 0.08f };
        /// <summary>
        /// Keys that CatchKey will not bind: both main mouse buttons, Escape (which cancels) and
        /// None.
        /// </summary>
        private static readonly KeyCode[] Forbidden = { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Escape, KeyCode.None };

        /// <summary>
        /// Finds the step nearest the stored match threshold, starting from step 1. A stored 0.80
        /// is 0.02 from 0.78 and 0.06 from 0.86, so it gives step 2.
        /// </summary>
        private static int StrictIndex()
        {
            float m = GaldrConfig.MatchThreshold.Value;
            int best = 1;
            for (int i = 0; i < StrictMatch.Length; i++)
                if (Mathf.Abs(StrictMatch[i] - m) < Mathf.Abs(StrictMatch[best] - m)) best = i;
            return best;
        }

        private void StepStrict(int dir)
        {
            // Moves from the nearest step and clamps at both ends, so stepping never wraps. From
            // 0.80 (step 2), +1 gives step 3 and sets 0.86 and 0.94.
            int i = Mathf.Clamp(StrictIndex() + dir, 0, StrictMatch.Length - 1);
            GaldrConfig.MatchThreshold.Value = StrictMatch[i];
            GaldrConfig.InstantThreshold.Value = StrictInstant[i];
            Refresh();
        }

        /// <summary>
        /// The nearest gate step. A stored 0.03 is 0.01 from 0.02 and 0.02 from 0.05, so it gives
        /// step 2.
        /// </summary>
        private static int GateIndex()
        {
            float g = GaldrConfig.NoiseGate.Value;
            int best = 0;
            for (int i = 0; i < Gates.Length; i++)
                if (Mathf.Abs(Gates[i] - g) < Mathf.Abs(Gates[best] - g)) best = i;
            return best;
        }

        /// <summary>
        /// True when the gate is within 0.0005 of a step. Refresh uses this to choose between a
        /// step label and the raw number.
        /// </summary>
        private static bool GateExact()
        {
            foreach (var g in Gates)
                if (Mathf.Abs(g - GaldrConfig.NoiseGate.Value) < 0.0005f) return true;
            return false;
        }

        private void StepGate(int dir)
        {
            // Snaps to a step: a calibrated 0.03 stepped +1 becomes 0.05, and stepped -1 becomes
            // 0.012.
            GaldrConfig.NoiseGate.Value = Gates[Mathf.Clamp(GateIndex() + dir, 0, Gates.Length - 1)];
            Refresh();
        }

        private void ToggleTest()
        {
            if (_listen) StopTest();
            else StartTest();
        }

        private void StartTest()
        {
            var ve = VoiceEngine.Instance;
            // Without a ready engine the test does not start and _listen stays false.
            if (ve == null || !ve.Ready) return;
            _listen = true;
            _heardText = "";
            // The silence timer starts now, so a microphone that stays silent is warned about 2.5
            // seconds after the test begins.
            _quietSince = Time.unscaledTime;
            ve.StartListening();
        }

        /// <summary>
        /// Does nothing when this window is not listening, so Hide and the rebuild path can call it
        /// freely.
        /// </summary>
        private void StopTest()
        {
            if (!_listen) return;
            _listen = false;
            if (VoiceEngine.Instance != null) VoiceEngine.Instance.StopListening();
        }

        // --------------------------------------------------------------------
        private void Update()
        {
            // Nothing runs while the window is hidden, even though the component itself stays
            // alive.
            if (!IsOpen) return;

            RebuildIfLanguageChanged();
            // Rebuilds the suggestion rows when VoiceHelp reports a change, even with the window
            // left open.
            if (_suggestSeen != VoiceHelp.Changed) RefreshSuggestions();

            // The mouse is otherwise at the middle of the screen by now.
            Cursor.lockState = CursorLockMode.None;
            // The system cursor is hidden while the gamepad cursor is shown, so only one pointer
            // is visible.
            Cursor.visible = !PadCursor.Visible;
            PadCursor.Ensure();

            // While rebinding, the frame only watches keys. Escape, the meter and the test are all
            // skipped.
            if (_waitKey != 0) { CatchKey(); return; }
            // Skipped while the survey is open and on the frame it closed, so one Escape press
            // does not also close this window.
            if (SurveyWindow.IsOpen || SurveyWindow.ClosedFrame == Time.frameCount) return;
            if (Input.GetKeyDown(KeyCode.Escape) || Galdr.Pad.AnyPressed("JoyButtonB"))
            {
                Hide();
                return;
            }

            // In here the cast button runs the microphone test instead.
            var castKey = GaldrConfig.CastKey.Value;
            // Works like holding the cast key in game: pressing starts the test and releasing
            // stops it. The gamepad's Y button does the same.
            if ((Input.GetKeyDown(castKey) || Galdr.Pad.AnyPressed("JoyButtonY")) && !_listen)
                StartTest();
            else if ((Input.GetKeyUp(castKey) || Galdr.Pad.AnyReleased("JoyButtonY")) && _listen)
                StopTest();

            var ve = VoiceEngine.Instance;
            string line;
            // The first problem found decides the status line: no engine, then loading, then an
            // engine error, then a microphone error. Only when none applies does it show listening
            // or ready.
            if (ve == null) line = Lang.T("settingswindow.speech_recognition_isn_t_running");
            else if (ve.Loading) line = Lang.T("settingswindow.loading_the_speech_model");
            else if (ve.Error != null) line = Lang.F("settingswindow.broken", ve.Error);
            else if (ve.MicError != null) line = "<color=#f05a45>" + ve.MicError + "</color>";
            else line = _listen ? Lang.T("settingswindow.listening_speak") : Lang.F("settingswindow.ready", Galdr.Pad.Active || PadCursor.Visible ? Galdr.Pad.Name("JoyButtonY") : KeyName(castKey));
            UiKit.SetText(_state, line);

            // The raw level drives the calibration and the warnings, while the meter uses the
            // smoothed value.
            float lvl = ve != null ? ve.MicLevel : 0f;
            // A moving level is far easier to tell apart than a number.
            _level = Mathf.Lerp(_level, Mathf.Clamp01(lvl * 2.2f), 1f - Mathf.Exp(-Time.unscaledDeltaTime * 14f));
            // The fill width at full level. The frame is 688 wide and the fill starts 4 in.
            float fullW = 680f;
            // The raw level is sampled before any events are read, so a calibration that ends this
            // frame already drops this frame's events.
            TickCalib(lvl);
            // The meter is scaled 2.2 times and clamped, so any raw level from about 0.455 up
            // fills it. Smoothing moves it a fraction 1 - e^(-14·dt) toward the target each frame,
            // about 0.21 at 60 frames per second.
            _levelFill.rectTransform.sizeDelta = new Vector2(fullW * _level, 18f);
            // The smoothed level picks the colour, so the meter turns orange only after the level
            // has stayed high for a few frames.
            _levelFill.color = _level > 0.85f
                ? new Color(1f, 0.55f, 0.35f, 0.95f)       // about to clip
                : new Color(0.45f, 0.7f, 1f, 0.9f);

            // A few events per frame at the most - during a calibration
            // they are dropped, so nothing appears.
            VoiceEvent ev;
            // The check runs before each dequeue, so at most 16 events are taken in one frame. Any
            // others wait in the queue for later frames.
            int n = 0;
            while (ve != null && n++ < 16 && ve.TryDequeue(out ev))
            {
                // Events without any text are dropped.
                if (ev.Texts == null || ev.Texts.Length == 0) continue;
                if (_calibUntil > 0f) continue;
                // A partial result is shown in italics as it arrives. A final one shows its first
                // text plus up to two alternatives: with four texts, Join takes the ones at
                // indices 1 and 2.
                _heardText = ev.Partial
                    ? "<i>" + ev.Texts[0] + "</i>"
                    : Lang.Word(ev.Texts[0]) + (ev.Texts.Length > 1
                        ? "  <size=70%><color=#a89c85>" + Lang.F("settingswindow.heard_or", string.Join(", ", ev.Texts, 1, Mathf.Min(2, ev.Texts.Length - 1))) + "</color></size>" : "");

                // What it would be decided as. Without this every "it did not
                // cast" looks the same.
                if (!ev.Partial)
                {
                    // Only final results are matched against the spells the player has active,
                    // which is how the game would decide.
                    var r = WordMatcher.Best(ev.Texts, Progression.ActiveSpells());
                    var sp = r.Spell != null ? SpellDefs.Get(r.Spell.id) : null;
                    if (sp != null)
                    {
                        // Green only if the score reaches the match threshold and beats the
                        // runner-up by at least 0.05. With a threshold of 0.74, a score of 0.80
                        // against 0.77 clears the threshold but wins by only 0.03, so it shows
                        // orange.
                        bool would = r.Score >= GaldrConfig.MatchThreshold.Value && r.Score - r.Second >= 0.05f;
                        _heardText += "  <color=" + (would ? "#9fd36b" : "#e0a050") + ">" + Lang.F("log.target", sp.Name, Mathf.RoundToInt(r.Score * 100f)) + "</color>";
                    }
                }
            }
            // The text object is written only when a new string has been assigned, not on every
            // frame.
            if (!ReferenceEquals(_heardShown, _heardText))
            {
                _heardShown = _heardText;
                UiKit.SetText(_heard, string.IsNullOrEmpty(_heardText) ? Lang.T("settingswindow.heard") : Lang.F("settingswindow.heard_n", _heardText));
            }

            string warn = "";
            if (_listen)
            {
                // Any frame louder than 0.02 restarts the silence timer. After 2.5 seconds with no
                // such frame, the warning appears.
                if (lvl > 0.02f) _quietSince = Time.unscaledTime;
                else if (_quietSince > 0f && Time.unscaledTime - _quietSince > 2.5f)
                    warn = Lang.T("settingswindow.the_microphone_is_silent_choose");
            }
            else if (lvl > 0.95f)
            {
                warn = Lang.T("settingswindow.too_loud_the_microphone_is");
            }
            UiKit.SetText(_silence, warn);
        }

        // Waits for the next pressed key and binds it; Esc cancels.
        private void CatchKey()
        {
            // Cancel leaves the old binding in place and shows its name again.
            if (Input.GetKeyDown(KeyCode.Escape) || Galdr.Pad.AnyPressed("JoyButtonB"))
            {
                _waitKey = 0;
                Refresh();
                return;
            }
            // Every frame, each key code is checked against this frame's key presses, and the
            // first one found is bound.
            foreach (KeyCode k in System.Enum.GetValues(typeof(KeyCode)))
            {
                if (k == KeyCode.None || System.Array.IndexOf(Forbidden, k) >= 0) continue;
                // Gamepad buttons are not bound here.
                if (k >= KeyCode.JoystickButton0) continue;
                // Only a key pressed on this exact frame counts. Keys held since before the prompt
                // appeared are ignored.
                if (!Input.GetKeyDown(k)) continue;
                // Any value other than 1 here means the window key is being rebound.
                if (_waitKey == 1) GaldrConfig.CastKey.Value = k;
                else GaldrConfig.TreeKey.Value = k;
                _waitKey = 0;
                Refresh();
                return;
            }
        }
    }
}
