/*
 * Decides when to open a one-time overlay after the mod's version changes, and builds it. On first
 * start it is a welcome screen with two choices; otherwise it is the changelog in a clipped,
 * scrollable list. Update waits until the player has spent three unbroken seconds in a castle
 * chapter with no dialogue open, then calls Show, and the settings reach the same Show through
 * OpenChangelog with _fromSettings set. _canvas marks the panel as open for every path, and
 * LateUpdate routes keys while it exists. Close tears the panel down, records the version in the
 * automatic case and restores the navigation flag that Show turned off.
 */
using System;
using System.Collections.Generic;
using DamageInsight.Lang;
using DamageInsight.Patches;
using Level;
using Services;
using Singletons;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    // Shown once after an update, at the castle. Its own panel: scrollable, with Close,
    // Esc and Enter.
    public sealed class WhatsNew : MonoBehaviour
    {
        /// <summary>
        /// Non-null exactly while the panel exists: Show creates it and Close destroys and clears
        /// it. The static entry points and LateUpdate test it to tell open from closed.
        /// </summary>
        private Canvas _canvas;
        /// <summary>
        /// Set once the automatic panel has been shown, and Close leaves it set, so Update does not
        /// open it again for the rest of this component's life.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Set in Awake so the static OpenChangelog and CloseIfOpen can reach the component; while
        /// it is null, both do nothing.
        /// </summary>
        private static WhatsNew _instance;
        private bool _fromSettings;
        private RectTransform _content;
        private RectTransform _viewport;
        /// <summary>
        /// Chosen in Show; it switches LateUpdate between the welcome's keys and the changelog's
        /// keys.
        /// </summary>
        private bool _welcome;

        // True while this panel is open.
        public static bool IsOpen { get; private set; }

        private void Awake() { _instance = this; }

        // From the settings: shows the changelog regardless of the version.
        public static void OpenChangelog()
        {
            // A call while the panel is already open is ignored, so a second canvas is never
            // stacked on the first.
            if (_instance == null || _instance._canvas != null) return;
            _instance._fromSettings = true;
            Guard.Run("Changelog", _instance.Show);
        }

        // True if the panel was open and it closed.
        public static bool CloseIfOpen()
        {
            if (_instance == null || _instance._canvas == null) return false;
            _instance.Close();
            return true;
        }

        /// <summary>
        /// Unscaled time when the current unbroken stay at the castle began, or -1 when no count is
        /// running; unscaled time keeps counting when the game's time scale is zero.
        /// </summary>
        private float _castleSince = -1f;

        private void Update()
        {
            if (_shown || _canvas != null || Plugin.WhatsNewEnabled == null || !Plugin.WhatsNewEnabled.Value)
                return;
            // A missing setting reads as null, which never equals the version, so the panel is
            // still due.
            if (Plugin.LastVersionSeen?.Value == MyPluginInfo.PLUGIN_VERSION)
                return;
            if (Coop.Testing.CoopLaunch.Current.FromLauncher)
                return;
            // Only after about three seconds at the castle, not the instant the title screen
            // ends; otherwise the Welcome would follow a second after anykey and look like it
            // belongs to the animation.
            Chapter ch = Service.Instance?.levelManager?.currentChapter;
            bool atMap = Service.Instance?.levelManager?.player != null && ch != null &&
                         (ch.type == Chapter.Type.Castle || ch.type == Chapter.Type.HardmodeCastle);
            // Leaving the castle or opening a dialogue resets the count, so the three seconds must
            // be continuous.
            if (!atMap || Dialogue.anyDialogueOpened) { _castleSince = -1f; return; }
            if (_castleSince < 0f) _castleSince = Time.unscaledTime;
            // Example: arriving at 10.0 s stores 10.0, frames before 13.0 s return here, and the
            // first frame at 13.0 s or later goes on.
            if (Time.unscaledTime - _castleSince < 3f) return;
            // Set before Show is called, so the automatic panel is attempted only once even if
            // Show does not complete.
            _shown = true;
            Guard.Run("What's new", Show);
        }

        private void Show()
        {
            _canvas = UiKit.OverlayCanvas("SkulInsight What's new", 2100);
            // The raycaster lets the chips and the scroll view receive pointer events, and the
            // event system is ensured so those events are processed.
            _canvas.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();
            IsOpen = true;
            Image panel = UiKit.Image("Panel", _canvas.transform, new Color32(27, 18, 36, 242));
            RectTransform rt = panel.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(860, 620);
            Outline dropShadow = panel.gameObject.AddComponent<Outline>();
            dropShadow.effectColor = UiKit.ChipOn;
            dropShadow.effectDistance = new Vector2(2, -2);
            // The welcome appears only on first start, when no version has been recorded yet and
            // the panel was not opened from the settings.
            _welcome = !_fromSettings && string.IsNullOrEmpty(Plugin.LastVersionSeen?.Value);
            UiKit.Place(UiKit.Text("Title", rt, _welcome ? Loc.F("Welcome to SkulInsight QoL {0}", MyPluginInfo.PLUGIN_VERSION) :
                _fromSettings ? "SkulInsight QoL " + MyPluginInfo.PLUGIN_VERSION + "  ·  " + Loc.T("Changelog") :
                Loc.F("SkulInsight QoL {0}: what's new", MyPluginInfo.PLUGIN_VERSION),
                30f, TextAlignmentOptions.Center, new Color32(242, 215, 139, 255)).rectTransform, 30, 24, 800, 44);
            // The welcome skips the changelog, so _content and _viewport stay null. ScrollKeys
            // then does nothing, and Close leaves the navigation flag alone, since this path never
            // changed it.
            if (_welcome) { ShowWelcome(rt); return; }

            // Item1 fills the highlighted card and Item2 the earlier list; from the settings, the
            // current version is passed instead of the last one seen.
            var split = Changelog.Split(_fromSettings ? MyPluginInfo.PLUGIN_VERSION : Plugin.LastVersionSeen?.Value);
            List<(string Name, string[] Items)> fresh = split.Item1, earlier = split.Item2;

            _viewport = UiKit.Rect("Changelog", rt);
            UiKit.Place(_viewport, 30, 80, 790, 462);
            // The transparent image gives the viewport a raycast target, so wheel and drag input
            // reach the ScrollRect over its empty areas too.
            _viewport.gameObject.AddComponent<Image>().color = Color.clear;
            _viewport.gameObject.AddComponent<RectMask2D>();
            _content = UiKit.Rect("Versions", _viewport);
            // Stretched to the viewport's width and pivoted at the top, so anchoredPosition.y is 0
            // at the top and grows as the list scrolls down.
            _content.anchorMin = new Vector2(0, 1); _content.anchorMax = new Vector2(1, 1);
            _content.pivot = new Vector2(0.5f, 1); _content.anchoredPosition = Vector2.zero;

            float y = 0;
            Image freshCard = UiKit.Image("New", _content, new Color32(51, 37, 64, 255));
            Outline freshOutline = freshCard.gameObject.AddComponent<Outline>();
            freshOutline.effectColor = UiKit.ChipOn; freshOutline.effectDistance = new Vector2(2, -2);
            TextMeshProUGUI body = UiKit.Text("New text", freshCard.rectTransform,
                Changelog.Text(fresh), 18f, TextAlignmentOptions.TopLeft);
            // The card is as tall as the text wrapped at 738, plus 16 of padding above and below;
            // for example, 200 of text gives a 232 card, and with the 22 gap y becomes 254.
            float h = body.GetPreferredValues(body.text, 738, 0).y + 32;
            UiKit.Place(freshCard.rectTransform, 2, 2, 766, h);
            UiKit.Place(body.rectTransform, 16, 16, 738, h - 32);
            y += h + 22;
            // The heading uses 30 of y (24 tall plus 6 spacing), then the earlier text takes its
            // wrapped height plus 12.
            if (earlier.Count > 0)
            {
                UiKit.Place(UiKit.Text("Earlier", _content, Loc.T("Earlier versions"),
                    16f, TextAlignmentOptions.TopLeft, new Color32(168, 159, 148, 255)).rectTransform, 16, y, 738, 24);
                y += 30;
                TextMeshProUGUI b2 = UiKit.Text("Earlier text", _content, Changelog.Text(earlier),
                    16f, TextAlignmentOptions.TopLeft, new Color32(201, 192, 181, 255));
                float h2 = b2.GetPreferredValues(b2.text, 738, 0).y;
                UiKit.Place(b2.rectTransform, 16, y, 738, h2);
                y += h2 + 12;
            }
            // A width of 0 on a stretched rect makes the content as wide as the viewport, and the
            // summed y becomes its height, which sets the scroll range.
            _content.sizeDelta = new Vector2(0, y);
            ScrollRect sr = _viewport.gameObject.AddComponent<ScrollRect>();
            sr.content = _content; sr.viewport = _viewport;
            sr.horizontal = false; sr.vertical = true; sr.movementType = ScrollRect.MovementType.Clamped;
            sr.inertia = false; sr.scrollSensitivity = 40;

            // The track: without it the earlier versions look hidden.
            Image track = UiKit.Image("Scroll bar", rt, new Color32(58, 46, 70, 255));
            // Lined up with the viewport: the same top of 80 and height of 462, just right of its
            // 790 width.
            UiKit.Place(track.rectTransform, 826, 80, 6, 462);
            Image handle = UiKit.Image("Handle", track.rectTransform, UiKit.ChipOn);
            UiKit.Fill(handle.rectTransform);
            Scrollbar bar = track.gameObject.AddComponent<Scrollbar>();
            bar.handleRect = handle.rectTransform; bar.targetGraphic = handle;
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.transition = Selectable.Transition.None;
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            sr.verticalScrollbar = bar;
            // AutoHide hides the bar when everything fits in the view.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Keyboard and pad navigation does not see the overlay, so navigation events are
            // off while it is open and restored on close.
            EventSystem es = EventSystem.current;
            // The previous value is kept in _navigation so Close can put it back.
            if (es != null) { _navigation = es.sendNavigationEvents; es.sendNavigationEvents = false; }

            UiKit.Chip close = new UiKit.Chip(rt, Loc.T("Got it"), 0, 0, 160, Close, UiKit.ChipOn);
            close.SetOn(true);
            close.ClickSound = false;
            // Anchored at the bottom centre of the panel, 22 units up.
            close.Background.rectTransform.anchorMin = close.Background.rectTransform.anchorMax = new Vector2(0.5f, 0);
            close.Background.rectTransform.pivot = new Vector2(0.5f, 0);
            close.Background.rectTransform.anchoredPosition = new Vector2(0, 22);
            close.Background.rectTransform.sizeDelta = new Vector2(160, 36);

            // The hint appears only on the automatic panel, not when it is opened from the
            // settings.
            if (!_fromSettings)
                UiKit.Stretch(UiKit.Text("Hint", rt,
                    Loc.T("Shown once after an update (setting: What's new)."), 14,
                    TextAlignmentOptions.BottomRight, new Color32(138, 128, 118, 255)).rectTransform, 20, 570, 20, 10);
        }

        // Arrow keys, W/S, Page Up/Down and Home/End scroll the list.
        private void ScrollKeys()
        {
            // Nothing to scroll on the welcome screen or once the panel has closed.
            if (_content == null || _viewport == null) return;
            float view = _viewport.rect.height;
            // The position runs from 0 (top) to range (bottom); for example, content of 1000 in a
            // 462 view gives a range of 538, so Page Down moves 415.8 and End jumps to 538.
            float range = Mathf.Max(0f, _content.rect.height - view);
            float delta = 0f;
            if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S)) delta = 60f;
            else if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W)) delta = -60f;
            else if (Input.GetKeyDown(KeyCode.PageDown)) delta = view * 0.9f;
            else if (Input.GetKeyDown(KeyCode.PageUp)) delta = -view * 0.9f;
            else if (Input.GetKeyDown(KeyCode.Home)) delta = -range;
            else if (Input.GetKeyDown(KeyCode.End)) delta = range;
            // The clamp keeps the list inside its range, so Home's delta of -range always lands at
            // 0.
            if (delta != 0)
                _content.anchoredPosition = new Vector2(_content.anchoredPosition.x,
                    Mathf.Clamp(_content.anchoredPosition.y + delta, 0f, range));
        }

        // First start: one screen that asks whether the gameplay changes should be on too.
        private void ShowWelcome(RectTransform rect)
        {
            string text = Loc.T("This mod shows what the game keeps hidden: damage numbers with their source, real numbers in the descriptions, a combat log, the Codex, your runs and achievements, and daily runs online (off until you turn them on).") + "\n\n" +
                Loc.T("It can also change the game a little: rewards for your achievements (small bonuses, coins, kill quests) and Restart room (press F5 twice to go back to the start of the room). Do you want those too?") +
                "\n\n<color=#A89F94>" + Loc.T("You can change this at any time: Esc, SkulInsight QoL, the group Gameplay at the top.") + "</color>";
            TextMeshProUGUI body = UiKit.Text("Body", rect, text, 20f, TextAlignmentOptions.TopLeft);
            UiKit.Place(body.rectTransform, 40, 90, 780, 400);
            // Auto-sizing keeps the long text inside its 780 by 400 box at sizes from 14 to 20.
            body.enableAutoSizing = true; body.fontSizeMin = 14; body.fontSizeMax = 20;
            // The centres at -190 and 190 with a width of 340 leave a 40-unit gap in the middle.
            MakeChoice(rect, Loc.T("Only information"), false, -190);
            MakeChoice(rect, Loc.T("Information and gameplay"), true, 190);
        }

        private void MakeChoice(RectTransform rect, string label, bool gameplay, float x)
        {
            UiKit.Chip c = new UiKit.Chip(rect,
                label, 0, 0, 340, delegate { Choose(gameplay); }, UiKit.ChipOn);
            // The "Only information" chip starts highlighted.
            c.SetOn(!gameplay);
            c.ClickSound = false;
            RectTransform r = c.Background.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0);
            r.pivot = new Vector2(0.5f, 0);
            r.anchoredPosition = new Vector2(x, 26);
            r.sizeDelta = new Vector2(340, 40);
        }

        private void Choose(bool gameplay)
        {
            // Both settings follow the choice, and entries that are missing are skipped. Close
            // then records the version, so the welcome does not come back.
            Guard.Run("Welcome (choice)", () =>
            {
                if (Plugin.RewardsEnabled != null) Plugin.RewardsEnabled.Value = gameplay;
                if (Plugin.RoomRestartEnabled != null) Plugin.RoomRestartEnabled.Value = gameplay;
                Plugin.Log.LogInfo("Welcome: " + (gameplay ? "information and gameplay" : "information only"));
            });
            Close();
        }

        /// <summary>
        /// The value of sendNavigationEvents from before Show turned it off; Close writes it back.
        /// </summary>
        private bool _navigation = true;

        private void LateUpdate()
        {
            if (_canvas == null) return;
            // Esc and Enter close at once; the Welcome asks first and Esc there keeps the
            // safe side: information only.
            if (_welcome && Input.GetKeyDown(KeyCode.Escape)) { Choose(false); return; }
            // Enter does nothing on the welcome screen, so only a choice chip or Esc ends it.
            if (!_welcome && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return))) { Close(); return; }
            ScrollKeys();
        }

        private void Close()
        {
            MenuSounds.Play(MenuSounds.Kind.Close);
            // Only the automatic panel marks the version as seen; opening from the settings leaves
            // it unchanged.
            if (!_fromSettings && Plugin.LastVersionSeen != null) Plugin.LastVersionSeen.Value = MyPluginInfo.PLUGIN_VERSION;
            EventSystem es = EventSystem.current;
            // Checked against _content because only the changelog path saved _navigation.
            if (es != null && _content != null) es.sendNavigationEvents = _navigation;
            if (_canvas != null) Destroy(_canvas.gameObject);
            // Cleared so the next opening starts fresh; _shown is left as it is.
            _canvas = null; _content = _viewport = null;
            _fromSettings = false;
            IsOpen = false;
        }
    }
}
