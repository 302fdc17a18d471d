// Stand-in for Unity's immediate-mode GUI: the calls OnGUI makes; labels are kept so the example can show them.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
    public class GUIStyleState { public Color textColor { get; set; } = Color.white; }
    public sealed class GUISkin { public GUIStyle label { get; } = new GUIStyle { fontSize = 13 }; }

    public static class GUI
    {
        internal static readonly List<string> Labels = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void Begin() { Labels.Clear(); color = Color.white; matrix = Matrix4x4.identity; }

        // A label drawn twice in a row (text and its shadow) is one text on screen.
        public static void Label(Rect r, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text) && color.a > 0f && (Labels.Count == 0 || Labels[Labels.Count - 1] != text)) Labels.Add(text);
        }
        public static void DrawTexture(Rect r, Texture t) { }
    }

    public static class GUIUtility
    {
        // The clipboard.
        public static string systemCopyBuffer { get; set; } = "";
    }
}
