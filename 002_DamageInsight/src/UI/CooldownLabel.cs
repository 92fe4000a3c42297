/*
 * Keeps one centred text label over an ability icon, as a child found by its fixed name. Set looks
 * the child up on each call and creates it through Create only when there is text to show. It
 * writes text and colour only when they differ from the current values.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI;

public static class CooldownLabel
{
    private const string Name = "DamageInsight Cooldown";

    public static void Set(Transform icon, string text, TMP_FontAsset font)
    {
        Transform child = icon.Find(Name);
        TextMeshProUGUI label = child != null ? child.GetComponent<TextMeshProUGUI>() : null;
        if (label == null)
        {
            // Empty text never creates a label. An existing label is instead set to empty.
            if (text.Length == 0)
                return;
            label = Create(icon, font);
        }

        if (label.text != text)
            label.text = text;
        // The opacity comes from config on every call and is clamped to 0..1, so changes apply to
        // existing labels too.
        float opacity = Mathf.Clamp01(Plugin.CooldownTickerOpacity.Value);
        if (!Mathf.Approximately(label.color.a, opacity))
            label.color = new Color(1f, 1f, 1f, opacity);
    }

    private static TextMeshProUGUI Create(Transform icon, TMP_FontAsset font)
    {
        var obj = new GameObject(Name, typeof(RectTransform));
        obj.transform.SetParent(icon, false);
        var rect = (RectTransform)obj.transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Zero offsets with anchors at 0 and 1 stretch the label over the whole icon.
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        var label = obj.AddComponent<TextMeshProUGUI>();
        if (font != null)
            label.font = font;
        label.alignment = TextAlignmentOptions.Center;
        label.enableWordWrapping = false;
        label.raycastTarget = false;
        // Auto-sizing between 4 and 30 points lets longer labels such as "2m+" shrink to fit small
        // icons.
        label.enableAutoSizing = true;
        label.fontSizeMin = 4f;
        label.fontSizeMax = 30f;
        label.margin = new Vector4(1f, 1f, 1f, 1f);
        label.color = new Color(1f, 1f, 1f, Mathf.Clamp01(Plugin.CooldownTickerOpacity.Value));
        label.outlineWidth = 0.25f;
        label.outlineColor = new Color32(0, 0, 0, 255);
        return label;
    }
}
