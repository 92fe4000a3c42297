/*
 * Keeps one text child under a skill icon and finds it again by its fixed object name on each
 * call. The label is created only when non-empty text first arrives and is reused after that.
 * Empty text then blanks it rather than removing it.
 */
using UnityEngine;
using TMPro;

namespace DamageInsight.UI
{
    /// <summary>The remaining-cooldown number built under a skill icon.</summary>
    public static class CooldownLabel
    {
        private const string Name = "DamageInsight Cooldown";

        /// <summary>Show this text under the icon; empty text hides it.</summary>
        public static void Set(Transform icon, string text, TMP_FontAsset font)
        {
            // The label is looked up by name on every call, not cached, so an icon that has lost
            // its child gets a new label with its next non-empty text.
            Transform child = icon.Find(Name);
            TextMeshProUGUI label = child != null ? child.GetComponent<TextMeshProUGUI>() : null;
            if (label == null)
            {
                if (text.Length == 0)
                {
                    return;
                }
                label = Create(icon, font);
            }
            // Text and colour are written only when they differ, and opacity is read from the
            // setting on every call, so a changed setting shows on the next update.
            if (label.text != text)
            {
                label.text = text;
            }
            float opacity = Mathf.Clamp01(Plugin.CooldownTickerOpacity.Value);
            if (!Mathf.Approximately(label.color.a, opacity))
            {
                label.color = new Color(1, 1, 1, opacity);
            }
        }

        private static TextMeshProUGUI Create(Transform icon, TMP_FontAsset font)
        {
            GameObject go = new GameObject(Name, typeof(RectTransform));
            go.transform.SetParent(icon, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Corner anchors with zero offsets stretch the label over the whole icon rectangle.
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                label.font = font;
            }
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            // The label is not a raycast target, so pointer events reach the icon beneath it;
            // auto-sizing between 4 and 40 keeps longer text inside the icon.
            label.raycastTarget = false;
            label.enableAutoSizing = true;
            label.fontSizeMin = 4;
            label.fontSizeMax = 40;
            label.margin = new Vector4(1, 1, 1, 1);
            label.color = new Color(1, 1, 1, Mathf.Clamp01(Plugin.CooldownTickerOpacity.Value));
            label.outlineWidth = 0.25f;
            label.outlineColor = new Color32(0, 0, 0, 255);
            return label;
        }
    }
}
