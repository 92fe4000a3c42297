using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UI.GearPopup;
using UnityEngine;

namespace DamageInsight.Patches;

/// <summary>
/// Puts the item details beside the popup box, on whichever side has room, vertically centred on the box.
/// Only one or two details are moved; with more, they stay at their home positions.
/// </summary>
[HarmonyPatch(typeof(GearPopup), nameof(GearPopup.ProcessDetailView))]
public static class DetailsBesidePatch
{
    /// <summary>
    /// In the popup's local units. It is scaled by lossyScale.x into world units, the units the
    /// corners are measured in.
    /// </summary>
    const float Gap = 4f;

    static void Postfix(GearPopup __instance)
    {
        Guard.Run("Details beside the box", () => Layout(__instance));
    }

    /// <summary>The details' first positions, captured once, so each layout starts from them.</summary>
    static readonly Dictionary<int, Vector3> Home = new Dictionary<int, Vector3>();
    /// <summary>
    /// A shared buffer for GetWorldCorners, reused on every call to avoid allocating.
    /// </summary>
    static readonly Vector3[] Corners = new Vector3[4];

    static void Layout(GearPopup popup)
    {
        var container = popup._detailContainer;
        if (container == null || !container.activeSelf) return;
        var canvas = Scenes.Scene<Scenes.GameBase>.instance?.uiManager?.gearPopupCanvas;
        // Only the popup shown on the gear popup canvas is laid out. Other popups keep their own
        // placement.
        if (canvas == null || canvas.gearPopup != popup || canvas._canvas == null) return;

        var details = new List<RectTransform>();
        foreach (Transform child in container.transform)
            if (child.gameObject.activeSelf && child is RectTransform r)
            {
                // The home position is recorded the first time a detail is seen active. Later
                // moves never overwrite it.
                if (!Home.ContainsKey(r.GetInstanceID())) Home[r.GetInstanceID()] = r.localPosition;
                details.Add(r);
            }
        if (details.Count == 0) return;
        // Resetting before the count check sends previously moved details home when more than two
        // are now active.
        foreach (var d in details) d.localPosition = Home[d.GetInstanceID()];
        if (details.Count > 2) return;

        var box = (RectTransform)popup.transform;
        var (boxL, boxR, boxB, boxT) = Bounds(box);
        var (screenL, screenR, screenB, screenT) = Bounds(canvas._canvas);
        float scale = box.lossyScale.x;
        float gap = Gap * scale;

        // With two details, the one with the larger pivot.x is passed first, so it takes the left
        // slot in Place.
        var largestFirst = details.OrderByDescending(d => d.pivot.x).ToList();
        var widths = largestFirst.Select(d => Width(d)).ToList();
        var lefts = BesideLayout.Place(boxL, boxR, screenL, screenR, gap, widths);
        // When nothing fits, the details stay at their home positions set above.
        if (lefts == null) return;

        float boxCenter = (boxB + boxT) / 2;
        for (int i = 0; i < largestFirst.Count; i++)
        {
            var d = largestFirst[i];
            float height = Height(d);
            // The detail is centred on the box but kept a gap inside the screen. Max stops the
            // upper limit from dropping below the lower one for a detail taller than the screen;
            // it then sits at screenB + gap. Example: box centre 90, height 50, screen 0 to 100,
            // gap 4 gives 65, clamped to 46.
            float bottom = Mathf.Clamp(boxCenter - height / 2, screenB + gap, Mathf.Max(screenB + gap, screenT - gap - height));
            var position = d.position;
            // Place returns left edges, so the pivot's offset into the width is added back.
            position.x = lefts[i] + d.pivot.x * widths[i];
            position.y = bottom + d.pivot.y * height;
            d.position = position;
        }
    }

    static (float l, float r, float b, float t) Bounds(RectTransform rect)
    {
        rect.GetWorldCorners(Corners);
        // GetWorldCorners orders the corners from bottom-left clockwise, so 0 is bottom-left and 2
        // is top-right.
        return (Corners[0].x, Corners[2].x, Corners[0].y, Corners[2].y);
    }

    static float Width(RectTransform rect) { var (l, r, _, _) = Bounds(rect); return r - l; }
    static float Height(RectTransform rect) { var (_, _, b, t) = Bounds(rect); return t - b; }
}

public static class BesideLayout
{
    /// <summary>
    /// Where each column's left edge goes, in the order of the given widths.
    /// One column: right of the box when it fits there, else left of it. Two: the first left and the second right,
    /// else both on the right, else both on the left. Null when none fits.
    /// </summary>
    public static float[] Place(float popupLeft, float popupRight, float screenLeft, float screenRight, float gap, IReadOnlyList<float> widths)
    {
        // Each side reserves a gap at both ends, one at the box and one at the screen edge.
        // Example: box left 300, screen left 0, gap 4 gives 292.
        float leftSpace = popupLeft - screenLeft - 2 * gap;
        float rightSpace = screenRight - popupRight - 2 * gap;
        if (widths.Count == 1)
        {
            float w = widths[0];
            if (rightSpace >= w) return new[] { popupRight + gap };
            if (leftSpace >= w) return new[] { popupLeft - gap - w };
            return null;
        }
        if (widths.Count == 2)
        {
            float w0 = widths[0], w1 = widths[1];
            if (leftSpace >= w0 && rightSpace >= w1) return new[] { popupLeft - gap - w0, popupRight + gap };
            if (rightSpace >= w0 + gap + w1) return new[] { popupRight + gap, popupRight + gap + w0 + gap };
            // Both go on the left, with the second column against the box and the first further
            // out.
            if (leftSpace >= w0 + gap + w1) return new[] { popupLeft - gap - w1 - gap - w0, popupLeft - gap - w1 };
            return null;
        }
        return null;
    }
}
