/*
 * Shows stacked text messages in one panel at the top center of the screen, each stored under an
 * id with an expiry time. The first Show creates the singleton component. Show and Hide change the
 * message table and mark it dirty. Update drops expired entries and redraws only when something
 * changed. Draw builds the overlay canvas the first time it is needed, hides it when no messages
 * remain, and sizes the panel to fit the text.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    // Top-center message stack.
    public sealed class Notice : MonoBehaviour
    {
        /// <summary>
        /// Panel width in pixels; the text gets this minus 36, matching the 18-pixel side insets
        /// given to Stretch.
        /// </summary>
        private const float Width = 980f;

        /// <summary>
        /// Created by the first Show on an object kept across scene loads; Hide before that does
        /// nothing.
        /// </summary>
        private static Notice _instance;
        /// <summary>
        /// Keyed by id, so showing an id again replaces its text and expiry instead of adding a
        /// second line; until is in Time.unscaledTime seconds.
        /// </summary>
        private readonly Dictionary<string, (string text, float until)> _messages = new Dictionary<string, (string, float)>();

        private Canvas _canvas;
        private RectTransform _panel;
        private TextMeshProUGUI _text;
        /// <summary>
        /// Update rebuilds the text and layout only when this is set, not every frame.
        /// </summary>
        private bool _dirty;

        public static void Show(string id, string text, float seconds = 0f)
        {
            Guard.Run("Notice", () =>
            {
                if (_instance == null)
                {
                    var go = new GameObject("DamageInsight_Notice");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<Notice>();
                }
                // A seconds value of 0 or less keeps the message until Hide; seconds 5 at
                // unscaledTime 100 gives an expiry of 105.
                _instance._messages[id] = (text, seconds > 0 ? Time.unscaledTime + seconds : float.MaxValue);
                _instance._dirty = true;
            });
        }

        public static void Hide(string id)
        {
            if (_instance != null && _instance._messages.Remove(id)) _instance._dirty = true;
        }

        private void Update()
        {
            var now = Time.unscaledTime;
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            var expired = new List<string>();
            foreach (var kv in _messages)
            {
                if (kv.Value.until <= now) expired.Add(kv.Key);
            }
            foreach (var k in expired) _messages.Remove(k);
            if (expired.Count > 0) _dirty = true;
            if (!_dirty) return;
            _dirty = false;
            Guard.Run("Notice", Draw);
        }

        private void Draw()
        {
            // The canvas is disabled rather than destroyed, so the next message reuses it.
            if (_messages.Count == 0)
            {
                if (_canvas != null) _canvas.enabled = false;
                return;
            }
            if (_canvas == null)
            {
                _canvas = UiKit.OverlayCanvas("DamageInsight_Notice", 5200);
                var panel = UiKit.Image("Panel", _canvas.transform, new Color32(27, 18, 36, 238));
                _panel = panel.rectTransform;
                _panel.pivot = _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 1f);

                var outline = panel.gameObject.AddComponent<Outline>();
                outline.effectColor = UiKit.ChipOn;
                outline.effectDistance = new Vector2(2f, -2f);

                _text = UiKit.Text("Text", _panel, "", 19f, TextAlignmentOptions.TopLeft);
                UiKit.Stretch(_text.rectTransform, 18f, 12f, 18f, 12f);
            }
            _canvas.enabled = true;

            var sb = new StringBuilder("<color=#F2D78B>SkulInsight QoL</color>");
            foreach (var m in _messages.Values) sb.Append('\n').Append(m.text);
            _text.text = sb.ToString();

            var inner = Width - 36f;
            // Height is the wrapped text height plus 24 for the 12-pixel top and bottom insets,
            // with a floor of 60; 100 pixels of text gives 124.
            var h = _text.GetPreferredValues(_text.text, inner, 0).y + 24f;
            _panel.anchoredPosition = new Vector2(0f, -24f);
            _panel.sizeDelta = new Vector2(Width, Mathf.Max(60f, h));
        }
    }
}
