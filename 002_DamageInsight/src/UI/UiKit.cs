using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    /// <summary>
    /// Builds the mod's own UI: overlay canvases on a 1920 by 1080 virtual screen, images, texts and
    /// chips (the mod's one button style), placed from the parent's top-left corner with y going down.
    /// </summary>
    public static class UiKit
    {
        /// <summary>The virtual screen the canvases are laid out on, scaled to the real screen's height.</summary>
        private static readonly Vector2 Reference = new Vector2(1920f, 1080f);
        private const float ChipFont = 18f;
        private const float ChipHeight = 36f;
        private static readonly Color Ink = new Color32(236, 234, 247, 255);
        private static readonly Color ChipInkOff = new Color32(190, 186, 214, 255);

        /// <summary>The accent colour of a lit chip.</summary>
        public static readonly Color ChipOn = new Color32(90, 80, 200, 255);

        /// <summary>The colour of secondary text.</summary>
        public static readonly Color DimTextColor = new Color32(156, 151, 196, 255);

        /// <summary>Screen pixels per canvas unit; 0 when the screen has no size yet.</summary>
        public static float CanvasScale => Screen.height / Reference.y;

        /// <summary>The canvas in its own units: 1080 high, as wide as the screen's shape makes it.</summary>
        public static Vector2 CanvasSize => CanvasScale > 0f ? new Vector2(Screen.width / CanvasScale, Reference.y) : Reference;

        private static TextMeshProUGUI _measure;

        /// <summary>A screen-space overlay canvas of its own, kept across scenes, drawn at the given order.</summary>
        public static Canvas OverlayCanvas(string name, int order)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = Reference;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;
            return canvas;
        }

        /// <summary>An empty UI child.</summary>
        public static RectTransform Rect(string name, Transform parent)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>A child image of one colour, or of a sprite tinted by it.</summary>
        public static Image Image(string name, Transform parent, Color color, Sprite sprite = null)
        {
            var image = Rect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            image.sprite = sprite;
            return image;
        }

        /// <summary>A child text; a null colour is the default ink. Texts never catch the mouse.</summary>
        public static TextMeshProUGUI Text(string name, Transform parent, string text, float size, TextAlignmentOptions align, Color? color = null)
        {
            var label = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.alignment = align;
            label.color = color ?? Ink;
            label.raycastTarget = false;
            return label;
        }

        /// <summary>Places a rect at x from the parent's left and y down from its top, w wide and h high.</summary>
        public static RectTransform Place(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        /// <summary>Stretches a rect over its parent, the same inset on every side.</summary>
        public static RectTransform Fill(RectTransform rect, float inset = 0f)
        {
            return Stretch(rect, inset, inset, inset, inset);
        }

        /// <summary>Stretches a rect over its parent, with each side's inset.</summary>
        public static RectTransform Stretch(RectTransform rect, float left = 0f, float top = 0f, float right = 0f, float bottom = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(-(left + right), -(top + bottom));
            rect.anchoredPosition = new Vector2((left - right) / 2f, (bottom - top) / 2f);
            return rect;
        }

        /// <summary>The width a chip's label takes on one line.</summary>
        public static float ChipWidth(string label)
        {
            if (_measure == null)
            {
                var go = new GameObject("UiKit measure", typeof(RectTransform));
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.SetActive(false);
                _measure = go.AddComponent<TextMeshProUGUI>();
                _measure.fontSize = ChipFont;
                _measure.enableWordWrapping = false;
            }
            return _measure.GetPreferredValues(label ?? "", 10000f, ChipHeight).x;
        }

        /// <summary>A dark outline round a label, so it reads over the game.</summary>
        public static void Outline(TMP_Text text, float width = 0.2f)
        {
            text.outlineWidth = width;
            text.outlineColor = new Color32(0, 0, 0, 255);
        }

        /// <summary>Calls back with true when the mouse comes over the object, false when it leaves.</summary>
        public static void OnHover(GameObject go, Action<bool> hovered)
        {
            var hover = go.GetComponent<Hover>();
            if (hover == null) hover = go.AddComponent<Hover>();
            hover.Changed += hovered;
        }

        private sealed class Hover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public event Action<bool> Changed;
            private bool _over;

            public void OnPointerEnter(PointerEventData eventData) => Set(true);
            public void OnPointerExit(PointerEventData eventData) => Set(false);
            // A hidden object is no longer under the mouse.
            private void OnDisable() => Set(false);

            private void Set(bool over)
            {
                if (_over == over) return;
                _over = over;
                Guard.Run("Hover", () => Changed?.Invoke(over));
            }
        }

        /// <summary>
        /// The mod's button: a coloured box with a centred label. Off it is dimmed, on it shows its colour;
        /// it lights up under the mouse, and a click plays the menu's select sound.
        /// </summary>
        public sealed class Chip
        {
            public readonly Image Background;
            public readonly TextMeshProUGUI Label;

            /// <summary>Whether a click plays the menu sound; off where the action plays its own.</summary>
            public bool ClickSound = true;

            /// <summary>Called with true when the mouse comes over the chip, false when it leaves.</summary>
            public Action<bool> Hovered;

            private Color _color;
            private Color? _ink;
            private bool _on;
            private bool _over;

            public Chip(Transform parent, string label, float x, float y, float width, Action onClick, Color? color = null)
            {
                _color = color ?? ChipOn;
                Background = Image("Chip", parent, _color);
                Place(Background.rectTransform, x, y, width, ChipHeight);
                var button = Background.gameObject.AddComponent<Button>();
                button.targetGraphic = Background;
                button.transition = Selectable.Transition.None;
                button.onClick.AddListener(() =>
                {
                    if (ClickSound) MenuSounds.Play(MenuSounds.Kind.Select);
                    if (onClick != null) Guard.Run("Button " + label, onClick);
                });
                Label = Text("Label", Background.rectTransform, label, ChipFont, TextAlignmentOptions.Center);
                Label.enableWordWrapping = false;
                Fill(Label.rectTransform, 4f);
                OnHover(Background.gameObject, over =>
                {
                    _over = over;
                    Paint();
                    Hovered?.Invoke(over);
                });
                Paint();
            }

            /// <summary>Lit in its colour, or dimmed.</summary>
            public void SetOn(bool on)
            {
                _on = on;
                Paint();
            }

            /// <summary>Gives the chip another colour and ink.</summary>
            public void SetColor(Color back, Color ink)
            {
                _color = back;
                _ink = ink;
                Paint();
            }

            private void Paint()
            {
                if (Background == null || Label == null) return;
                Color back = _on ? _color : new Color(_color.r * 0.45f, _color.g * 0.45f, _color.b * 0.45f, _color.a);
                // Under the mouse the box lights up a little.
                if (_over) back = Color.Lerp(back, Color.white, 0.18f);
                Background.color = back;
                Label.color = _ink ?? (_on ? Ink : ChipInkOff);
            }
        }
    }
}
