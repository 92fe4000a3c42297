/*
 * Queues achievement notices and shows them one at a time as a card on an overlay canvas. Show
 * makes one persistent host on first use and adds each notice to the queue. Update takes the next
 * notice whenever no card is up, and Fill builds the UI on the first card before setting texts,
 * size, icon and sound. Animate then moves the card through slide-in, hold and slide-out by
 * elapsed time, and clears the shown entry so the next one can start. Every step runs through
 * Guard.Run under the same label.
 */
using System.Collections.Generic;
using DamageInsight.Achievements;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.Rewards;
using DamageInsight.Codex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    // One notice at a time, top of the screen. It slides in, stays a few seconds and slides out.
    public sealed class AchievementToast : MonoBehaviour
    {
        /// <summary>
        /// Height of a card without a reward line; Animate also uses it to push the card above the
        /// top edge.
        /// </summary>
        private const float Height = 92f;
        // The extra line the box grows by when an unlock also pays something.
        private const float RewardLine = 22f;
        private const float MinWidth = 440f;
        private const float MaxWidth = 760f;
        private const float Top = 18f;
        /// <summary>
        /// In, stay and out add up to 5.35 seconds per card.
        /// </summary>
        private const float InSeconds = 0.4f;
        private const float StaySeconds = 4.5f;
        private const float OutSeconds = 0.45f;

        /// <summary>
        /// The single component that Show creates and every later call reuses.
        /// </summary>
        private static AchievementToast _instance;
        private readonly Queue<AchievementInfo> _waiting = new Queue<AchievementInfo>();
        /// <summary>
        /// The notice on screen, or null between cards; Update starts the next card only while this
        /// is null.
        /// </summary>
        private AchievementInfo _shown;
        /// <summary>
        /// The current card's height: 92, or 114 with a reward line.
        /// </summary>
        private float _height = AchievementToast.Height;
        /// <summary>
        /// Seconds since the current card started, in unscaled time so pausing the game does not
        /// freeze it.
        /// </summary>
        private float _time;

        // The texts all sit inside one box; nothing else on the screen is touched.
        private Canvas _canvas;
        private CanvasGroup _group;
        private RectTransform _box;
        private Image _icon;
        private TextMeshProUGUI _caption;
        private TextMeshProUGUI _name;
        private TextMeshProUGUI _description;
        private TextMeshProUGUI _reward;

        public static void Show(AchievementInfo info)
        {
            // A null notice is dropped here, so the queue never holds one.
            if (info == null)
            {
                return;
            }
            Guard.Run("Achievement notice", delegate
            {
                if (_instance == null)
                {
                    GameObject host = new GameObject("DamageInsight_AchievementToast");
                    // Survives scene loads, so queued notices keep playing across level changes.
                    Object.DontDestroyOnLoad(host);
                    _instance = host.AddComponent<AchievementToast>();
                }
                _instance._waiting.Enqueue(info);
            });
        }

        private void Update()
        {
            if (_shown == null)
            {
                if (_waiting.Count == 0)
                {
                    return;
                }
                // Each card restarts the clock at zero, so its slide-in plays from the beginning.
                _shown = _waiting.Dequeue();
                _time = 0f;
                Guard.Run("Achievement notice", Fill);
            }
            // A long frame counts as one short step, so a hitch does not skip the card.
            _time += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            Guard.Run("Achievement notice", Animate);
        }

        private void Fill()
        {
            if (_canvas == null)
            {
                Build();
            }
            _canvas.enabled = true;
            _caption.text = Loc.T("Achievement unlocked");
            _name.text = "<b>" + _shown.Name + "</b>";
            _description.text = _shown.Description;
            string reward = RewardLineOf(_shown);
            _reward.text = reward;
            // The reward row sits at 82 to 106 from the top, so it only fits once the box grows to
            // 114.
            _height = reward.Length > 0 ? Height + RewardLine : AchievementToast.Height;
            // The card follows the longest of the three lines.
            float width = Mathf.Max(
                Mathf.Max(_name.GetPreferredValues(_name.text).x, _description.GetPreferredValues(_description.text).x),
                reward.Length > 0 ? _reward.GetPreferredValues(reward).x : 0f);
            // The 128 leaves room for the icon column and margins. For example, text 300 wide
            // gives 428 and is clamped up to 440, while text 700 wide gives 828 and is clamped to
            // 760, so the ellipsis cuts the line.
            _box.sizeDelta = new Vector2(Mathf.Clamp(width + 128f, MinWidth, MaxWidth), _height);
            SetIcon();
            AchievementSound.Play();
        }

        private void SetIcon()
        {
            // Daily notices use a pixel icon; the others ask for the Steam icon by Id if the
            // notice is on Steam, else by BaseId.
            Sprite sprite = _shown.Kind == AchievementKind.Daily
                ? PixelIcons.Get(_shown.Pixel)
                : AchievementSteam.Icon(_shown.OnSteam ? _shown.Id : _shown.BaseId, false);
            _icon.sprite = sprite;
            // Without a sprite the icon is made fully transparent, so only the dark frame shows
            // rather than a blank white square.
            _icon.color = sprite == null ? new Color(0f, 0f, 0f, 0f) : Color.white;
        }

        private void Animate()
        {
            // Covers an icon that finished loading while the card was up.
            if (_icon.sprite == null)
            {
                SetIcon();
            }
            // With the top anchor and pivot, a positive y lifts the card up; height plus 12 (104
            // for a plain card) puts it fully above the screen.
            float hidden = _height + 12f;
            float shown = -18f;
            float y;
            float alpha;
            if (_time < AchievementToast.InSeconds)
            {
                float t = _time / AchievementToast.InSeconds;
                // Cubic ease-out: at t = 0.5 the card has covered 0.875 of the way, so it arrives
                // fast and settles.
                float ease = 1f - Mathf.Pow(1f - t, 3f);
                y = Mathf.Lerp(hidden, shown, ease);
                alpha = ease;
            }
            else if (_time < AchievementToast.InSeconds + AchievementToast.StaySeconds)
            {
                y = shown;
                alpha = 1f;
            }
            else if (_time < AchievementToast.InSeconds + AchievementToast.StaySeconds + AchievementToast.OutSeconds)
            {
                float t = (_time - AchievementToast.InSeconds - AchievementToast.StaySeconds) / AchievementToast.OutSeconds;
                // Quadratic ease-in: at t = 0.5 the card has moved only 0.25 of the way back, so
                // it leaves slowly and then speeds up.
                float ease = Mathf.Pow(t, 2f);
                y = Mathf.Lerp(shown, hidden, ease);
                alpha = 1f - ease;
            }
            else
            {
                _shown = null;
                // The canvas stays on only if another notice waits; the next Update dequeues and
                // fills it.
                _canvas.enabled = _waiting.Count > 0;
                return;
            }
            _box.anchoredPosition = new Vector2(0f, y);
            _group.alpha = alpha;
        }

        private void Build()
        {
            _canvas = UiKit.OverlayCanvas("DamageInsight_AchievementToast", 5300);

            Image box = UiKit.Image("Box", _canvas.transform, new Color32(0x1B, 0x12, 0x24, 0xF0), null);
            _box = box.rectTransform;
            // Anchor and pivot at the top centre, so anchoredPosition.y is measured from the
            // screen's top edge.
            _box.pivot = _box.anchorMin = _box.anchorMax = new Vector2(0.5f, 1f);
            _box.sizeDelta = new Vector2(AchievementToast.MinWidth, AchievementToast.Height);
            Outline outline = box.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color32(0xE8, 0xB8, 0x4A, 0xFF);
            outline.effectDistance = new Vector2(2f, -2f);
            // Raycasts are off on the box and its group, so the card never catches clicks meant
            // for the game.
            box.raycastTarget = false;
            _group = box.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;

            // The achievement's icon sits in the corner, the colour frame behind it.
            Image frame = UiKit.Image("Icon frame", _box, new Color32(0x0E, 0x09, 0x14, 0xFF), null);
            // The frame spans 12 to 84 from the left, which the text rows clear with their inset
            // of 100.
            UiKit.Place(frame.rectTransform, 12f, 10f, 72f, 72f);
            frame.raycastTarget = false;
            Outline rim = frame.gameObject.AddComponent<Outline>();
            rim.effectColor = new Color32(0xA8, 0x74, 0x24, 0xFF);
            rim.effectDistance = new Vector2(1.5f, -1.5f);
            _icon = UiKit.Image("Icon", frame.transform, Color.white, null);
            _icon.preserveAspect = true;
            _icon.raycastTarget = false;
            UiKit.Fill(_icon.rectTransform, 3f);

            // The rows sit at 10, 28, 60 and 82 from the top. No row wraps, so each stays on its
            // single line.
            _caption = UiKit.Text("Caption", _box, "", 14f, TextAlignmentOptions.TopLeft, (Color)new Color32(0xE8, 0xB8, 0x4A, 0xFF));
            AchievementToast.TopRow(_caption.rectTransform, 10f, 20f);
            _caption.enableWordWrapping = false;
            _caption.characterSpacing = 4f;
            _name = UiKit.Text("Name", _box, "", 22f, TextAlignmentOptions.TopLeft, null);
            AchievementToast.TopRow(_name.rectTransform, 28f, 32f);
            _name.enableWordWrapping = false;
            _name.overflowMode = TextOverflowModes.Ellipsis;
            _description = UiKit.Text("Description", _box, "", 15f, TextAlignmentOptions.TopLeft, UiKit.DimTextColor);
            AchievementToast.TopRow(_description.rectTransform, 60f, 24f);
            _description.enableWordWrapping = false;
            _description.overflowMode = TextOverflowModes.Ellipsis;
            _reward = UiKit.Text("Reward", _box, "", 15f, TextAlignmentOptions.TopLeft, (Color)new Color32(0x9B, 0xE0, 0x7A, 0xFF));
            AchievementToast.TopRow(_reward.rectTransform, 82f, 24f);
            _reward.enableWordWrapping = false;
            _reward.overflowMode = TextOverflowModes.Ellipsis;
        }

        // A row across the box, right of the icon, at a distance from the top.
        private static void TopRow(RectTransform rect, float top, float height)
        {
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // The left offset of 100 keeps text right of the icon, and the right offset of 16
            // keeps a margin; both offsets count down from the top edge.
            rect.offsetMin = new Vector2(100f, -top - height);
            rect.offsetMax = new Vector2(-16f, -top);
        }

        // The pickup's own line, or nothing at all when the switch is off or the unlock has no reward.
        private static string RewardLineOf(AchievementInfo info)
        {
            // An empty string makes Fill keep the short height and leave the reward row out of the
            // width.
            if (!RewardApplier.AchievementsOn)
            {
                return "";
            }
            AchievementReward reward = RewardCatalog.For(info.Id);
            if (reward == null)
            {
                return "";
            }
            string text = RewardCatalog.Text(reward, delegate(string id)
            {
                // A reward item missing from the codex is shown by its raw id.
                return CodexPages.Entry(id)?.Name ?? id;
            });
            return Loc.F("Reward: {0}", text);
        }
    }
}
