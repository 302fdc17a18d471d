// Stand-in for TextMeshPro: text components that keep their text and lay it out in plain lines (textInfo), no glyphs drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4609, Midline = 4610, MidlineRight = 4612, CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index, lineNumber;
        public bool isVisible;
        public Vector3 origin;
        public float xAdvance;
    }

    public struct TMP_LineInfo
    {
        public int characterCount, visibleCharacterCount, firstCharacterIndex, lastCharacterIndex;
        public float ascender, descender, baseline, lineHeight, width, marginLeft, marginRight;
    }

    public class TMP_TextInfo
    {
        public int characterCount, lineCount, wordCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public void SetText(string t) => text = t;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextWrappingModes textWrappingMode { get => enableWordWrapping ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; set => enableWordWrapping = value != TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public Vector4 margin { get; set; }
        public float lineSpacing { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public TMP_TextInfo textInfo { get; private set; } = new TMP_TextInfo();

        float LineHeight(float size) => size * (1.2f + lineSpacing / 100f);
        float Advance(float size) => size * 0.5f + characterSpacing * size / 100f;
        Rect Area { get { var rt = rectTransform; var r = rt ? rt.rect : new Rect(0, 0, 0, 0); var m = margin; return Rect.MinMaxRect(r.xMin + m.x, r.yMin + m.w, r.xMax - m.z, r.yMax - m.y); } }

        static readonly Regex Tag = new Regex(@"<(/?)([a-z\-]+)(?:=([^>]*))?>", RegexOptions.IgnoreCase);

        // Words are wrapped at the area's width (less <margin> tags); lines count down from its top.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            float size = fontSize, lh = LineHeight(size), adv = Advance(size);
            Rect area = Area;
            var chars = new List<TMP_CharacterInfo>();
            var lines = new List<TMP_LineInfo>();
            float ml = 0f, mr = 0f, x = 0f;
            int lineStart = 0, lastSpace = -1;
            string s = _text;

            void Close(int end)
            {
                float top = area.yMax - lines.Count * lh;
                int n = end - lineStart;
                lines.Add(new TMP_LineInfo
                {
                    firstCharacterIndex = lineStart, lastCharacterIndex = Math.Max(lineStart, end - 1), characterCount = n, visibleCharacterCount = n,
                    ascender = top, descender = top - lh, baseline = top - size, lineHeight = lh, width = n * adv, marginLeft = ml, marginRight = mr
                });
                for (int k = lineStart; k < end; k++) { var c = chars[k]; c.lineNumber = lines.Count - 1; chars[k] = c; }
                lineStart = end; x = 0f; lastSpace = -1;
            }

            for (int i = 0; i < s.Length; i++)
            {
                if (richText && s[i] == '<')
                {
                    var m = Tag.Match(s, i);
                    if (m.Success && m.Index == i)
                    {
                        string name = m.Groups[2].Value.ToLowerInvariant();
                        float.TryParse(m.Groups[3].Value.Trim('"', ' ', '%').Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float v);
                        if (name == "margin-left") ml = m.Groups[1].Length > 0 ? 0f : v;
                        else if (name == "margin-right") mr = m.Groups[1].Length > 0 ? 0f : v;
                        else if (name == "margin") ml = mr = m.Groups[1].Length > 0 ? 0f : v;
                        else if (name == "br") { Close(chars.Count); }
                        i += m.Length - 1;
                        continue;
                    }
                }
                if (s[i] == '\n') { Close(chars.Count); continue; }
                float width = area.width - ml - mr;
                if (enableWordWrapping && x + adv > width + 0.01f && chars.Count > lineStart)
                {
                    if (s[i] == ' ') { Close(chars.Count); continue; }
                    if (lastSpace > lineStart)
                    {
                        int cut = lastSpace + 1;
                        var moved = chars.GetRange(cut, chars.Count - cut);
                        chars.RemoveRange(cut, chars.Count - cut);
                        Close(cut);
                        foreach (var c in moved) { var k = c; k.origin = new Vector3(area.xMin + ml + x, 0); chars.Add(k); x += adv; }
                    }
                    else Close(chars.Count);
                }
                if (s[i] == ' ') lastSpace = chars.Count;
                chars.Add(new TMP_CharacterInfo { character = s[i], index = i, isVisible = !char.IsWhiteSpace(s[i]), origin = new Vector3(area.xMin + ml + x, 0), xAdvance = area.xMin + ml + x + adv });
                x += adv;
            }
            if (chars.Count > lineStart || lines.Count == 0 && s.Length > 0) Close(chars.Count);
            int words = 0;
            for (int k = 0; k < chars.Count; k++) if (!char.IsWhiteSpace(chars[k].character) && (k == 0 || char.IsWhiteSpace(chars[k - 1].character))) words++;
            textInfo = new TMP_TextInfo { characterInfo = chars.ToArray(), characterCount = chars.Count, lineInfo = lines.ToArray(), lineCount = lines.Count, wordCount = words };
        }

        public float preferredWidth => TextLayoutWidth();
        public float preferredHeight { get { ForceMeshUpdate(); return textInfo.lineCount * LineHeight(fontSize); } }
        float TextLayoutWidth()
        {
            float w = 0f;
            foreach (var l in (richText ? Tag.Replace(_text, "") : _text).Split('\n')) w = Math.Max(w, l.Length * Advance(fontSize));
            return w + margin.x + margin.z;
        }
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string t) { string o = _text; _text = t ?? ""; var v = GetPreferredValues(); _text = o; return v; }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        string _text = "";
        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused => UnityEngine.EventSystems.EventSystem.current && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == gameObject;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public string text { get => _text; set { if (_text == value) return; _text = value ?? ""; onValueChanged.Invoke(_text); } }
        public void ActivateInputField() => Select();
        public void DeactivateInputField() { if (isFocused) UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null); }
    }
}
