// Stand-in for TextMeshPro: text components that keep their text and lay it out in plain lines (textInfo); no glyphs drawn.
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Center = 514, BottomLeft = 1025, MidlineLeft = 4609, MidlineRight = 4612
    }
    public enum TextOverflowModes { Overflow }

    public struct TMP_CharacterInfo { public char character; public int index; }
    public struct TMP_LineInfo { public int characterCount, firstCharacterIndex; public float ascender, descender; }

    public class TMP_TextInfo
    {
        public int characterCount, lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex Tag = new Regex(@"<(/?)([a-z\-]+)(?:=([^>]*))?>", RegexOptions.IgnoreCase);
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public TMP_TextInfo textInfo { get; private set; } = new TMP_TextInfo();

        // Plain layout: glyphs half the font size wide, lines 1.2 sizes high counting down from the rect's top,
        // words wrapped at its width less the <margin-left/right> in force.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            float lh = fontSize * 1.2f, adv = fontSize * 0.5f, x = 0f, ml = 0f, mr = 0f;
            Rect area = rectTransform ? rectTransform.rect : new Rect(0, 0, 0, 0);
            var chars = new List<TMP_CharacterInfo>();
            var lines = new List<TMP_LineInfo>();
            int start = 0, space = -1;
            void Close(int end)
            {
                float top = area.yMax - lines.Count * lh;
                lines.Add(new TMP_LineInfo { firstCharacterIndex = start, characterCount = end - start, ascender = top, descender = top - lh });
                start = end; x = 0f; space = -1;
            }
            for (int i = 0; i < _text.Length; i++)
            {
                char c = _text[i];
                Match m;
                if (richText && c == '<' && (m = Tag.Match(_text, i)).Success && m.Index == i)
                {
                    string name = m.Groups[2].Value.ToLowerInvariant();
                    float.TryParse(m.Groups[3].Value.Trim('"', ' ', '%').Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out float v);
                    if (m.Groups[1].Length > 0) v = 0f;
                    if (name == "margin-left" || name == "margin") ml = v;
                    if (name == "margin-right" || name == "margin") mr = v;
                    if (name == "br") Close(chars.Count);
                    i += m.Length - 1;
                    continue;
                }
                if (c == '\n') { Close(chars.Count); continue; }
                if (enableWordWrapping && x + adv > area.width - ml - mr + 0.01f && chars.Count > start)
                {
                    if (c == ' ') { Close(chars.Count); continue; }
                    int cut = space > start ? space + 1 : chars.Count;
                    int moved = chars.Count - cut;
                    Close(cut);
                    x = moved * adv;
                }
                if (c == ' ') space = chars.Count;
                chars.Add(new TMP_CharacterInfo { character = c, index = i });
                x += adv;
            }
            if (chars.Count > start || lines.Count == 0 && _text.Length > 0) Close(chars.Count);
            textInfo = new TMP_TextInfo { characterInfo = chars.ToArray(), characterCount = chars.Count, lineInfo = lines.ToArray(), lineCount = lines.Count };
        }

        /// <summary>
        /// This stub ignores enableAutoSizing and font metrics, so the height is just the line
        /// count times 1.2 font sizes, unlike TextMeshPro.
        /// </summary>
        public float preferredHeight { get { ForceMeshUpdate(); return textInfo.lineCount * fontSize * 1.2f; } }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public bool isFocused => UnityEngine.EventSystems.EventSystem.current && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == gameObject;
    }
}
