/*
 * After the gear popup builds its detail view, moves one or two visible detail cards beside the
 * popup box while keeping them on the canvas. Layout first returns every visible card to its
 * remembered home position, so repeated calls start from the same spot and no offset builds up;
 * with more than two cards, or when BesideLayout.Place finds no room, the cards stay there. Place
 * works only on world-space numbers and returns left edges, which Layout turns into pivot
 * positions, centring each card vertically on the popup. The work runs inside Guard.Run, so an
 * exception is reported instead of reaching the game's popup code.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UI.GearPopup;
using UnityEngine;

namespace DamageInsight.Patches
{
    [HarmonyPatch(typeof(GearPopup), nameof(GearPopup.ProcessDetailView))]
    public static class DetailsBesidePatch
    {
        private const float Gap = 4f;

        // Where the game first put each card, by instance id; every layout starts from there.
        private static readonly Dictionary<int, Vector3> Home = new Dictionary<int, Vector3>();

        /// <summary>
        /// One buffer shared by every Bounds call.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static void Postfix(GearPopup __instance)
        {
            Guard.Run("Details beside the box", () => Layout(__instance));
        }

        private static void Layout(GearPopup popup)
        {
            GameObject container = popup._detailContainer;
            if (container == null || !container.activeSelf) return;

            GearPopupCanvas owner = Scenes.Scene<Scenes.GameBase>.instance?.uiManager?.gearPopupCanvas;
            // The canvas supplies the screen bounds, so only the popup it owns is laid out.
            if (owner == null || owner.gearPopup != popup || owner._canvas == null) return;

            var cards = new List<RectTransform>();
            foreach (Transform child in container.transform)
            {
                if (!child.gameObject.activeSelf) continue;
                if (!(child is RectTransform card)) continue;

                int id = card.GetInstanceID();
                // Stored only on first sight, so a position this patch set later is never taken as
                // home.
                if (!Home.ContainsKey(id)) Home[id] = card.localPosition;

                cards.Add(card);
            }
            if (cards.Count == 0) return;

            foreach (var card in cards) card.localPosition = Home[card.GetInstanceID()];
            if (cards.Count > 2) return;

            RectTransform popupRect = (RectTransform)popup.transform;
            (float left, float right, float bottom, float top) = Bounds(popupRect);
            (float screenLeft, float screenRight, float screenBottom, float screenTop) = Bounds(owner._canvas);

            float scale = popupRect.lossyScale.x;
            float gap = Gap * scale;

            // The card whose pivot lies furthest right is placed first.
            var ordered = cards.OrderByDescending(b => b.pivot.x).ToList();
            var widths = ordered.Select(Width).ToList();
            var lefts = BesideLayout.Place(left, right, screenLeft, screenRight, gap, widths);
            if (lefts == null) return;

            float centre = (bottom + top) / 2f;
            for (int i = 0; i < ordered.Count; i++)
            {
                RectTransform card = ordered[i];
                float height = Height(card);
                // The upper limit is raised to the lower one when a card is taller than the room,
                // so the card pins at the bottom margin. Centre 100, height 40 gives 80.
                float y = Mathf.Clamp(centre - height / 2f, screenBottom + gap, Mathf.Max(screenBottom + gap, screenTop - gap - height));

                Vector3 position = card.position;
                // Position refers to the pivot, so left 200, pivot 0.5, width 100 gives x 250.
                position.x = lefts[i] + card.pivot.x * widths[i];
                position.y = y + card.pivot.y * height;
                card.position = position;
            }
        }

        private static (float left, float right, float bottom, float top) Bounds(RectTransform rect)
        {
            rect.GetWorldCorners(Corners);
            // Corner 0 is bottom-left and corner 2 top-right.
            return (Corners[0].x, Corners[2].x, Corners[0].y, Corners[2].y);
        }

        private static float Width(RectTransform rect)
        {
            (float left, float right, _, _) = Bounds(rect);
            return right - left;
        }

        private static float Height(RectTransform rect)
        {
            (_, _, float bottom, float top) = Bounds(rect);
            return top - bottom;
        }
    }

    public static class BesideLayout
    {
        // Returns the left edge of each card beside the popup, or null when they do not fit.
        public static float[] Place(float popupLeft, float popupRight, float screenLeft, float screenRight, float gap, IReadOnlyList<float> widths)
        {
            // Room counted from the popup's edges to the screen's, less a gap on each side.
            float leftRoom = popupLeft - screenLeft - 2 * gap;
            // Two gaps keep one gap from the popup and one from the screen edge: screen right
            // 1000, popup right 700, gap 4 gives 292, and a card that wide spans 704 to 996.
            float rightRoom = screenRight - popupRight - 2 * gap;
            // One card tries the right side first.
            if (widths.Count == 1)
            {
                float width = widths[0];
                if (rightRoom >= width) return new[] { popupRight + gap };
                if (leftRoom >= width) return new[] { popupLeft - gap - width };
                return null;
            }
            if (widths.Count == 2)
            {
                float first = widths[0], second = widths[1];
                // With two cards, splitting them across both sides is tried first, the first card
                // going left.
                if (leftRoom >= first && rightRoom >= second) return new[] { popupLeft - gap - first, popupRight + gap };
                if (rightRoom >= first + gap + second) return new[] { popupRight + gap, popupRight + gap + first + gap };
                // First card outermost: popup left 500, gap 4, widths 100 and 80 give 312 and 416.
                if (leftRoom >= first + gap + second) return new[] { popupLeft - gap - second - gap - first, popupLeft - gap - second };
                return null;
            }
            // Zero or more than two cards get no placement.
            return null;
        }
    }
}
