// Stand-in for Unity's immediate-mode GUI: the calls OnGUI makes; labels are kept so the example can show them.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; richText = other.richText;
            wordWrap = other.wordWrap; clipping = other.clipping; font = other.font; normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public Vector2 CalcSize(GUIContent c) => new Vector2((c.text ?? "").Length * (fontSize > 0 ? fontSize : 13) * 0.5f, (fontSize > 0 ? fontSize : 13) * 1.2f);
    }
    public class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }
    public enum TextClipping { Overflow, Clip }
    public class GUIContent { public string text; public GUIContent(string t) { text = t; } }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { fontSize = 13, wordWrap = true };
        public GUIStyle box { get; } = new GUIStyle { fontSize = 13 };
        public GUIStyle button { get; } = new GUIStyle { fontSize = 13, alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        internal static readonly List<string> Labels = new List<string>();
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void Begin() { color = backgroundColor = contentColor = Color.white; matrix = Matrix4x4.identity; enabled = true; }

        public static void Label(Rect r, string text) => Label(r, text, skin.label);
        public static void Label(Rect r, string text, GUIStyle style) { if (!string.IsNullOrEmpty(text) && color.a > 0f) Labels.Add(text); }
        public static void Box(Rect r, string text) => Label(r, text);
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) { }
    }

    public static class GUIUtility
    {
        // The clipboard.
        public static string systemCopyBuffer { get; set; } = "";
    }
}
