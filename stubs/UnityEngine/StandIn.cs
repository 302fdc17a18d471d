// Stand-in API for the example and tests: steps frames, sets input, reads and clicks the UI.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class StandIn
    {
        // Where the game keeps its saves (Application.persistentDataPath).
        public static string DataPath { get; set; } = System.IO.Path.GetFullPath("save");

        // One frame: time, input edges, Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, end of frame, destroys.
        public static void Step(float dt)
        {
            Time._frame++;
            Time._udt = dt;
            Time._unscaled += dt;
            Time._dt = dt * Time.timeScale;
            Time._time += Time._dt;
            Input.BeginFrame();
            Starts();
            Phase("FixedUpdate");
            Phase("Update");
            RunRoutines(false);
            Phase("LateUpdate");
            GUI.Begin();
            Phase("OnGUI");
            RunRoutines(true);
            EndFrame();
            Input.EndFrame();
        }

        public static void SetKey(KeyCode k, bool down)
        {
            if (down == Input.Held.Contains(k)) return;
            if (down) { Input.Held.Add(k); Input.NextDown.Add(k); }
            else { Input.Held.Remove(k); Input.NextUp.Add(k); }
        }
        // The pointer moves there; the next frame's "Mouse X"/"Mouse Y" tell the movement.
        public static void SetMouse(Vector3 pos)
        {
            Input.NextMove += (Vector2)(pos - Input.mousePosition) * 0.1f;
            Input.mousePosition = pos;
        }
        public static void SetAxis(string name, float v) => Input.Axes[name] = v;
        public static void SetScroll(float v) => Input.NextScroll = new Vector2(0f, v);

        static bool Shown(Component c) => c && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled) && Visible(c.transform);

        // Hidden behind a CanvasGroup with alpha 0 or under a disabled Canvas.
        static bool Visible(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g && g.alpha <= 0f) return false;
                var cv = t.GetComponent<Canvas>();
                if (cv && !cv.enabled) return false;
            }
            return true;
        }

        static string Label(Button b)
        {
            var parts = new List<string>();
            foreach (var t in b.GetComponentsInChildren<Text>()) if (!string.IsNullOrEmpty(t.text)) parts.Add(t.text);
            foreach (var t in b.GetComponentsInChildren<TMP_Text>()) if (!string.IsNullOrEmpty(t.text)) parts.Add(t.text);
            return parts.Count > 0 ? string.Join(" ", parts) : "[" + b.name + "]";
        }

        static Vector3 Centre(Component c)
        {
            var k = new Vector3[4];
            ((RectTransform)c.transform).GetWorldCorners(k);
            return (k[0] + k[2]) / 2f;
        }

        // A shown text (not a button's) that is the given words, else the first that contains them: where it is on the screen.
        static Vector3? TextAt(string words)
        {
            Vector3? at = null;
            foreach (var g in Object.FindObjectsOfType<MaskableGraphic>())
            {
                string t = g is Text x ? x.text : g is TMP_Text y ? y.text : null;
                if (t == null || !Shown(g) || g.GetComponentInParent<Button>()) continue;
                if (string.Equals(t, words, StringComparison.OrdinalIgnoreCase)) return Centre(g);
                if (at == null && t.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0) at = Centre(g);
            }
            return at;
        }

        // The shown, interactable button whose label is the given text (any case), else the first with a word that starts
        // with it, else the first that contains it.
        // With near: of the buttons so labelled, the one closest to the text that contains near (its own row first).
        public static bool Click(string label, string near = null)
        {
            Button hit = null;
            int rank = 3;
            Vector3? at = near != null ? TextAt(near) : null;
            if (near != null && at == null) return false;
            float best = float.MaxValue;
            foreach (var b in Object.FindObjectsOfType<Button>())
            {
                if (!Shown(b) || !b.IsInteractable()) continue;
                string l = Label(b);
                if (at != null)
                {
                    var d = Centre(b) - at.Value;
                    float score = Mathf.Abs(d.y) * 4f + Mathf.Abs(d.x);
                    if (string.Equals(l, label, StringComparison.OrdinalIgnoreCase) && score < best) { best = score; hit = b; }
                    continue;
                }
                if (string.Equals(l, label, StringComparison.OrdinalIgnoreCase)) { hit = b; break; }
                int r = Regex.IsMatch(l, @"(?<!\w)" + Regex.Escape(label), RegexOptions.IgnoreCase) ? 1 : l.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 3;
                if (r < rank) { hit = b; rank = r; }
            }
            if (hit == null) return false;
            try { hit.onClick.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            return true;
        }

        public static List<string> Buttons()
        {
            var r = new List<string>();
            foreach (var b in Object.FindObjectsOfType<Button>()) if (Shown(b)) r.Add(Label(b));
            return r;
        }

        // Texts on the UI outside buttons, then what OnGUI drew last frame.
        public static List<string> Texts()
        {
            var r = new List<string>();
            foreach (var t in Object.FindObjectsOfType<Text>()) if (Shown(t) && !t.GetComponentInParent<Button>() && !string.IsNullOrEmpty(t.text)) r.Add(t.text);
            foreach (var t in Object.FindObjectsOfType<TMP_Text>()) if (Shown(t) && !t.GetComponentInParent<Button>() && !string.IsNullOrEmpty(t.text)) r.Add(t.text);
            r.AddRange(GUI.Labels);
            return r;
        }

        // For tests: no objects, time and input back to the start, the same random numbers again.
        public static void Reset()
        {
            Clear();
            Time._time = Time._dt = Time._unscaled = Time._udt = 0f;
            Time._frame = 0;
            Time.timeScale = 1f;
            Input.Reset();
            Random.Seed();
            GUI.Labels.Clear();
        }
    }
}
