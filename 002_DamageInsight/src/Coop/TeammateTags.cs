/*
 * Draws a screen-space overlay for co-op teammates: a name tag with a health bar that follows each
 * teammate's head, a sidebar row per teammate with name, numbers and bar, an arrow over the local
 * player, and three text lines near the top of the screen. Everything hangs off one overlay canvas
 * that EnsureCanvas builds lazily, and tags and rows are built the first time Update sees a slot.
 * Update and Own place their elements through Spot, which turns a character's head into canvas
 * pixels or pins it to the screen edge. Cover, called from both, hides the tag layer while a
 * dialogue or result screen is up. Remove and Destroy tear elements down, and later calls build
 * them again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Characters;
using DamageInsight.Coop;
using DamageInsight.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DamageInsight.Coop
{
    // SCREEN-SPACE name tags and HP bars: the world-space ones inherit layer, sorting order
    // and any scale the entity has, so on a boss they are unreadable.
    //
    // One overlay canvas for all teammates, plus a party sidebar in the lower left, the banner,
    // the notice and the connection line.
    internal sealed class TeammateTags
    {
        /// <summary>
        /// The pieces for one slot: the floating tag (Root, Name, Bar) under the world layer and
        /// the sidebar row (RowText, RowNumbers, RowBar) under the party list.
        /// </summary>
        private sealed class Tag
        {
            public RectTransform Root;
            public TextMeshProUGUI Name;
            public Image Bar;
            public RectTransform Row;
            public TextMeshProUGUI RowText;
            public TextMeshProUGUI RowNumbers;
            public Image RowBar;
            // The text last written to Name, so it is only set when it changes.
            public string ShownName = "";
        }

        /// <summary>
        /// The floating tag's health fill is 0.375 of this width, so 60 pixels at full health.
        /// </summary>
        private const float TagWidth = 160f;
        private const float BarHeight = 6f;
        /// <summary>
        /// How far Spot keeps a pinned, off-screen tag from the screen edges.
        /// </summary>
        private const float EdgeMargin = 46f;
        internal const float OwnArrowSize = 48f;
        /// <summary>
        /// Spot also subtracts this from the top limit, so a pinned tag's name and bar stay inside
        /// the canvas.
        /// </summary>
        internal const float TagHeight = 34f;

        /// <summary>
        /// A slot's entry is created by its first Update and dropped by Remove.
        /// </summary>
        private readonly Dictionary<int, Tag> _tags = new Dictionary<int, Tag>();
        private Canvas _canvas;
        private RectTransform _world, _list;
        private TextMeshProUGUI _banner;
        private TextMeshProUGUI _notice;
        private TextMeshProUGUI _connection;
        /// <summary>
        /// The last state Cover applied, so the layer is toggled only when the state changes.
        /// </summary>
        private bool _covered;
        /// <summary>
        /// The frame Cover last ran in. It starts at -1 so the first call always checks.
        /// </summary>
        private int _coverFrame = -1;
        private Image _ownArrow;

        /// <summary>
        /// ColorOf wraps over these four, so slot 4 reuses slot 0's color, and a negative slot
        /// counts as slot 0.
        /// </summary>
        private static readonly Color[] SlotColors =
        {
            new Color32(242, 193, 78, 255), new Color32(78, 201, 242, 255),
            new Color32(155, 229, 100, 255), new Color32(242, 126, 201, 255),
        };

        public static Color ColorOf(int slot) => SlotColors[Math.Max(0, slot) % SlotColors.Length];

        private void EnsureCanvas()
        {
            if (_canvas != null) return;
            // A new canvas starts with its layer shown, so the stored cover state is reset to
            // match.
            _canvas = UiKit.OverlayCanvas("SkulInsightCoop_Tags", 40);
            _covered = false;
            // Tags, the own arrow and the party list all sit under this stretched layer, so hiding
            // it in Cover hides all three. The banner, notice and connection line hang off the
            // canvas directly and stay up.
            _world = UiKit.Rect("World", _canvas.transform);
            UiKit.Stretch(_world);
            _list = UiKit.Rect("Party", _world);
            // The party list hangs from the lower-left corner, 30 pixels in and 232 up, and its
            // rows stack upwards from there.
            _list.anchorMin = _list.anchorMax = Vector2.zero;
            _list.pivot = Vector2.zero;
            _list.anchoredPosition = new Vector2(30f, 232f);
            _list.sizeDelta = new Vector2(260f, 120f);
        }

        private Tag TagOf(int slot)
        {
            if (_tags.TryGetValue(slot, out var t)) return t;
            EnsureCanvas();
            var color = ColorOf(slot);
            t = new Tag { Root = UiKit.Rect("P" + (slot + 1), _world) };
            t.Root.anchorMin = t.Root.anchorMax = Vector2.zero;
            // Bottom-left anchor and bottom-center pivot: the point from Spot becomes the bottom
            // middle of the tag.
            t.Root.pivot = new Vector2(0.5f, 0f);
            t.Root.sizeDelta = new Vector2(TagWidth, TagHeight);
            t.Name = UiKit.Text("Name", t.Root, "", 17f, TextAlignmentOptions.Bottom, color);
            // Rich text is off so markup characters in a player's name are drawn as typed.
            t.Name.richText = false; t.Name.enableWordWrapping = false;
            UiKit.Outline(t.Name);
            UiKit.Place(t.Name.rectTransform, 0f, 0f, TagWidth, 24f);
            var backing = UiKit.Image("Bar", t.Root, new Color(0f, 0f, 0f, 0.65f));
            UiKit.Place(backing.rectTransform, 50f, 26f, 60f, BarHeight);
            t.Bar = UiKit.Image("Fill", backing.transform, color);
            UiKit.Place(t.Bar.rectTransform, 0f, 0f, 60f, BarHeight);
            t.Row = UiKit.Rect("Row" + slot, _list);
            t.Row.anchorMin = t.Row.anchorMax = Vector2.zero;
            t.Row.pivot = Vector2.zero;
            t.Row.sizeDelta = new Vector2(260f, 24f);
            t.RowText = UiKit.Text("Text", t.Row, "", 16f, TextAlignmentOptions.Left, color);
            t.RowText.richText = false; t.RowText.enableWordWrapping = false;
            UiKit.Outline(t.RowText);
            UiKit.Place(t.RowText.rectTransform, 0f, 0f, 102f, 22f);
            // A long name first shrinks to 12 points, then is cut with an ellipsis.
            t.RowText.enableAutoSizing = true;
            t.RowText.fontSizeMin = 12f; t.RowText.fontSizeMax = 16f;
            t.RowText.overflowMode = TextOverflowModes.Ellipsis;
            t.RowNumbers = UiKit.Text("Numbers", t.Row, "", 15f, TextAlignmentOptions.Right, color);
            t.RowNumbers.richText = false; t.RowNumbers.enableWordWrapping = false;
            UiKit.Outline(t.RowNumbers);
            UiKit.Place(t.RowNumbers.rectTransform, 102f, 0f, 66f, 22f);
            t.RowNumbers.enableAutoSizing = true;
            t.RowNumbers.fontSizeMin = 11f; t.RowNumbers.fontSizeMax = 15f;
            var rowBacking = UiKit.Image("Bar", t.Row, new Color(0f, 0f, 0f, 0.65f));
            UiKit.Place(rowBacking.rectTransform, 172f, 8f, 80f, BarHeight);
            t.RowBar = UiKit.Image("Fill", rowBacking.transform, color);
            UiKit.Place(t.RowBar.rectTransform, 0f, 0f, 80f, BarHeight);
            // Registered before restacking, so the new row takes its place in slot order.
            _tags[slot] = t;
            StackRows();
            return t;
        }

        // The sidebar rows, stacked upwards in slot order.
        private void StackRows()
        {
            int index = 0;
            foreach (var s in _tags.Keys.OrderBy(s => s))
            {
                if (_tags[s].Row == null) continue;
                // Rows are 24 pixels tall and spaced 28 apart. With slots 0, 2 and 3 they sit at
                // 0, 28 and 56, and after slot 2 is removed, slot 3 moves down to 28.
                _tags[s].Row.anchoredPosition = new Vector2(0f, 28f * index++);
            }
        }

        // Every update, for each teammate: the sidebar row always, the name tag only while the avatar
        // can be placed on the canvas. Off screen, the tag is pinned to the edge with an arrow in its name.
        public void Update(int slot, string name, Character avatar, float health, float maxHealth)
        {
            // TagOf comes first because it builds the canvas, and Cover does nothing while there
            // is no canvas.
            var t = TagOf(slot);
            Cover();
            // Health fraction, 0 when the maximum is not positive. For 45 of 120 it is 0.375,
            // giving a 30-pixel row bar and a 22.5-pixel tag bar.
            float p = maxHealth > 0f ? Mathf.Clamp01(health / maxHealth) : 0f;
            // Rounded up, so a teammate with 0.4 health shows 1 rather than 0. Invariant culture
            // keeps digits the same on every locale. The string is empty when the maximum is
            // unknown.
            var numbers = maxHealth > 0f
                ? Mathf.CeilToInt(health).ToString(CultureInfo.InvariantCulture) + "/" + Mathf.CeilToInt(maxHealth).ToString(CultureInfo.InvariantCulture)
                : "";
            // Compared first, so an unchanged string is not reassigned on every update.
            if (t.RowText.text != name) t.RowText.text = name;
            if (t.RowNumbers.text != numbers) t.RowNumbers.text = numbers;
            t.RowBar.rectTransform.sizeDelta = new Vector2(80f * p, BarHeight);
            t.Bar.rectTransform.sizeDelta = new Vector2(TagWidth * 0.375f * p, BarHeight);
            // Spot fails when there is no avatar, no main camera or an inactive avatar. Then only
            // the tag hides, and the row above has already been updated.
            if (!Spot(avatar, out var at, out bool off, out bool left))
            {
                t.Root.gameObject.SetActive(false);
                return;
            }
            t.Root.gameObject.SetActive(true);
            // Off screen, an arrow on the avatar's side is added: "< name" on the left, "name >"
            // on the right.
            string shown = !off ? name : left ? "< " + name : name + " >";
            if (t.ShownName != shown)
            {
                t.ShownName = shown;
                t.Name.text = shown;
            }
            t.Root.anchoredPosition = at;
        }

        // The layer the tags are drawn on, hidden while the screen is covered.
        internal Transform Layer
        {
            get
            {
                // Building the canvas here lets callers add to the layer before any tag exists,
                // and anything they add hides with it.
                EnsureCanvas();
                return _world;
            }
        }

        // At most once per frame: hides the tags while a dialogue or the result screen is open.
        private void Cover()
        {
            // Update runs once per teammate and Own runs as well, so the frame check keeps the
            // test to one per frame.
            if (_canvas == null || _coverFrame == Time.frameCount) return;
            _coverFrame = Time.frameCount;
            // global:: is needed because, inside this namespace, UI would resolve to
            // DamageInsight.UI.
            bool covered = global::UI.Dialogue.anyDialogueOpened || ResultShown();
            if (covered == _covered) return;
            _covered = covered;
            _world.gameObject.SetActive(!covered);
            // The notice comes back only if it has text. The banner and connection line are left
            // alone.
            if (_notice != null) _notice.gameObject.SetActive(!covered && !string.IsNullOrEmpty(_notice.text));
        }

        private static bool ResultShown()
        {
            try
            {
                // Any exception along this chain of game objects counts as no result screen, so
                // Cover cannot throw from the update path.
                var result = Scenes.Scene<Scenes.GameBase>.instance?.uiManager?.gameResult;
                return result != null && result.gameObject.activeInHierarchy;
            }
            catch (Exception) { return false; }
        }

        // Above your character, so there is no question which one is yours. It bobs with time
        // and is hidden while your character is off screen.
        public void Own(Character player)
        {
            // A missing config entry leaves CoopOwnArrow?.Value == false false, so the arrow then
            // counts as enabled.
            if (player == null || Plugin.CoopOwnArrow?.Value == false)
            {
                if (_ownArrow != null) _ownArrow.gameObject.SetActive(false);
                return;
            }
            EnsureCanvas();
            Cover();
            if (_ownArrow == null)
            {
                _ownArrow = UiKit.Image("Own arrow", _world, Color.white, PixelIcons.Get("arrow"));
                // Built once. It is not a raycast target, so it does not catch clicks.
                _ownArrow.raycastTarget = false;
                var r = _ownArrow.rectTransform;
                r.anchorMin = r.anchorMax = Vector2.zero;
                r.pivot = new Vector2(0.5f, 0f);
                r.sizeDelta = new Vector2(OwnArrowSize, OwnArrowSize);
            }
            // Unlike a teammate's tag, an off-screen player gets no arrow pinned to the edge.
            if (!Spot(player, out var at, out bool off, out _) || off) { _ownArrow.gameObject.SetActive(false); return; }
            _ownArrow.gameObject.SetActive(true);
            // Read on every call, so a change of the own color shows at once.
            _ownArrow.color = TeammateLook.OwnColor();
            // Swings ±5 pixels on unscaled time, so it sits 4 pixels above the head on average and
            // keeps moving while game time is slowed or paused.
            float dip = 5f * Mathf.Sin(Time.unscaledTime * 4f);
            _ownArrow.rectTransform.anchoredPosition = at + new Vector2(0f, 4f + dip);
        }

        // The avatar's head in canvas pixels. `off`/`left`: off the view, pinned to the edge, and which side.
        internal static bool Spot(Character avatar, out Vector2 at, out bool off, out bool left)
        {
            at = Vector2.zero;
            off = left = false;
            Camera cam = Camera.main;
            if (avatar == null || cam == null || !avatar.gameObject.activeInHierarchy) return false;
            Vector3 top = avatar.transform.position;
            // The head is the collider's, not an assumed height above the feet: each body has its own size.
            if (avatar.collider != null) top.y = avatar.collider.bounds.max.y;
            // 0.3 world units above the top, so the tag clears the head.
            Vector3 screen = cam.WorldToScreenPoint(top + Vector3.up * 0.3f);
            float scale = UiKit.CanvasScale;
            // Screen pixels divided by the canvas scale give canvas units. At scale 2, screen
            // (1000, 600) becomes (500, 300).
            Vector2 canvas = new Vector2(screen.x / scale, screen.y / scale);
            // A negative depth means the point is behind the camera, whose projection comes out
            // mirrored. It is negated before the side is chosen and the point pinned.
            bool behind = screen.z < 0f;
            off = behind || canvas.x < 0f || canvas.x > UiKit.CanvasSize.x || canvas.y < 0f || canvas.y > UiKit.CanvasSize.y;
            if (!off) { at = canvas; return true; }
            if (behind) canvas = -canvas;
            left = canvas.x < UiKit.CanvasSize.x / 2f;
            // On a 1920×1080 canvas, x is held to 126..1794 (46 plus 80 from each side) and y to
            // 46..994 (top minus 46, TagHeight and BarHeight).
            at = new Vector2(
                Mathf.Clamp(canvas.x, 126f, UiKit.CanvasSize.x - EdgeMargin - 80f),
                Mathf.Clamp(canvas.y, EdgeMargin, UiKit.CanvasSize.y - EdgeMargin - TagHeight - BarHeight));
            return true;
        }

        // The banner at the top of the screen; the notice and the connection line sit under it on the same canvas.
        public void Banner(string text)
        {
            // Empty text builds nothing before the banner exists. Once it exists, empty text hides
            // it.
            if (string.IsNullOrEmpty(text) && _banner == null) return;
            EnsureCanvas();
            if (_banner == null)
            {
                _banner = UiKit.Text("Banner", _canvas.transform, "", 26f, TextAlignmentOptions.Center);
                _banner.richText = false;
                _banner.outlineWidth = 0.25f;
                _banner.rectTransform.anchorMin = _banner.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                _banner.rectTransform.pivot = new Vector2(0.5f, 1f);
                // Banner, notice and connection line sit 140, 182 and 224 pixels below the top
                // center, each 42 below the one before.
                _banner.rectTransform.anchoredPosition = new Vector2(0f, -140f);
                _banner.rectTransform.sizeDelta = new Vector2(1200f, 40f);
            }
            if (_banner.text != text) _banner.text = text ?? "";
            _banner.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        // A notice under the banner, hidden while the screen is covered. Nothing when there is nothing.
        public void Notice(string text)
        {
            if (string.IsNullOrEmpty(text) && _notice == null) return;
            EnsureCanvas();
            if (_notice == null)
            {
                _notice = UiKit.Text("Notice", _canvas.transform, "", 24f, TextAlignmentOptions.Center);
                _notice.richText = false;
                _notice.outlineWidth = 0.25f;
                _notice.rectTransform.anchorMin = _notice.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                _notice.rectTransform.pivot = new Vector2(0.5f, 1f);
                _notice.rectTransform.anchoredPosition = new Vector2(0f, -182f);
                _notice.rectTransform.sizeDelta = new Vector2(1200f, 40f);
            }
            if (_notice.text != text) _notice.text = text ?? "";
            // A notice set while the screen is covered stays hidden until Cover uncovers it.
            _notice.gameObject.SetActive(!_covered && !string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Same pattern as Banner, in a fixed amber color. Its box is 140 pixels tall with top
        /// alignment, so extra lines grow downward. Cover never hides it.
        /// </summary>
        public void Connection(string text)
        {
            if (string.IsNullOrEmpty(text) && _connection == null) return;
            EnsureCanvas();
            if (_connection == null)
            {
                _connection = UiKit.Text("Connection", _canvas.transform, "", 24f, TextAlignmentOptions.Top);
                _connection.richText = false;
                _connection.outlineWidth = 0.25f;
                _connection.color = new Color(1f, 0.82f, 0.35f);
                _connection.rectTransform.anchorMin = _connection.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                _connection.rectTransform.pivot = new Vector2(0.5f, 1f);
                _connection.rectTransform.anchoredPosition = new Vector2(0f, -224f);
                _connection.rectTransform.sizeDelta = new Vector2(1400f, 140f);
            }
            if (_connection.text != text) _connection.text = text ?? "";
            _connection.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        public void Remove(int slot)
        {
            // An unknown slot does nothing. Otherwise the tag and row are destroyed and the rows
            // that remain restack.
            if (!_tags.TryGetValue(slot, out var t)) return;
            if (t.Root != null) UnityEngine.Object.Destroy(t.Root.gameObject);
            if (t.Row != null) UnityEngine.Object.Destroy(t.Row.gameObject);
            _tags.Remove(slot);
            StackRows();
        }

        public void Destroy()
        {
            // The keys are copied because Remove changes the dictionary while the loop runs.
            foreach (int slot in new List<int>(_tags.Keys)) Remove(slot);
            // Destroying the canvas also takes the banner, notice, connection line and own arrow,
            // which are its children.
            if (_canvas != null) UnityEngine.Object.Destroy(_canvas.gameObject);
            // Cleared so the next EnsureCanvas builds a fresh canvas, and the texts and arrow on it anew.
            _canvas = null;
            _banner = _notice = _connection = null;
            _ownArrow = null;
        }
    }
}
