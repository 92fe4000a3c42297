// Stand-in for TextMesh Pro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset, TMP_InputField): not the real
// package. Texts hold their values; nothing is drawn. Sizes (preferred values, line counts) are a plain estimate
// from the length of the text: half the font size for each character, 1.2 times the font size for each line.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        MidlineLeft,
        MidlineRight,
        BottomLeft,
        Bottom,
        BottomRight
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Italic = 2
    }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Settings : ScriptableObject
    {
        // The fonts every text falls back to for glyphs its own font lacks.
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public class TMP_TextInfo
    {
        public int lineCount;
    }

    public abstract class TMP_Text : Graphic
    {
        private string content = string.Empty;

        public virtual string text
        {
            get => content;
            set => content = value ?? string.Empty;
        }

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; } = 18f;

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; }

        public bool richText { get; set; } = true;

        public TextAlignmentOptions alignment { get; set; }

        public float characterSpacing { get; set; }

        public Vector4 margin { get; set; }

        public float outlineWidth { get; set; }

        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public FontStyles fontStyle { get; set; }

        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        public float preferredWidth => GetPreferredValues(text).x;

        public float preferredHeight => GetPreferredValues(text).y;

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var (w, lines) = Measure(text, enableWordWrapping ? width : float.PositiveInfinity);
            return new Vector2(w, lines * fontSize * 1.2f);
        }

        // The line count for the text as it stands in its rectangle.
        public void ForceMeshUpdate()
        {
            var width = enableWordWrapping ? rectTransform.rect.width - margin.x - margin.z : float.PositiveInfinity;
            // TMP fills the whole text info, such as characters and words, but this stub sets only
            // lineCount. Empty text counts as 0 lines here, though Measure would count 1.
            textInfo.lineCount = text.Length == 0 ? 0 : Measure(text, width).lines;
        }

        private (float width, int lines) Measure(string text, float width)
        {
            // TMP strips only the tags it knows and shows unknown ones as text. This regex removes
            // anything between '<' and '>'.
            var plain = richText ? Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty) : text ?? string.Empty;
            var charWidth = fontSize * 0.5f + characterSpacing * fontSize / 100f;
            var widest = 0f;
            var lines = 0;
            foreach (var line in plain.Split('\n'))
            {
                var lineWidth = line.Length * charWidth;
                // A line wraps into as many rows as its width needs, rounded up. Ten characters at
                // fontSize 20 are 100 wide, so a width of 30 gives 4 lines, a widest value of 30
                // and a preferred height of 96.
                var wraps = width > 0f && lineWidth > width ? Mathf.CeilToInt(lineWidth / width) : 1;
                widest = Mathf.Max(widest, wraps > 1 ? width : lineWidth);
                lines += wraps;
            }
            return (widest, lines);
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    // Focus comes from ActivateInputField or from being selected in the event system; typing is done by setting text.
    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string content = string.Empty;

        public RectTransform textViewport { get; set; }

        public TMP_Text textComponent { get; set; }

        public Graphic placeholder { get; set; }

        public TMP_FontAsset fontAsset { get; set; }

        public float pointSize { get; set; }

        public bool richText { get; set; } = true;

        public int characterLimit { get; set; }

        public LineType lineType { get; set; }

        public bool restoreOriginalTextOnEscape { get; set; } = true;

        public bool onFocusSelectAll { get; set; } = true;

        public Color caretColor { get; set; } = Color.white;

        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public bool isFocused { get; private set; }

        public string text
        {
            get => content;
            set
            {
                var next = value ?? string.Empty;
                if (characterLimit > 0 && next.Length > characterLimit)
                {
                    next = next.Substring(0, characterLimit);
                }
                if (lineType == LineType.SingleLine)
                {
                    next = next.Replace("\n", string.Empty).Replace("\r", string.Empty);
                }
                if (next == content)
                {
                    return;
                }
                content = next;
                if (textComponent != null)
                {
                    textComponent.text = next;
                }
                if (placeholder != null)
                {
                    placeholder.enabled = next.Length == 0;
                }
                onValueChanged.Invoke(next);
            }
        }

        public void ActivateInputField()
        {
            if (interactable && isActiveAndEnabled)
            {
                // TMP activates the field on its next update, so isFocused turns true a frame
                // later. Here it turns true at once.
                isFocused = true;
            }
        }

        public void DeactivateInputField()
        {
            isFocused = false;
        }

        public void OnSelect(BaseEventData eventData) => ActivateInputField();

        public void OnDeselect(BaseEventData eventData) => DeactivateInputField();
    }
}
