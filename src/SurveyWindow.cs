/*
 * A rating dialog built as a lazily created singleton that survives scene loads. It draws a modal
 * canvas with five score buttons, five reason buttons, and send and close buttons, and every click
 * rebuilds the whole panel to move the ◆ markers. The previous answer is read once per session
 * from a key=value file in the config folder and preselects the choices. Sending with a score
 * saves it, reports it to Stats and shows a thanks message. Every close records the frame and
 * blocks game input briefly.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;

namespace Galdr
{
    public class SurveyWindow : MonoBehaviour
    {
        private static SurveyWindow _inst;
        /// <summary>
        /// Starts at -1 and is set to Time.frameCount on every close.
        /// </summary>
        public static int ClosedFrame = -1;

        const float W = 900f, H = 560f, Pad = 40f;

        GameObject _root;
        Transform _win;
        int _score;
        /// <summary>
        /// -1 means no reason chosen; valid reasons are 0..4, one per reason button.
        /// </summary>
        int _why = -1;
        /// <summary>
        /// Guards Load so the file is read at most once per session; after that the statics hold
        /// the truth.
        /// </summary>
        static bool _loaded;
        static int _lastScore;
        static int _lastWhy = -1;

        public static bool IsOpen => _inst != null && _inst._root != null && _inst._root.activeSelf;
        public static int LastScore { get { Load(); return _lastScore; } }

        static string PathOf => Path.Combine(Path.Combine(Paths.ConfigPath, "Galdr"), "stats-survey.txt");

        static void Load()
        {
            // The flag is set before reading, so a missing or unreadable file is not retried and
            // the defaults stay (score 0, why -1).
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(PathOf)) return;
                foreach (var raw in File.ReadAllLines(PathOf))
                {
                    int eq = raw.IndexOf('=');
                    // Skips lines with no '=' or an empty key (eq of 0).
                    if (eq <= 0) continue;
                    string k = raw.Substring(0, eq).Trim();
                    if (int.TryParse(raw.Substring(eq + 1).Trim(),
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                    {
                        // Out-of-range values are clamped rather than rejected; "score=9" becomes
                        // 5, and 0 means no score.
                        if (k == "score") _lastScore = Mathf.Clamp(v, 0, 5);
                        else if (k == "why") _lastWhy = Mathf.Clamp(v, -1, 4);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Overwrites both keys together; failures are swallowed so closing the dialog never
        /// throws.
        /// </summary>
        static void Store()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathOf));
                File.WriteAllText(PathOf,
                    "score=" + _lastScore.ToString(CultureInfo.InvariantCulture) + "\n" +
                    "why=" + _lastWhy.ToString(CultureInfo.InvariantCulture) + "\n");
            }
            catch { }
        }

        public static void Open()
        {
            if (_inst == null)
            {
                var go = new GameObject("GaldrSurvey");
                DontDestroyOnLoad(go);
                _inst = go.AddComponent<SurveyWindow>();
            }
            _inst.Show();
        }

        void Show()
        {
            if (_root == null)
            {
                _root = UiKit.Canvas("GaldrSurveyCanvas", 32600, 940f, 600f);
                // Reparents the canvas object above _root under this persistent GameObject, so the
                // UI shares its lifetime.
                _root.transform.parent.SetParent(transform, false);
                // A translucent box far larger than the 940x600 reference area catches raycasts,
                // so clicks outside the panel don't reach UI beneath.
                var block = UiKit.Box(_root.transform, -2000f, -1500f, 5920f, 4080f,
                    new Color(0f, 0f, 0f, 0.45f));
                block.raycastTarget = true;
            }
            Load();
            // Every opening restarts from the last sent answer, discarding choices that were never
            // sent.
            _score = _lastScore;
            _why = _lastWhy;
            Build();
            _root.SetActive(true);
        }

        void Build()
        {
            // Build runs on every click, so the old panel is destroyed before the new one is
            // created.
            if (_win != null) Destroy(_win.gameObject);
            _win = UiKit.Panel(_root.transform, 510f, 260f, W, H, 1f).transform;
            UiKit.Header(_win, Lang.T("survey.title"), Pad, 24f, W - Pad * 2, 44f, 30f, UiKit.Gold);
            UiKit.Divider(_win, Pad, 78f, W - Pad * 2);

            float y = 96f;
            UiKit.Text(_win, Lang.T("survey.question"), Pad, y, W - Pad * 2, 32f, 22f, UiKit.TextLight);
            UiKit.Text(_win, Lang.T("survey.scale"), Pad, y + 34f, W - Pad * 2, 24f, 15f, UiKit.TextDim);
            y += 66f;
            // (900 - 80 - 48) / 5 = 154.4 px per button, so five buttons and four 12 px gaps fill
            // the 820 px inner width.
            float bw = (W - Pad * 2 - 4 * 12f) / 5f;
            for (int i = 1; i <= 5; i++)
            {
                // Copies i because a lambda capturing the loop variable would see its final value,
                // 6.
                int n = i;
                UiKit.Button(_win, n == _score ? "◆ " + n + " ◆" : n.ToString(CultureInfo.InvariantCulture),
                    Pad + (i - 1) * (bw + 12f), y, bw, 52f, 24f, () => { _score = n; Build(); });
            }
            y += 76f;
            UiKit.Text(_win, Lang.T("survey.why"), Pad, y, W - Pad * 2, 30f, 20f, UiKit.TextLight);
            y += Pad;
            // Three columns of (820 - 24) / 3 ≈ 265.3 px; i % 3 picks the column and i / 3 the
            // row, so reasons 3 and 4 sit 56 px lower.
            float cw = (W - Pad * 2 - 24f) / 3f;
            for (int i = 0; i < 5; i++)
            {
                int n = i;
                string w = Lang.T("survey.why_" + i);
                UiKit.Button(_win, n == _why ? "◆ " + w : w,
                    Pad + (i % 3) * (cw + 12f), y + (i / 3) * 56f, cw, 46f, 18f, () => { _why = n; Build(); });
            }
            y += 124f;
            UiKit.Text(_win, Lang.T("survey.note"), Pad, y, W - Pad * 2, 44f, 15f, UiKit.TextDim);

            float bw2 = (W - Pad * 2 - 12f) / 2;
            var done = UiKit.Button(_win, Lang.T("survey.send"), Pad, H - 78f, bw2, 56f, 20f, () => Finish(true));
            // Send stays disabled until a score of 1..5 is picked.
            done.interactable = _score > 0;
            UiKit.Button(_win, Lang.T("survey.close"), Pad + bw2 + 12f, H - 78f, bw2, 56f, 20f, () => Finish(false));
        }

        void Finish(bool answered)
        {
            if (answered && _score > 0)
            {
                // Ensures _loaded is set, so a later LastScore read can't reload the file over the
                // new values.
                Load();
                _lastScore = _score;
                _lastWhy = _why;
                Store();
                Stats.OnRate(_score, _why);
            }
            ClosedFrame = Time.frameCount;
            if (_root != null) _root.SetActive(false);
            if (MagicController.Instance != null)
                MagicController.Instance.BlockInputUntilFrame = Time.frameCount + 2;
            if (answered && _score > 0) MagicController.Msg(Lang.T("survey.thanks"));
        }

        void Update()
        {
            if (!IsOpen) return;
            // Reapplied every frame while open, since gameplay code may relock the cursor.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = !PadCursor.Visible;
            PadCursor.Ensure();
            if (Input.GetKeyDown(KeyCode.Escape) || Galdr.Pad.AnyPressed("JoyButtonB")) Finish(false);
        }
    }
}
