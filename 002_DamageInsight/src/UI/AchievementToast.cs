/*
 * Queues earned achievements and shows them one at a time as a notice that drops in from the top,
 * holds, then slides back out. Show only enqueues, creating a persistent GameObject with this
 * component on first use. When nothing is shown, Update takes the next entry and calls Fill, which
 * builds the canvas once and sets the texts, size, icon and chime; Update then drives Animate
 * every frame. Animate clears the shown entry when its time runs out, and that lets the next
 * Update pick up the following one.
 */
using System.Collections.Generic;
using DamageInsight.Achievements;
using DamageInsight.Codex;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.Rewards;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    /// <summary>
    /// The notice an earned achievement gets: a small box dropping in from above the screen, an icon and
    /// the name, held a few seconds and gone. Its own canvas, always above the screens, never blocking
    /// the mouse; earned achievements wait in line and come up one at a time rather than pile up.
    /// </summary>
    public sealed class AchievementToast : MonoBehaviour
    {
        private const float Height = 92f;
        private const float RewardLine = 22f;      // the line the reward takes on top of it
        private const float MinWidth = 440f, MaxWidth = 760f;
        private const float Top = 18f;
        private const float InSeconds = 0.4f, StaySeconds = 4.5f, OutSeconds = 0.45f;

        private static AchievementToast _instance;

        public static void Show(AchievementInfo info)
        {
            if (info == null) return;
            Guard.Run("Achievement notice", () =>
            {
                if (_instance == null)
                {
                    var go = new GameObject("DamageInsight_AchievementToast");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<AchievementToast>();
                }
                _instance._waiting.Enqueue(info);
            });
        }

        private readonly Queue<AchievementInfo> _waiting = new Queue<AchievementInfo>();
        private AchievementInfo _shown;
        private float _time;

        private Canvas _canvas;
        private CanvasGroup _group;
        private RectTransform _box;
        private Image _icon;
        private TextMeshProUGUI _caption, _name, _description, _reward;
        private float _height = Height;

        private void Update()
        {
            if (_shown == null)
            {
                if (_waiting.Count == 0) return;
                _shown = _waiting.Dequeue();
                _time = 0f;
                Guard.Run("Achievement notice", Fill);
            }
            // Unscaled time keeps the notice moving while the game is paused or slowed. The 0.1 s
            // cap per frame stops a long hitch from skipping most of the drop-in.
            _time += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            Guard.Run("Achievement notice", Animate);
        }

        private void Fill()
        {
            if (_canvas == null) Build();
            _canvas.enabled = true;
            _caption.text = Loc.T("Achievement unlocked");
            _name.text = "<b>" + _shown.Name + "</b>";
            _description.text = _shown.Description;
            string reward = RewardLineOf(_shown);
            _reward.text = reward;
            // A reward adds one 22-unit row, so the box grows from 92 to 114.
            _height = reward.Length > 0 ? Height + 22f : Height;
            // Width follows the widest of the name, description and reward lines, plus 128 for the
            // icon column and margins, clamped to 440–760. A 250-wide name gives 378, which is
            // raised to 440. Anything over 632 hits 760, and the ellipsis cuts off its text.
            float width = Mathf.Max(Mathf.Max(_name.GetPreferredValues(_name.text).x, _description.GetPreferredValues(_description.text).x),
                reward.Length > 0 ? _reward.GetPreferredValues(reward).x : 0f);
            _box.sizeDelta = new Vector2(Mathf.Clamp(width + 128f, MinWidth, MaxWidth), _height);
            SetIcon();
            AchievementSound.Play();
        }

        /// <summary>The line the earned achievement's reward adds, empty when there is none.</summary>
        private static string RewardLineOf(AchievementInfo info)
        {
            if (!RewardApplier.AchievementsOn) return "";
            var reward = RewardCatalog.For(info.Id);
            if (reward == null) return "";
            // Codex ids in the reward text show as their codex name, or as the raw id when no
            // entry exists.
            string words = RewardCatalog.Text(reward, (id) => CodexPages.Entry(id)?.Name ?? id);
            return Loc.F("Reward: {0}", words);
        }

        private void SetIcon()
        {
            // Daily achievements use their pixel icon. The others look up the icon by Id when
            // OnSteam is set, and by BaseId otherwise.
            Sprite sprite = _shown.Kind == AchievementKind.Daily
                ? PixelIcons.Get(_shown.Pixel)
                : AchievementSteam.Icon(_shown.OnSteam ? _shown.Id : _shown.BaseId, grey: false);
            _icon.sprite = sprite;
            // With no sprite, the image is made fully transparent so no blank square is drawn.
            _icon.color = sprite == null ? new Color(0, 0, 0, 0) : Color.white;
        }

        private void Animate()
        {
            if (_icon.sprite == null) SetIcon(); // the achievement list may load a moment after the notice came
            // The box hangs from the screen's top centre by its top edge, so a positive y lifts it
            // out of view. Hidden sits the box height plus 12 above the top; shown sits 18 below
            // it.
            float hidden = _height + 12f, shown = -Top;
            float y, alpha;
            if (_time < InSeconds)
            {
                // Cubic ease-out over 0.4 s: at 0.2 s, t = 1 − 0.5³ = 0.875, so the box is already
                // most of the way down and mostly opaque.
                float t = 1f - Mathf.Pow(1f - _time / InSeconds, 3f);
                y = Mathf.Lerp(hidden, shown, t);
                alpha = t;
            }
            else if (_time < InSeconds + StaySeconds)
            {
                y = shown;
                alpha = 1f;
            }
            else if (_time < InSeconds + StaySeconds + OutSeconds)
            {
                // Quadratic ease-in for the exit, slow at first. The whole cycle lasts 0.4 + 4.5 +
                // 0.45 = 5.35 s.
                float t = Mathf.Pow((_time - InSeconds - StaySeconds) / OutSeconds, 2f);
                y = Mathf.Lerp(shown, hidden, t);
                alpha = 1f - t;
            }
            else
            {
                _shown = null;
                // The canvas is switched off only when the queue is empty. Otherwise the next
                // Update dequeues the following notice and Fill enables the canvas again.
                _canvas.enabled = _waiting.Count > 0;
                return;
            }
            _box.anchoredPosition = new Vector2(0, y);
            _group.alpha = alpha;
        }

        private void Build()
        {
            _canvas = UiKit.OverlayCanvas("DamageInsight_AchievementToast", 5300);

            var box = UiKit.Image("Box", _canvas.transform, new Color32(27, 18, 36, 240));
            _box = box.rectTransform;
            _box.pivot = _box.anchorMin = _box.anchorMax = new Vector2(0.5f, 1f);
            _box.sizeDelta = new Vector2(MinWidth, Height);
            var edge = box.gameObject.AddComponent<Outline>();
            edge.effectColor = new Color32(232, 184, 74, 255); // the rarest accent, whatever the achievement's tier
            edge.effectDistance = new Vector2(2, -2);
            // No graphic here is a raycast target and the CanvasGroup blocks no raycasts, so
            // clicks pass through the notice to whatever lies beneath.
            box.raycastTarget = false;
            _group = box.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;

            var frame = UiKit.Image("Icon frame", _box, new Color32(14, 9, 20, 255));
            UiKit.Place(frame.rectTransform, 12f, 10f, 72f, 72f);
            frame.raycastTarget = false;
            var thin = frame.gameObject.AddComponent<Outline>();
            thin.effectColor = new Color32(168, 116, 36, 255);
            thin.effectDistance = new Vector2(1.5f, -1.5f);

            _icon = UiKit.Image("Icon", frame.transform, Color.white);
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;
            UiKit.Fill(_icon.rectTransform, 3f);

            _caption = UiKit.Text("Caption", _box, "", 14f, TextAlignmentOptions.TopLeft, new Color32(232, 184, 74, 255));
            TopRow(_caption.rectTransform, 10f, 20f);
            _caption.enableWordWrapping = false;
            _caption.characterSpacing = 4f;

            _name = UiKit.Text("Name", _box, "", RewardLine, TextAlignmentOptions.TopLeft, null);
            TopRow(_name.rectTransform, 28f, 32f);
            _name.enableWordWrapping = false;
            _name.overflowMode = TextOverflowModes.Ellipsis;

            _description = UiKit.Text("Description", _box, "", 15f, TextAlignmentOptions.TopLeft, UiKit.DimTextColor);
            TopRow(_description.rectTransform, 60f, 24f);
            _description.enableWordWrapping = false;
            _description.overflowMode = TextOverflowModes.Ellipsis;

            _reward = UiKit.Text("Reward", _box, "", 15f, TextAlignmentOptions.TopLeft, new Color32(155, 224, 122, 255));
            // Rows sit 10, 28, 60 and 82 units below the top edge. The reward row ends at 106,
            // inside the 114-unit box used when there is a reward; otherwise it holds empty text.
            TopRow(_reward.rectTransform, 82f, 24f);
            _reward.enableWordWrapping = false;
            _reward.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>A text line under the box's top edge, beside the icon.</summary>
        private static void TopRow(RectTransform rect, float top, float height)
        {
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(0.5f, 1);
            // The left inset of 100 keeps text right of the icon column, and the right inset is a
            // 16-unit margin. With top 28 and height 32, the row spans 28 to 60 units below the
            // box's top.
            rect.offsetMin = new Vector2(100, -top - height);
            rect.offsetMax = new Vector2(-16, -top);
        }
    }
}
