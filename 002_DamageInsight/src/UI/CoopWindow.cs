/*
 * Builds and runs the co-op window as a Unity overlay canvas. It shows the Steam lobby state, up
 * to four player rows with social and kick chips, an enemy-health vote, a balance-mode picker, the
 * matchmaking panel and a bottom button row. Build lays every widget out once, in fixed window
 * coordinates. Draw then refills texts, colours and visibility from CoopRuntime, the session, the
 * player notes and the host rules, about four times a second while the window is open. Button
 * handlers change settings or runtime state and set _nextDraw to zero, so the next Update redraws
 * at once. DrawHealth and DrawBalance share the _ownBalance instance, and DrawHealth runs first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using DamageInsight.Coop;
using DamageInsight.Coop.Match;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using DamageInsight.Crash;
using DamageInsight.Lang;
using DamageInsight.Patches;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DamageInsight.UI
{
    // The co-op window: who is playing, host a game, invite a friend, leave, the bug report.
    public sealed class CoopWindow : MonoBehaviour
    {
        /// <summary>
        /// Fixed window size in canvas units. Every panel's y in Build is summed from these
        /// constants, so the stack ends just above the button row at y 876.
        /// </summary>
        const float Width = 980f;
        const float Height = 944f;
        /// <summary>
        /// Height of one player row. Rows are stacked RowHeight + 6 apart, so the four rows start
        /// at 50, 120, 190 and 260 inside the player panel.
        /// </summary>
        const float RowHeight = 64f;
        const float MatchHeight = 150f;
        /// <summary>
        /// HealthHeight and BalanceHeight are the two survey panels' heights. BalanceHeight (52) is
        /// also reused as the health arrow width and as the y of two hint lines.
        /// </summary>
        const float HealthHeight = 76f;
        const float BalanceHeight = 52f;
        /// <summary>
        /// Ping colour thresholds in milliseconds. Below GoodMs is green, below OkMs is amber, and
        /// anything else is red. For example, 130 ms shows amber.
        /// </summary>
        const double GoodMs = 120;
        const double OkMs = 250;
        /// <summary>
        /// IconChip (40) is both the width of a row's social icon chips and the height of the
        /// bottom-row chips. IconGap is the spacing LayoutSocial leaves between icon chips.
        /// </summary>
        const float IconChip = 40f;
        const float IconGap = 6f;

        /// <summary>
        /// Values the Max ping chip steps through in OnMatchPing, in ascending order. The order
        /// matters because that method takes the first entry above the current value.
        /// </summary>
        static readonly int[] PingSteps = { 100, 150, 200, 300, 500 };
        /// <summary>
        /// Values the Mode chip cycles through in OnMatchMode. They are written straight into the
        /// CoopMatchMode setting.
        /// </summary>
        static readonly string[] ModeSteps = { "normal", "darkmirror", "any" };

        static readonly Color Back = new Color32(0x14, 0x11, 0x27, 0xF7);
        static readonly Color Frame = new Color32(0x5A, 0x50, 0xC8, 0xFF);
        static readonly Color Panel = new Color32(0x1C, 0x18, 0x38, 0xFF);
        static readonly Color PanelEdge = new Color32(0x34, 0x2F, 0x66, 0xFF);
        static readonly Color RowColor = new Color32(0x25, 0x21, 0x4A, 0xFF);
        static readonly Color Ink = new Color32(0xEC, 0xEA, 0xF7, 0xFF);
        static readonly Color Dim = new Color32(0x9C, 0x97, 0xC4, 0xFF);
        static readonly Color Green = new Color32(0x3D, 0xDC, 0x97, 0xFF);
        static readonly Color Red = new Color32(0xE5, 0x62, 0x6A, 0xFF);
        static readonly Color Orange = new Color32(0xF2, 0xA9, 0x3B, 0xFF);
        static readonly Color Blue = new Color32(0x4A, 0x55, 0xC8, 0xFF);
        static readonly Color Amber = new Color32(0xFF, 0xC8, 0x5A, 0xFF);
        static readonly Color SkyBlue = new Color32(0x8C, 0xB4, 0xFF, 0xFF);

        /// <summary>
        /// The single live window. Awake sets it and OnDestroy clears it, and the static entry
        /// points do nothing while it is null.
        /// </summary>
        static CoopWindow _instance;

        Canvas _canvas;
        RectTransform _window;
        TMPro.TextMeshProUGUI _state;
        TMPro.TextMeshProUGUI _hint;
        TMPro.TextMeshProUGUI _playersTitle;
        TMPro.TextMeshProUGUI _empty;
        TMPro.TextMeshProUGUI _message;
        Image _stateDot;
        UiKit.Chip _host;
        UiKit.Chip _invite;
        UiKit.Chip _leave;
        UiKit.Chip _rejoin;
        TMPro.TextMeshProUGUI _matchStatus;
        TMPro.TextMeshProUGUI _matchLive;
        TMPro.TextMeshProUGUI _matchInfo;
        UiKit.Chip _matchMode;
        UiKit.Chip _matchPing;
        UiKit.Chip _matchGo;
        TMPro.TextMeshProUGUI _healthTitle;
        TMPro.TextMeshProUGUI _healthHint;
        UiKit.Chip _healthDown;
        UiKit.Chip _healthUp;
        UiKit.Chip _healthOk;
        TMPro.TextMeshProUGUI _balanceTitle;
        TMPro.TextMeshProUGUI _balanceHint;
        UiKit.Chip _balanceLeft;
        UiKit.Chip _balanceRight;
        /// <summary>
        /// Stands in for host rules outside a session. DrawHealth writes a uniform health value
        /// into it, then DrawBalance sets its Mode, so the balance numbers combine both own
        /// settings.
        /// </summary>
        readonly BalanceSettings _ownBalance = new BalanceSettings();
        /// <summary>
        /// Fixed at four rows. Draw stops filling once all four are used, so roster entries past
        /// the fourth get no row.
        /// </summary>
        readonly PlayerRow[] _rows = new PlayerRow[4];
        /// <summary>
        /// The Loc.Version the widgets were built with. It starts at -1 and Build sets it. Show
        /// compares it to rebuild the canvas after a language change.
        /// </summary>
        int _language = -1;
        // The blocked list's rows (the newest blocks get the rows).
        readonly (GameObject Row, TMPro.TextMeshProUGUI Text, UiKit.Chip Unblock)[] _blockedRows =
            new (GameObject, TMPro.TextMeshProUGUI, UiKit.Chip)[4];
        /// <summary>
        /// Parallel to _blockedRows. It holds the BlockList key each row showed at the last draw,
        /// or null for a hidden row, so OnUnblock knows which entry to remove.
        /// </summary>
        readonly string[] _blockedKeys = new string[4];
        /// <summary>
        /// Unscaled time of the next periodic Draw. Setting it to 0 makes the next Update redraw
        /// immediately.
        /// </summary>
        float _nextDraw;
        /// <summary>
        /// Unscaled time after which Draw clears the message line. Say sets it to 8 seconds ahead.
        /// </summary>
        float _messageUntil;
        /// <summary>
        /// True when the window was opened through Open (the menu). While it is set, Escape in
        /// Update does not close the window, and only HandleBack or the close chips do.
        /// </summary>
        bool _fromMenu;

        /// <summary>
        /// Open means the built canvas exists and is active. A destroyed or never-built window
        /// reads as closed.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvas != null &&
                                     _instance._canvas.gameObject.activeSelf;

        /// <summary>
        /// When set, Draw and LayoutSocial run without a Steam lobby and show extra chips.
        /// TestMatchInfo replaces the match info line while both are set.
        /// </summary>
        internal static bool LauncherTest;
        internal static string TestMatchInfo;

        // The message box shows the button under the pointer (players find out what a button does).
        string _hintShown;
        UiKit.Chip _blockedChip;
        bool _showBlocked;

        /// <summary>
        /// Registers this component as the instance the static members use. A later instance
        /// replaces an earlier one.
        /// </summary>
        void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// Opens the window as if from the menu, which sets _fromMenu so that Escape does not close
        /// it.
        /// </summary>
        public static void Open()
        {
            if (_instance != null) _instance.Show(true);
        }

        /// <summary>
        /// Flips between the blocked list and the player list, and forces a redraw on the next
        /// frame.
        /// </summary>
        internal static void TestShowBlocked(bool on)
        {
            if (_instance == null) return;
            _instance._showBlocked = on;
            _instance._nextDraw = 0f;
        }

        /// <summary>
        /// Presses a health chip programmatically. An arrow of 0 means OK, and any other value goes
        /// to OnHealthArrow as the direction, where only its sign matters.
        /// </summary>
        internal static void TestPress(int arrow)
        {
            if (_instance == null) return;
            if (arrow == 0) _instance.OnHealthOk();
            else _instance.OnHealthArrow(arrow);
        }

        /// <summary>
        /// A menu button should be offered only when the window exists, the runtime has a lobby,
        /// and the CoopMenuButton setting is on. A missing setting counts as on.
        /// </summary>
        internal static bool Available =>
            _instance != null && CoopRuntime.Instance?.Lobby != null &&
            (Plugin.CoopMenuButton?.Value ?? true);

        /// <summary>
        /// Makes the canvas visible, building it first if needed. Clearing the EventSystem
        /// selection keeps a previously selected menu control from taking keyboard input.
        /// </summary>
        void Show(bool fromMenu)
        {
            // The texts are built once: rebuild when the language changed since.
            if (_canvas != null && _language != Loc.Version)
            {
                // The old canvas holds texts in the previous language. Destroying it and nulling
                // the field makes the next line call Build again.
                Object.Destroy(_canvas.gameObject);
                _canvas = null;
            }
            if (_canvas == null) Build();
            _fromMenu = fromMenu;
            _canvas.gameObject.SetActive(true);
            // Forces an immediate Draw, so the freshly shown window never shows the empty texts
            // Build left.
            _nextDraw = 0f;
            EventSystem.current?.SetSelectedGameObject(null);
            MenuSounds.Play(MenuSounds.Kind.Select);
            CoopConflictNotice.ShowNow();
        }

        void Close()
        {
            // Close only hides the canvas. The widgets stay built for the next Show unless the
            // language changes.
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            MenuSounds.Play(MenuSounds.Kind.Close);
        }

        /// <summary>
        /// Lets an outer back handler close the window. It returns true when the window was open
        /// and is now closed, so the caller can stop processing the back press.
        /// </summary>
        internal static bool HandleBack()
        {
            if (!IsOpen) return false;
            _instance.Close();
            return true;
        }

        /// <summary>
        /// Per-frame handling: hotkey toggle, Escape, and the throttled redraw, all run inside
        /// Guard.Run.
        /// </summary>
        void Update()
        {
            Guard.Run("Co-op window", () =>
            {
                // While the report window is busy, neither the hotkey nor the redraw runs.
                if (ReportWindow.Busy) return;
                // A missing setting gives a default shortcut whose MainKey is None, which disables
                // the toggle.
                KeyboardShortcut key = Plugin.CoopWindowKey?.Value ?? default;
                // The hotkey toggles only when no settings page is open, no text field has focus
                // and a lobby exists, so typing the key into a field does not open the window.
                if (key.MainKey != KeyCode.None && key.IsDown() &&
                    !SettingsPage.IsOpen && !TextInput.IsTyping() &&
                    CoopRuntime.Instance?.Lobby != null)
                {
                    if (IsOpen) Close();
                    else Show(false);
                }
                else if (IsOpen && !_fromMenu && Input.GetKeyDown(KeyCode.Escape)) Close();
                // Redraws at most every 0.25 s of unscaled time, so the window keeps updating
                // while the game is paused or slowed.
                if (IsOpen && Time.unscaledTime >= _nextDraw)
                {
                    _nextDraw = Time.unscaledTime + 0.25f;
                    Draw();
                }
            });
        }

        // --- building -------------------------------------------------------

        void Build()
        {
            // Records the language first, so Show can tell later whether these texts are stale.
            _language = Loc.Version;
            // Sort order 2150 decides which overlays this canvas draws above or below. The
            // GraphicRaycaster lets its chips receive clicks through the event system that
            // ModEventSystem.Ensure provides.
            _canvas = UiKit.OverlayCanvas("DamageInsight_CoopWindow", 2150);
            _canvas.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();

            // Full-screen translucent shade behind the window. It is a raycast target created
            // first, so it sits under the window and catches clicks around it.
            UiKit.Fill(UiKit.Image("Shade", _canvas.transform, new Color(0f, 0f, 0f, 0.72f)).rectTransform);

            Image frame = UiKit.Image("Window", _canvas.transform, Back);
            _window = frame.rectTransform;
            // Centre-anchored, so the window stays in the middle at any screen size. All child
            // positions are measured from its top-left through UiKit.Place.
            _window.pivot = _window.anchorMin = _window.anchorMax = new Vector2(0.5f, 0.5f);
            _window.sizeDelta = new Vector2(Width, Height);
            Outline(frame, Frame, 2.5f);

            Image icon = UiKit.Image("Icon", _window, Color.white, PixelIcons.Get("skull"));
            icon.preserveAspect = true;
            UiKit.Place(icon.rectTransform, 24, 16, 48, 48);
            UiKit.Place(Text(_window, "<b>" + Loc.T("Co-op") + "</b>", 34f, Ink,
                TMPro.TextAlignmentOptions.TopLeft).rectTransform, 84, 12, 400, 44);
            UiKit.Place(Text(_window, Loc.T("Play with friends through Steam. Everyone needs the same SkulInsight version and the same mods."), 15f, Dim,
                TMPro.TextAlignmentOptions.TopLeft).rectTransform, 86, BalanceHeight, Width - 186f, 22);
            // The top-right X closes with no click sound, because Close already plays its own
            // close sound.
            var close = new UiKit.Chip(_window, "X", Width - 80f, 22, 56f, Close, Red);
            close.Background.rectTransform.sizeDelta = new Vector2(56, 36);
            close.ClickSound = false;
            close.SetOn(true);

            // The state panel: a coloured dot, the state line (no wrapping) and a two-line hint
            // below it. Draw fills all three.
            RectTransform state = PanelAt("State", 20, 88, Width - 40f, 96);
            _stateDot = UiKit.Image("Dot", state, Dim);
            UiKit.Place(_stateDot.rectTransform, 20, 24, 14, 14);
            _state = Text(state, "", 22f, Ink, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(_state.rectTransform, 46, 14, Width - 106f, 34);
            NoWrap(_state);
            _hint = Text(state, "", 16f, Dim, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(_hint.rectTransform, 46, BalanceHeight, Width - 106f, 40);

            // The player list fills the space above the survey and the match panel.
            float players = 200f;
            // Height left for the player list. With the constants, 944 - 200 - 96 - 150 - 16 - 88
            // - 64 = 330, so the list spans y 200 to 530 and the four rows (the last ends at 324)
            // fit inside it.
            float rowArea = Height - players - 96f - MatchHeight - 16f - 88f - RowHeight;
            RectTransform list = PanelAt("Players", 20, players, Width - 40f, rowArea);

            _playersTitle = Text(list, Loc.T("Players"), 22f, Ink, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(_playersTitle.rectTransform, 16, 10, 600, 32);
            // The top-right buttons, right to left: bug report, logs.
            float right = Width - 40f - 12f;
            var tools = new (string Label, Action Click, Color Color)[]
            {
                (Loc.T("Report a bug or idea"), ReportWindow.Open, Orange),
                (Loc.T("Save logs"), () => OnReport(false), Blue),
            };
            foreach ((string label, Action click, Color color) in tools)
            {
                float width = UiKit.ChipWidth(label) + 26f;
                right -= width;
                var tool = new UiKit.Chip(list, label, right, 8, width, click, color);
                tool.Background.rectTransform.sizeDelta = new Vector2(width, 34);
                right -= 8;
            }
            BuildBlockList(list, right);
            // The centred empty-state text covers the row area. Draw and DrawBlockList set it to
            // "" whenever rows are shown.
            _empty = Text(list, "", 18f, Dim, TMPro.TextAlignmentOptions.Center);
            UiKit.Place(_empty.rectTransform, 16, 60, 908, rowArea - 80f);

            for (int i = 0; i < _rows.Length; i++)
                _rows[i] = MakeRow(list, 12f, 50f + i * (RowHeight + 6f), 916f);

            // Survey under the player list: enemy health and the balance mode.
            float surveyY = players + rowArea + 12f;
            float surveyW = Width - 40f;

            // Enemy health: down and up arrows, and OK for clients.
            RectTransform healthBox = PanelAt("Health", 20, surveyY, surveyW, HealthHeight);
            Image healthIcon = UiKit.Image("Icon", healthBox, Color.white, PixelIcons.Get("heart"));
            healthIcon.preserveAspect = true;
            UiKit.Place(healthIcon.rectTransform, 16, 23, 30, 30);
            string okLabel = Loc.T("OK");
            // OK sits on the right. The down and up arrows, 52 wide with 8 between, go left of it,
            // and downX is the down arrow's x.
            float healthRight = surveyW - 16f - UiKit.ChipWidth(okLabel) - 24f;
            float downX = healthRight - 8f - BalanceHeight - 8f - BalanceHeight;
            _healthDown = HealthChip(healthBox, "↓", downX, 19, BalanceHeight, () => OnHealthArrow(-1), Blue);
            _healthUp = HealthChip(healthBox, "↑", downX + 8f + BalanceHeight, 19, BalanceHeight, () => OnHealthArrow(1), Orange);
            _healthOk = HealthChip(healthBox, okLabel, healthRight, 19,
                UiKit.ChipWidth(okLabel) + 24f, OnHealthOk, Green);
            _healthTitle = Text(healthBox, "", 20f, Ink, TMPro.TextAlignmentOptions.TopLeft);
            // The title and hint widths end 12 units before the down arrow, so long texts stop
            // short of the chips.
            UiKit.Place(_healthTitle.rectTransform, 56, 4, downX - 12f - 56f, 34);
            NoWrap(_healthTitle);
            _healthHint = Text(healthBox, "", 14f, Dim, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(_healthHint.rectTransform, 56, 38, downX - 12f - 56f, 36);

            RectTransform balanceBox = PanelAt("Balance", 20, surveyY + HealthHeight + 12f, surveyW, BalanceHeight);
            // The balance arrows are 44 wide and right-aligned. In the 940-wide box that puts the
            // right arrow at 880 and the left arrow at 828, and the hint is cut off 12 units
            // before 828.
            float arrowSize = BalanceHeight - 8f;
            float arrowRight = surveyW - 16f - arrowSize;
            float arrowLeft = arrowRight - 8f - arrowSize;
            _balanceLeft = HealthChip(balanceBox, "<", arrowLeft, 8, arrowSize, () => OnBalanceArrow(-1), Blue);
            _balanceRight = HealthChip(balanceBox, ">", arrowRight, 8, arrowSize, () => OnBalanceArrow(1), Orange);
            _balanceLeft.Background.rectTransform.sizeDelta = _balanceRight.Background.rectTransform.sizeDelta =
                new Vector2(arrowSize, 36);
            _balanceTitle = Text(balanceBox, "", 19f, Ink, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(_balanceTitle.rectTransform, 16, 2, 330, 28);
            NoWrap(_balanceTitle);
            _balanceHint = Text(balanceBox, "", 14f, Dim, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(_balanceHint.rectTransform, 16, 28, arrowLeft - 12f - 16f, 22);
            NoWrap(_balanceHint);

            // The Match panel under the survey.
            RectTransform match = PanelAt("Match", 20, surveyY + HealthHeight + 12f + BalanceHeight + 16f, Width - 40f, MatchHeight);
            UiKit.Place(Text(match, Loc.T("Find a partner"), 22f, Ink,
                TMPro.TextAlignmentOptions.TopLeft).rectTransform, 16, 8, 300, 32);
            _matchLive = Text(match, "", 16f, Dim, TMPro.TextAlignmentOptions.TopRight);
            UiKit.Place(_matchLive.rectTransform, 320, 12, 604, 28);
            NoWrap(_matchLive);
            _matchStatus = Text(match, "", 16f, Dim, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(_matchStatus.rectTransform, 16, IconChip, Width - 72f, 24);
            NoWrap(_matchStatus);
            _matchInfo = Text(match, "", 14f, Dim, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(_matchInfo.rectTransform, 16, 63, Width - 72f, 39);
            // The three match chips share one row at y 102. PanelChip advances mx by each width
            // plus 8, giving x 16, 274 and 512. Their labels stay empty until DrawMatch writes
            // them.
            float mx = 16f;
            _matchMode = PanelChip(match, 250f, ref mx, 102, OnMatchMode, Blue);
            _matchPing = PanelChip(match, 230f, ref mx, 102, OnMatchPing, Blue);
            _matchGo = PanelChip(match, 300f, ref mx, 102, OnMatchGo, Green);

            // One button row at the bottom: Host a game, Invite a friend, Leave, then Close far right.
            float buttons = 876f;
            float x = 20f;
            // Saved before Host is placed, so the Rejoin chip lands at Host's x. Draw toggles
            // Rejoin against Host and Invite so that only one set is visible.
            float rejoinX = x;
            _host = BottomChip(Loc.T("Host a game"), ref x, buttons, OnHost, Green);
            _invite = BottomChip(Loc.T("Invite a friend"), ref x, buttons, OnInvite, Blue);
            _leave = BottomChip(Loc.T("Leave"), ref x, buttons, OnLeave, Red);
            // Rejoin sits in Host's spot: it replaces Host/Invite while the offer stands.
            _rejoin = BottomChip(Loc.T("Rejoin the run"), ref rejoinX, buttons, OnRejoin, Green);
            _rejoin.Background.gameObject.SetActive(false);

            string closeWord = Loc.T("Close");
            float closeW = UiKit.ChipWidth(closeWord) + 30f;
            // This second close chip is anchored to the window's right edge, its width taken from
            // the localized word.
            var dismiss = new UiKit.Chip(_window, closeWord, Width - 20f - closeW, buttons, closeW,
                Close);
            dismiss.Background.rectTransform.sizeDelta = new Vector2(closeW, IconChip);
            dismiss.ClickSound = false;
            _message = Text(_window, "", 16f, Orange, TMPro.TextAlignmentOptions.TopLeft);
            // The message line fills the gap between Leave and the Close chip. Its width is the
            // window width minus the right margin, Close's width and the start x.
            UiKit.Place(_message.rectTransform, x + 8f, buttons + 8, Width - 20f - closeW - 16f - (x + 8f), 28);
            NoWrap(_message);

            // Built hidden. Show activates it after setting _fromMenu and forcing a draw.
            _canvas.gameObject.SetActive(false);
        }

        // One chip of the bottom row (x advances).
        UiKit.Chip BottomChip(string label, ref float x, float y, Action onClick, Color color)
        {
            // The width is the label's measured width plus 30 padding. The x passed by reference
            // moves past the chip and an 8 gap, so consecutive calls line chips up left to right.
            float width = UiKit.ChipWidth(label) + 30;
            var chip = new UiKit.Chip(_window, label, x, y, width, onClick, color);
            chip.Background.rectTransform.sizeDelta = new Vector2(width, IconChip);
            x += width + 8f;
            return chip;
        }

        // A chip of the survey rows (single-glyph labels get a bigger font).
        static UiKit.Chip HealthChip(RectTransform parent, string label, float x, float y, float w,
                                     Action onClick, Color color)
        {
            var chip = new UiKit.Chip(parent, label, x, y, w, onClick, color);
            chip.Background.rectTransform.sizeDelta = new Vector2(w, 38f);
            // Any one-character label is drawn at 24 and longer labels at 18, whatever the glyph.
            chip.Label.fontSize = label.Length == 1 ? 24f : 18f;
            return chip;
        }

        // One chip on the Match panel's chip row (x advances).
        static UiKit.Chip PanelChip(RectTransform parent, float w, ref float x, float y,
                                    Action onClick, Color color)
        {
            // The label is empty because DrawMatch writes it on every draw.
            var chip = new UiKit.Chip(parent, "", x, y, w, onClick, color);
            chip.Background.rectTransform.sizeDelta = new Vector2(w, 38f);
            x += w + 8f;
            return chip;
        }

        /// <summary>
        /// A panel on the window with its own outline. Callers use the returned rect as the parent
        /// for the panel's contents.
        /// </summary>
        RectTransform PanelAt(string name, float x, float y, float w, float h)
        {
            Image panel = UiKit.Image(name, _window, Panel);
            UiKit.Place(panel.rectTransform, x, y, w, h);
            Outline(panel, PanelEdge, 1.5f);
            return panel.rectTransform;
        }

        // --- the player list --------------------------------------------------

        PlayerRow MakeRow(RectTransform parent, float x, float y, float w)
        {
            var row = new PlayerRow();
            Image box = UiKit.Image("Player", parent, RowColor);
            UiKit.Place(box.rectTransform, x, y, w, RowHeight);
            row.Root = box.gameObject;
            row.Dot = UiKit.Image("Dot", box.transform, Ink);
            UiKit.Place(row.Dot.rectTransform, 18, 24, 16, 16);
            row.Crown = UiKit.Image("Crown", box.transform, Color.white, PixelIcons.Get("crown"));
            row.Crown.preserveAspect = true;
            // The crown takes the dot's place for the host. FillRow shows exactly one of the two.
            UiKit.Place(row.Crown.rectTransform, 12, 18, 28, 28);
            row.Crown.gameObject.SetActive(false);
            row.Name = Text(box.transform, "", 22f, Ink, TMPro.TextAlignmentOptions.TopLeft);
            // Rich text is off because the text is a player's chosen name, so tags typed into a
            // name print as plain characters.
            row.Name.richText = false;
            UiKit.Place(row.Name.rectTransform, 46, 5, 284, 34);
            NoWrap(row.Name);
            row.Vote = Text(box.transform, "", 18f, Ink, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(row.Vote.rectTransform, 338, 8, 146, 30);
            NoWrap(row.Vote);
            row.Role = Text(box.transform, "", 15f, Dim, TMPro.TextAlignmentOptions.TopLeft);
            UiKit.Place(row.Role.rectTransform, 46, 35, 520, 28);
            NoWrap(row.Role);
            row.Ping = Text(box.transform, "", 18f, Ink, TMPro.TextAlignmentOptions.Right);
            // A starting x only. LayoutSocial moves the ping text to the left of whichever chips
            // show on each draw. Auto-sizing between 13 and 18 lets longer texts such as the
            // no-signal line fit in 150 units.
            UiKit.Place(row.Ping.rectTransform, w - 140f - 24f - 150f, 18, 150f, 30);
            NoWrap(row.Ping);
            row.Ping.enableAutoSizing = true;
            row.Ping.fontSizeMin = 13f;
            row.Ping.fontSizeMax = 18f;

            string kickWord = Loc.T("Kick");
            float kickW = UiKit.ChipWidth(kickWord) + 24f;
            // Each row's closures capture the row object, not a slot. The handlers read row.Slot
            // when pressed, so they act on whoever FillRow last bound to the row.
            row.Kick = new UiKit.Chip(box.transform, kickWord, w - 16f - kickW, 14, kickW, () => OnKick(row), Red);
            row.Kick.Background.rectTransform.sizeDelta = new Vector2(kickW, 36);
            // Stored for LayoutSocial, which counts back from Width - 16 when no Kick chip shows.
            row.Width = w;

            row.Friend = IconChipAt(box.transform, "friend", () => OnFriend(row));
            row.Heart = IconChipAt(box.transform, "heart", () => OnHeart(row));
            row.Mute = IconChipAt(box.transform, "mute", () => OnMute(row));
            row.Block = IconChipAt(box.transform, "block", () => OnBlock(row));
            // The hover texts are built lazily at hover time, so they reflect the current mute,
            // block and friend state.
            row.Friend.Hovered = on => Hint(on, () => FriendHint(row));
            row.Heart.Hovered = on => Hint(on, () => HeartHint(row));
            row.Mute.Hovered = on => Hint(on, () => CoopSocial.Current?.IsMuted(row.Slot) == true
                ? Loc.T("Unmute: show their chat lines and stickers again.")
                : Loc.T("Mute: hide this player's chat lines and stickers."));
            row.Block.Hovered = on => Hint(on, () =>
                CoopSocial.Current?.IsBlocked(CoopRuntime.Instance?.Session?.PlayerAt(row.Slot)) == true
                    ? Loc.T("Unblock: matchmaking may pair you again.")
                    : Loc.T("Block: muted, and matchmaking never pairs you with this player again."));
            row.Root.SetActive(false);
            return row;
        }

        // A small icon chip of a player's row, hidden until the row lays it out.
        static UiKit.Chip IconChipAt(Transform parent, string icon, Action onClick)
        {
            // x 0 is a placeholder. LayoutSocial sets the x before showing the chip. The icon
            // image is not a raycast target, so clicks fall through to the chip's background.
            var chip = new UiKit.Chip(parent, "", 0f, 14f, IconChip, onClick, Blue);
            chip.Background.rectTransform.sizeDelta = new Vector2(IconChip, 36f);
            Image image = UiKit.Image("Icon", chip.Background.transform, Color.white, PixelIcons.Get(icon));
            image.preserveAspect = true;
            image.raycastTarget = false;
            UiKit.Place(image.rectTransform, 8, 6, 24, 24);
            chip.Background.gameObject.SetActive(false);
            return chip;
        }

        // The friend chip's hover text.
        static string FriendHint(PlayerRow row)
        {
            // Returns an empty hint when there is no social state or no player in the row's slot.
            // Otherwise it chooses between the waiting, add and share wordings from FriendChipOf.
            CoopSocial social = CoopSocial.Current;
            RosterEntry player = CoopRuntime.Instance?.Session?.PlayerAt(row.Slot);
            if (social == null || player == null) return "";
            var chip = social.FriendChipOf(player);
            return chip == CoopSocial.FriendChip.Waiting
                ? Loc.F("Waiting for {0} to agree. Press again to take it back.", player.Name)
                : chip == CoopSocial.FriendChip.Add
                    ? Loc.T("Add as Steam friend (opens Steam's friend request).")
                    : Loc.T("Share Steam profiles: once both of you pressed it, you can add each other as Steam friends.");
        }

        static string HeartHint(PlayerRow row)
        {
            CoopSocial social = CoopSocial.Current;
            if (social == null) return "";
            return social.HeartGiven(row.Slot)
                ? Loc.T("You gave a heart in this match.")
                : Loc.T("Give a heart: a thank-you that counts on their matchmaking profile (one per match).");
        }

        /// <summary>
        /// Social handlers re-resolve the player from the row's slot at press time and quit if the
        /// slot is empty.
        /// </summary>
        void OnFriend(PlayerRow row)
        {
            CoopSocial social = CoopSocial.Current;
            RosterEntry player = CoopRuntime.Instance?.Session?.PlayerAt(row.Slot);
            if (social == null || player == null) return;
            // A non-null reply from PressFriend goes to the message line. Otherwise the hover hint
            // is re-shown, so it reflects the new friend state.
            string said = social.PressFriend(player);
            if (said != null) Say(said);
            else Hint(true, () => FriendHint(row));
            _nextDraw = 0f;
        }

        void OnHeart(PlayerRow row)
        {
            CoopSocial social = CoopSocial.Current;
            RosterEntry player = CoopRuntime.Instance?.Session?.PlayerAt(row.Slot);
            if (social == null || player == null) return;
            // A message appears only when GiveHeart returns true. A refused heart still triggers
            // the redraw, but without a message.
            if (social.GiveHeart(player)) Say(Loc.F("You gave {0} a heart.", player.Name));
            _nextDraw = 0f;
        }

        void OnMute(PlayerRow row)
        {
            RosterEntry player = CoopRuntime.Instance?.Session?.PlayerAt(row.Slot);
            if (player == null) return;
            CoopSocial.Current?.ToggleMute(player);
            // The message reads the mute state after the toggle, so it names the state the player
            // is now in.
            Say(CoopSocial.Current?.IsMuted(row.Slot) == true
                ? Loc.F("{0} is muted.", player.Name)
                : Loc.F("{0} is not muted any more.", player.Name));
            _nextDraw = 0f;
        }

        void OnBlock(PlayerRow row)
        {
            RosterEntry player = CoopRuntime.Instance?.Session?.PlayerAt(row.Slot);
            CoopSocial social = CoopSocial.Current;
            if (social == null || player == null) return;
            bool now = social.ToggleBlock(player);
            Say(now
                ? Loc.F("{0} is blocked: muted, and matchmaking never pairs you again.", player.Name)
                : Loc.F("{0} is not blocked any more.", player.Name));
            _nextDraw = 0f;
        }

        // The social chips of a player's row, counted back from the right (left of Kick when
        // it shows). Returns the x a following text must stay left of.
        float LayoutSocial(PlayerRow row, CoopSession session, RosterEntry player, bool me, bool kick,
                           List<string> roleParts)
        {
            // Chips and role notes are added only for another player's row, and only when the
            // social state belongs to the session being drawn. Mute always shows in that case,
            // while block shows only in a match session or launcher mode.
            CoopSocial social = CoopSocial.Current;
            bool launcher = LauncherTest;
            bool showFriend = false, showHeart = false, showMute = false, showBlock = false;
            if (!me && social != null && social.Session == session)
            {
                CoopSocial.FriendChip chip = social.FriendChipOf(player);
                showFriend = chip != CoopSocial.FriendChip.Hidden;
                // Launcher mode forces the heart chip on unless the CoopHearts setting is off.
                showHeart = social.CanHeart(player) || (launcher && (Plugin.CoopHearts?.Value ?? true));
                showMute = true;
                showBlock = social.MatchSession || launcher;
                if (showFriend)
                {
                    row.Friend.SetColor(chip == CoopSocial.FriendChip.Add ? Green
                        : chip == CoopSocial.FriendChip.Waiting ? Amber : Blue, Ink);
                    // In a match session, an offer from them that was not returned adds the blue
                    // "wants to be Steam friends" note. A pending offer of one's own adds the
                    // waiting note.
                    if (social.MatchSession && social.Friends.TheyOffered(player.Slot) &&
                        !social.Friends.Offered(player.Slot))
                        roleParts.Add("<color=#8CB4FF>" + Loc.T("wants to be Steam friends") + "</color>");
                    else if (chip == CoopSocial.FriendChip.Waiting)
                        roleParts.Add(Loc.F("waiting for {0} to agree", player.Name));
                }
                if (showHeart)
                    row.Heart.SetColor(social.HeartGiven(player.Slot) ? Red : PanelEdge, Ink);
                bool muted = social.IsMuted(player.Slot);
                row.Mute.SetColor(muted ? Orange : PanelEdge, Ink);
                if (muted) roleParts.Add("<color=#F2A93B>" + Loc.T("muted") + "</color>");
                if (showBlock)
                {
                    bool blocked = social.IsBlocked(player);
                    row.Block.SetColor(blocked ? Red : PanelEdge, Ink);
                    if (blocked) roleParts.Add("<color=#E5626A>" + Loc.T("blocked") + "</color>");
                }
            }
            // The profile heart count is added for every player, including oneself, when the
            // session is a match session and hearts are on. HeartsOf falls back to -1 when
            // matchmaking is missing, and the count shows only when it is above 0.
            if (social != null && social.Session == session && social.MatchSession &&
                (Plugin.CoopHearts?.Value ?? true))
            {
                int hearts = CoopRuntime.Instance?.Matchmaking?.HeartsOf(player.PlayerId) ?? -1;
                if (hearts > 0) roleParts.Add("<color=#E5626A>" + Loc.P("{0} heart", "{0} hearts", hearts) + "</color>");
            }
            // Chips are packed right to left, in the order block, mute, heart, friend. For
            // example, with no kick and all four shown: 900, then 860, 814, 768 and 722, leaving
            // right at 716.
            float right = kick ? row.Kick.Background.rectTransform.anchoredPosition.x - 6f : row.Width - 16f;
            var chips = new[]
            {
                (Chip: row.Block, Shown: showBlock), (Chip: row.Mute, Shown: showMute),
                (Chip: row.Heart, Shown: showHeart), (Chip: row.Friend, Shown: showFriend)
            };
            // Hidden chips take no space, so the visible ones close up against the right edge.
            foreach ((UiKit.Chip chip, bool shown) in chips)
            {
                chip.Background.gameObject.SetActive(shown);
                if (!shown) continue;
                right -= IconChip;
                RectTransform box = chip.Background.rectTransform;
                box.anchoredPosition = new Vector2(right, box.anchoredPosition.y);
                right -= IconGap;
            }
            // The ping text sits left of the chips.
            RectTransform pingBox = row.Ping.rectTransform;
            // The ping box ends 4 units left of the last chip. In the example above it is placed
            // at 716 - 4 - 150 = 562, and the method returns 712.
            pingBox.anchoredPosition = new Vector2(right - 4f - pingBox.sizeDelta.x, pingBox.anchoredPosition.y);
            return right - 4f;
        }

        /// <summary>
        /// Host refusals are checked in order: still in a game, no Steam, outside the castle, then
        /// a conflict blocker. Each stops with its own message, and hosting starts only after all
        /// four pass.
        /// </summary>
        void OnHost()
        {
            CoopRuntime runtime = CoopRuntime.Instance;
            SteamLobby lobby = runtime?.Lobby;
            if (lobby == null) return;
            if (!lobby.CanHost) Say(Loc.T("Leave this game first."));
            else if (!lobby.SteamReady) Say(NoSteamText());
            else if (!CoopRuntime.InCastle) Say(Loc.T("Hosting and joining work in the castle only."));
            else
            {
                // A conflict blocks hosting: say why and show the notice.
                string blocker = CoopConflicts.Blocker;
                if (blocker != null)
                {
                    Say(blocker);
                    CoopConflictNotice.ShowNow();
                }
                else runtime.HostSteam();
            }
            _nextDraw = 0f;
        }

        void OnInvite()
        {
            SteamLobby lobby = CoopRuntime.Instance?.Lobby;
            if (lobby == null) return;
            // Invite returns false when the Steam overlay did not open, and only that case gets
            // the overlay message.
            if (!lobby.CanInvite) Say(Loc.T("Host a game first, then invite your friends."));
            else if (!lobby.Invite())
                Say(Loc.T("The Steam overlay did not open: switch it on in Steam (Settings, In game)."));
        }

        /// <summary>
        /// Match and rejoin sessions are left through the runtime, not the lobby. Both leave calls
        /// run because either kind may be the active one.
        /// </summary>
        void OnLeave()
        {
            CoopRuntime runtime = CoopRuntime.Instance;
            if (runtime != null && (runtime.InMatchSession || runtime.InRejoinSession))
            {
                runtime.LeaveMatch();
                runtime.LeaveRejoin();
                _nextDraw = 0f;
                return;
            }
            SteamLobby lobby = runtime?.Lobby;
            // With neither session, leaving goes through the lobby and only while it allows
            // leaving.
            if (lobby == null || !lobby.CanLeave) return;
            lobby.Leave();
            _nextDraw = 0f;
        }

        void OnRejoin()
        {
            CoopRuntime runtime = CoopRuntime.Instance;
            if (runtime == null) return;
            // RejoinRun returns null on success. The conflict blocker's text is shown as it is,
            // while any other problem gets the "could not start" prefix.
            string problem = runtime.RejoinRun();
            if (problem != null && problem != CoopConflicts.Blocker) Say(Loc.F("Co-op could not start: {0}", problem));
            else if (problem != null) Say(problem);
            _nextDraw = 0f;
        }

        void OnMatchMode()
        {
            // Changes are ignored while a search runs, which matches DrawMatch dimming the chip.
            if (Plugin.CoopMatchMode == null) return;
            if (CoopRuntime.Instance?.Matchmaking?.Client.Searching == true) return;
            // A value not in ModeSteps gives -1, so the next step is index 0. "any" at index 2
            // also wraps to 0.
            int step = Array.IndexOf(ModeSteps, Plugin.CoopMatchMode.Value);
            Plugin.CoopMatchMode.Value = ModeSteps[(step + 1) % ModeSteps.Length];
            _nextDraw = 0f;
        }

        void OnMatchPing()
        {
            if (Plugin.CoopMaxPing == null) return;
            if (CoopRuntime.Instance?.Matchmaking?.Client.Searching == true) return;
            int current = Plugin.CoopMaxPing.Value;
            int next = PingSteps[0];
            // Takes the first step above the current value and wraps to 100 past the end. For
            // example, 200 becomes 300, 250 becomes 300, and 500 becomes 100.
            foreach (int step in PingSteps) if (step > current) { next = step; break; }
            Plugin.CoopMaxPing.Value = next;
            _nextDraw = 0f;
        }

        /// <summary>
        /// The Go chip does three jobs. With matchmaking off it turns the setting on, while
        /// searching it cancels, and otherwise it starts a search and shows any problem Start
        /// returns.
        /// </summary>
        void OnMatchGo()
        {
            CoopMatchmaking matchmaking = CoopRuntime.Instance?.Matchmaking;
            if (matchmaking == null) return;
            if (!matchmaking.Enabled)
            {
                // Off: the button turns matchmaking on.
                if (Plugin.CoopMatchmaking != null) Plugin.CoopMatchmaking.Value = true;
            }
            else if (matchmaking.Client.Searching)
            {
                matchmaking.Cancel();
            }
            else
            {
                // PlayerStarted is called just before Start on every manual search.
                matchmaking.PlayerStarted();
                string problem = matchmaking.Start();
                if (problem != null) Say(problem);
            }
            _nextDraw = 0f;
        }

        // The match panel: own settings, the server's live counters, the status line.
        void DrawMatch(CoopRuntime runtime)
        {
            // Only runs with matchmaking present. A missing CoopMatchMode setting reads as "any",
            // and a missing ping setting as 200 ms.
            CoopMatchmaking matchmaking = runtime.Matchmaking;
            if (matchmaking == null) return;
            MatchClient client = matchmaking.Client;
            string mode = Plugin.CoopMatchMode?.Value ?? "any";
            _matchMode.Label.text = Loc.F("Mode: {0}", MatchFoundBox.ModeText(mode, -1));
            _matchPing.Label.text = Loc.F("Max ping: {0} ms", Plugin.CoopMaxPing?.Value ?? 200);
            _matchMode.SetOn(!client.Searching);
            _matchPing.SetOn(!client.Searching);
            _matchGo.Label.text = !matchmaking.Enabled ? Loc.T("Turn on matchmaking")
                : client.Searching ? Loc.T("Stop searching") : Loc.T("Search");
            bool inGame = runtime.Session != null && runtime.Session.State != SessionState.Ended;
            // Go stays clickable when off (to enable) and while searching (to stop). Otherwise it
            // is clickable only when the client can start, no live session exists and the player
            // is in the castle.
            _matchGo.SetOn(!matchmaking.Enabled || client.Searching ||
                (client.CanStart && !inGame && CoopRuntime.InCastle));

            MatchStatusText(matchmaking, runtime, out string status, out Color color);
            _matchStatus.text = status;
            _matchStatus.color = color;

            // WantStats asks for queue counters, and Stats may still be null afterwards. In that
            // case the live line stays empty and the info line falls back to "".
            matchmaking.WantStats();
            QueueStats stats = matchmaking.Stats;
            _matchLive.text = stats == null ? ""
                : "<color=#ECEAF7>" + Loc.F("Searching now: {0}", stats.Looking) + "</color>  " +
                  Loc.F("normal {0} · Dark Mirror {1} · any mode {2}", stats.Normal, stats.DarkMirror, stats.Any);

            MatchStatus last = client.Last;
            MatchState state = client.State;
            // The mod-list warning takes precedence over the version warning. Both show only
            // during an attempt, and only when the server's last status counted such players.
            bool inAttempt = state == MatchState.Queueing || state == MatchState.Queued;
            if (inAttempt && last != null && last.OtherMods > 0)
            {
                _matchInfo.text = Loc.T("Couldn't match with the players searching now: your mod lists differ. Consider running only BepInEx and SkulInsight QoL.");
                _matchInfo.color = Orange;
            }
            else if (inAttempt && last != null && last.OtherVersion > 0)
            {
                _matchInfo.text = UpdateNotice.Outdated
                    ? Loc.T("Couldn't match with the players searching now: they play a newer SkulInsight QoL. Please update yours.")
                    : Loc.T("Couldn't match with the players searching now: they play another SkulInsight QoL version.");
                _matchInfo.color = Orange;
            }
            else
            {
                // The busiest hour arrives as a UTC hour, and LocalHourSpan turns it into the
                // player's clock using the current UTC time. A negative hour hides the line.
                int hour = stats != null ? stats.BusiestUtcHour : -1;
                _matchInfo.text = hour < 0 ? ""
                    : Loc.F("Busiest time on your clock: {0} (the last {1} days).",
                        QueueStats.LocalHourSpan(hour, DateTime.UtcNow), stats.HoursDays);
                _matchInfo.color = Dim;
            }

            // The launcher test case overrides the info line.
            if (LauncherTest && TestMatchInfo != null)
            {
                _matchInfo.text = TestMatchInfo;
                _matchInfo.color = Orange;
            }
        }

        /// <summary>
        /// Builds the match status line and its colour from the client's state. The colour starts
        /// as Dim, and states that set no text of their own end with "".
        /// </summary>
        static void MatchStatusText(CoopMatchmaking matchmaking, CoopRuntime runtime,
                                    out string text, out Color color)
        {
            MatchClient client = matchmaking.Client;
            color = Dim;
            if (!matchmaking.Enabled)
            {
                text = Loc.T("Off. When on, it sends your player id, Steam id, name, versions, mods, mode and Steam ping location to the daily run server while you search.");
                return;
            }
            MatchStatus last = client.Last;
            switch (client.State)
            {
                case MatchState.Queueing:
                case MatchState.Queued:
                    int seconds = client.SearchSeconds;
                    // Formats the search time as minutes:seconds with two-digit seconds. For
                    // example, 75 s becomes "1:15".
                    text = Loc.F("Searching for {0}. Players looking: {1}",
                        (seconds / 60) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture), last != null ? last.Looking : 0);
                    // A partner notice is placed before the searching text. Otherwise, when the
                    // server's current max ping is above the ticket's, a "searching wider" note is
                    // added after it.
                    if (last != null && last.Notice == "partner_declined")
                        text = Loc.T("Your partner declined. Searching again.") + "  " + text;
                    else if (last != null && last.Notice == "partner_timeout")
                        text = Loc.T("Your partner did not answer. Searching again.") + "  " + text;
                    else if (last != null && client.Ticket != null && last.MaxPing > client.Ticket.MaxPing)
                        text = text + "  " + Loc.F("Searching wider: up to {0} ms.", last.MaxPing);
                    color = Amber;
                    break;
                case MatchState.Proposed:
                case MatchState.Accepted:
                    text = Loc.T("Match found");
                    color = Green;
                    break;
                case MatchState.Confirmed:
                    text = Loc.F("Match found! Connecting to {0}...", matchmaking.PartnerName);
                    color = Amber;
                    break;
                case MatchState.Cooldown:
                    // Adding 59 before dividing rounds the remaining cooldown up to whole minutes.
                    // For example, 61 s shows 2 min, and 60 s shows 1.
                    text = Loc.F("Too many declined matches: search again in {0} min.", (client.CooldownSecondsLeft + 59) / 60);
                    color = Red;
                    break;
                case MatchState.ServerOff:
                    text = Loc.T("The matchmaking server is off right now. Invite a friend instead.");
                    color = Red;
                    break;
                case MatchState.Failed:
                    color = Red;
                    text = client.Problem switch
                    {
                        MatchProblem.Offline => Loc.T("No connection to the matchmaking server."),
                        MatchProblem.VersionRefused => Loc.T("The server did not take your versions: update SkulInsight."),
                        MatchProblem.Timeout => Loc.T("You did not answer in time."),
                        MatchProblem.Replaced => Loc.T("You searched in another game."),
                        MatchProblem.Lost or MatchProblem.Expired => Loc.T("The search ended. Search again."),
                        _ => Loc.T("The matchmaking server has a problem. Try again in a moment."),
                    };
                    break;
                case MatchState.Cancelled:
                    text = client.Problem == MatchProblem.Declined ? Loc.T("You declined the match.") : "";
                    break;
                case MatchState.Done:
                    // After a match finishes, the line tells whether the match session is live. A
                    // non-empty ConnectProblem turns the line into the did-not-connect message.
                    if (runtime.InMatchSession)
                    {
                        text = Loc.F("In a co-op game with {0}.", matchmaking.PartnerName);
                        color = Green;
                    }
                    else if (matchmaking.ConnectProblem.Length > 0)
                    {
                        text = Loc.T("The match did not connect. Search again.");
                        color = Red;
                    }
                    else text = "";
                    break;
                default:
                    text = "";
                    break;
            }
        }

        /// <summary>
        /// Only the host can kick, only in a live session, and never slot 0, which StateText reads
        /// as the host's. The name is looked up before the kick removes the player.
        /// </summary>
        void OnKick(PlayerRow row)
        {
            CoopSession session = CoopRuntime.Instance?.Session;
            if (session == null || !session.IsHost || row.Slot <= 0) return;
            string name = session.PlayerAt(row.Slot)?.Name ?? "";
            if (session.Kick(row.Slot, false)) Say(Loc.F("{0} was removed from the game.", name));
            _nextDraw = 0f;
        }

        /// <summary>
        /// Packs the logs through BugReport.MakeAndOpen. A null path means failure, and the problem
        /// it returned is shown. The issue flag only changes the success wording.
        /// </summary>
        void OnReport(bool issue)
        {
            string path = BugReport.MakeAndOpen(issue, out string problem);
            if (path == null) { Say(Loc.F("The logs could not be packed: {0}", problem)); return; }
            Say(issue
                ? Loc.F("Saved {0} (Steam ids hidden): drag it into the GitHub page.", Path.GetFileName(path))
                : Loc.F("Saved {0} (Steam ids hidden) in the folder that opened.", Path.GetFileName(path)));
        }

        /// <summary>
        /// Every message, hover hints included, lasts 8 seconds of unscaled time. After that, Draw
        /// clears it.
        /// </summary>
        void Say(string text)
        {
            _message.text = text;
            _messageUntil = Time.unscaledTime + 8f;
        }

        // --- drawing --------------------------------------------------------

        void Draw()
        {
            CoopRuntime runtime = CoopRuntime.Instance;
            SteamLobby lobby = runtime?.Lobby;
            // The launcher test case has no lobby: the rest of the window still draws.
            if (lobby == null && !LauncherTest) return;
            CoopSession session = runtime?.Session;
            bool inSession = session != null && session.State != SessionState.Ended;
            bool castle = CoopRuntime.InCastle;

            // Player notes count only when they belong to the live session. LiveNotes returns null
            // otherwise, and the health, balance and row code treat null as no session.
            CoopPlayerNotes notes = inSession ? LiveNotes() : null;
            if (lobby != null)
            {
                StateText(lobby, session, castle, out string state, out string hint, out Color color);
                bool matchPending = runtime.InMatchSession ||
                                    (runtime.Matchmaking?.Client.Searching ?? false);
                // No rejoin offer is shown while rejoining, while in a match session or while
                // searching. Host, Invite and Rejoin visibility below all follow this single
                // value.
                RunRejoin.Place offer = runtime.InRejoinSession || matchPending ? null : runtime.RejoinOffer;
                // The match and rejoin wordings run only for Idle and Failed lobbies. They run in
                // this order, so a rejoin message can replace a match-session message.
                if (lobby.State == LobbyState.Idle || lobby.State == LobbyState.Failed)
                {
                    // Idle and failed lobbies leave the wording to a match or a run to rejoin.
                    MatchSessionText(runtime, session, ref state, ref hint, ref color);
                    RejoinText(runtime, session, offer, ref state, ref hint, ref color);
                }
                _state.text = state;
                // The state text turns red only for errors. Other states keep the ink colour and
                // show their colour on the dot alone.
                _state.color = color == Red ? Red : Ink;
                _stateDot.color = color;
                _hint.text = hint;

                _rejoin.Background.gameObject.SetActive(offer != null);
                _host.Background.gameObject.SetActive(offer == null);
                _invite.Background.gameObject.SetActive(offer == null);
                _rejoin.SetOn(offer != null);
                // Host is clickable only in the castle with Steam ready, with no pending match and
                // no rejoin in progress. Leave is also clickable during match or rejoin sessions,
                // which OnLeave handles.
                _host.SetOn(lobby.CanHost && lobby.SteamReady && castle && !matchPending && !runtime.InRejoinSession);
                _invite.SetOn(lobby.CanInvite);
                _leave.SetOn(lobby.CanLeave || runtime.InMatchSession || runtime.InRejoinSession);
                DrawMatch(runtime);
            }
            else
            {
                _state.text = inSession ? (session.IsHost ? "Window test: host" : "Window test: client") : "Window test: no session";
                _stateDot.color = inSession ? Green : Dim;
                _hint.text = "A launcher session (UDP), no Steam lobby.";
                // The test case draws the match panel too.
                if (runtime.Matchmaking != null) DrawMatch(runtime);
            }
            // Expires the message line once its 8 seconds have passed.
            if (_message.text.Length > 0 && Time.unscaledTime > _messageUntil) _message.text = "";

            DrawHealth(session, notes);
            DrawBalance(session, notes);

            // The players with the least progress.
            var leastProgress = new HashSet<int>();
            if (inSession && notes != null)
            {
                var slots = new List<int>();
                foreach (RosterEntry entry in session.Roster) slots.Add(entry.Slot);
                leastProgress.UnionWith(notes.Notes.LeastProgress(slots, session.LocalSlot));
            }
            int used = 0;
            // The blocked list replaces the player list until Back to the players.
            bool showingBlocked = DrawBlockList();
            if (inSession && !showingBlocked)
                foreach (RosterEntry player in session.Roster)
                {
                    if (used >= _rows.Length) break;
                    FillRow(_rows[used++], session, player, notes, leastProgress.Contains(player.Slot));
                }
            // Unused rows are unbound (Slot -1) and hidden, so row handlers and hover texts find
            // no player.
            for (int i = used; i < _rows.Length; i++) { _rows[i].Slot = -1; _rows[i].Root.SetActive(false); }
            // Returns early so that the player title and empty text do not overwrite what
            // DrawBlockList wrote.
            if (showingBlocked) return;
            // The count uses the session's limit, else the lobby's, else 0. The "used / max"
            // suffix only shows in a session.
            int max = session?.Options.MaxPlayers ?? lobby?.MaxPlayers ?? 0;
            _playersTitle.text = inSession
                ? $"{Loc.T("Players")}  <color=#9C97C4>{used} / {max}</color>"
                : Loc.T("Players");
            _empty.text = used > 0 ? "" : Loc.T("Nobody here yet. Host a game and invite a friend, or accept a friend's Steam invite.");
        }

        /// <summary>
        /// Binds a row to a roster entry and fills its name, role notes, vote, ping and kick chip.
        /// LayoutSocial is called before the role width is set because it returns where the chips
        /// begin.
        /// </summary>
        void FillRow(PlayerRow row, CoopSession session, RosterEntry player, CoopPlayerNotes notes,
                     bool leastProgress)
        {
            row.Root.SetActive(true);
            row.Slot = player.Slot;
            // The teammate colour for the slot tints both the dot and the name. The host gets the
            // crown instead of the dot.
            Color tint = TeammateTags.ColorOf(player.Slot);
            row.Dot.color = tint;
            row.Name.color = tint;
            row.Dot.gameObject.SetActive(!player.IsHost);
            row.Crown.gameObject.SetActive(player.IsHost);
            // The name is assigned only when it differs, so the periodic redraw leaves an
            // unchanged name untouched.
            if (row.Name.text != player.Name) row.Name.text = player.Name;

            var parts = new List<string>(4);
            if (player.IsHost) parts.Add("<color=#FFC85A>" + Loc.T("host") + "</color>");
            bool me = player.Slot == session.LocalSlot;
            if (me) parts.Add(Loc.T("you"));
            if (leastProgress) parts.Add("<color=#F2A93B>" + Loc.T("least progress") + "</color>");
            // The player's Dark Mirror record from the notes.
            PlayerNote? said = notes?.Notes.NoteOf(player.Slot, session.LocalSlot);
            // A cleared level of -2 adds nothing. Any other negative value shows "no Dark Mirror
            // level cleared", and 0 or above shows that level.
            if (said is PlayerNote told && told.ClearedLevel != -2)
                parts.Add(told.ClearedLevel < 0 ? Loc.T("no Dark Mirror level cleared")
                    : Loc.F("Dark Mirror {0} cleared", told.ClearedLevel));
            // Host controls: kick a client (the host row has nothing on it).
            bool kick = session.IsHost && !me && session.State == SessionState.Active;
            float actionBase = LayoutSocial(row, session, player, me, kick, parts);

            // The role text stretches up to the chips, at least 200 wide.
            RectTransform box = row.Role.rectTransform;
            // The role text reaches to the chips' edge minus its own x of 46, but is never
            // narrower than 200. In the full-chip example, 712 - 46 gives 666.
            box.sizeDelta = new Vector2(Mathf.Max(200f, actionBase - 46f), box.sizeDelta.y);
            // "player" is added only when no other note applies.
            if (parts.Count == 0) parts.Add(Loc.T("player"));
            row.Role.text = string.Join(" · ", parts);

            // The player's health vote in the middle column.
            HealthRequest asks = notes == null || player.IsHost ? HealthRequest.None
                : notes.Notes.RequestOf(player.Slot, session.LocalSlot);
            bool agrees = notes != null && !player.IsHost && notes.Notes.IsOk(player.Slot, session.LocalSlot);
            row.Vote.text = agrees ? Loc.T("OK with it")
                : asks == HealthRequest.More ? "↑ " + Loc.T("wants more")
                : asks == HealthRequest.Less ? "↓ " + Loc.T("wants less") : "";
            row.Vote.color = agrees ? Green : asks == HealthRequest.More ? Amber : SkyBlue;

            // Steam ping; a long silence shows instead.
            if (me) row.Ping.text = "";
            else if (!session.IsHost && !player.IsHost)
            {
                // A client only knows the host's ping.
                row.Ping.text = "-";
                row.Ping.color = Dim;
            }
            else
            {
                double ms = session.PingMs(player.Slot);
                double silence = session.SilenceSeconds(player.Slot);
                // A silence of 1.5 s or more takes priority and shows whole seconds (2.7 s shows
                // 2). A negative ping means none yet and shows "...".
                if (silence >= 1.5)
                {
                    row.Ping.text = Loc.F("no signal for {0} s", Mathf.FloorToInt((float)silence));
                    row.Ping.color = Red;
                }
                else if (ms < 0)
                {
                    row.Ping.text = "...";
                    row.Ping.color = Amber;
                }
                else
                {
                    row.Ping.text = ms.ToString("0", CultureInfo.InvariantCulture) + " ms";
                    row.Ping.color = ms < GoodMs ? Green : ms < OkMs ? Amber : Red;
                }
            }
            row.Kick.Background.gameObject.SetActive(kick);
            if (kick) row.Kick.SetOn(true);
        }

        /// <summary>
        /// Returns the current notes only when they belong to the current, not-yet-ended session,
        /// so a leftover notes object from an ended session is ignored.
        /// </summary>
        static CoopPlayerNotes LiveNotes()
        {
            CoopSession session = CoopRuntime.Instance?.Session;
            CoopPlayerNotes notes = CoopPlayerNotes.Current;
            if (session == null || session.State == SessionState.Ended ||
                notes == null || notes.Session != session) return null;
            return notes;
        }

        // Enemy health: the host's number in a session, the own setting otherwise.
        void DrawHealth(CoopSession session, CoopPlayerNotes notes)
        {
            bool clients = notes != null && !session.IsHost;
            // The party size is the roster count clamped to 2–4, and it is 2 outside a session.
            // Auto mode reads its value from this size.
            int party = notes != null ? Mathf.Clamp(session.Roster.Count, 2, 4) : 2;
            BalanceSettings settings = notes != null ? CoopHostRules.Current?.Balance : null;
            bool ownNumber = settings == null;
            if (ownNumber)
            {
                // No host rules: the own setting.
                _ownBalance.SetUniform(OwnAuto
                    ? BalanceSettings.AutoValue(party)
                    : Plugin.CoopEnemyHealth?.Value ?? 2f);
                settings = _ownBalance;
            }
            // Only true for the host or outside a session, and only with auto on. It adds the
            // "follows the party size" note after the number.
            bool canChange = (notes == null || session.IsHost) && OwnAuto;
            // The number for the current party size.
            _healthTitle.text = Loc.T("Enemy health") + "   " +
                "<color=#FFC85A>" + Times(settings.Get(party, EnemyCategory.Normal)) + "</color>" +
                (canChange ? "   <color=#A89F94>" + Loc.T("(follows the party size)") + "</color>" : "");
            if (notes == null)
                _healthHint.text = Loc.T("When you host: the arrows set it for everyone in your game.");
            else if (session.IsHost)
            {
                // Counts every other roster entry and how many of them said OK. The count is shown
                // only when at least one other player is present.
                int asked = 0, okays = 0;
                foreach (RosterEntry entry in session.Roster)
                {
                    if (entry.Slot == session.LocalSlot) continue;
                    asked++;
                    if (notes.Notes.IsOk(entry.Slot, session.LocalSlot)) okays++;
                }
                _healthHint.text = Loc.T("You host: the arrows change it for everyone, also during a run.") +
                                   (asked > 0 ? "  " + Loc.F("OK: {0} of {1}", okays, asked) : "");
            }
            else
                _healthHint.text = Loc.T("Set by the host. The arrows ask for more or less; OK says it suits you.");

            // OK exists only for clients. Their arrows and OK light up according to their own
            // current request and OK flag.
            _healthOk.Background.gameObject.SetActive(clients);
            if (clients)
            {
                PlayerNote own = notes.Notes.Own;
                Toggle(_healthUp, own.Request == HealthRequest.More);
                Toggle(_healthDown, own.Request == HealthRequest.Less);
                Toggle(_healthOk, own.Ok);
            }
            else
            {
                // Dim on the chips whose way is at an end (the top and the bottom step).
                float health = settings.Value;
                Toggle(_healthUp, health < 4.499f, dimOff: true);
                Toggle(_healthDown, health > 1.501f, dimOff: true);
            }
        }

        // A survey chip's way of lighting: on = its color; off means either "click me"
        // (its color dimmed) or plain silence (the grey edge).
        static void Toggle(UiKit.Chip chip, bool on, bool dimOff = false)
        {
            if (on) chip.SetOn(true);
            else if (dimOff) chip.SetOn(false);
            else chip.SetColor(PanelEdge, Ink);
        }

        static string Times(float value)
        {
            // Up to two decimals.
            return "x" + value.ToString("0.0#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clients send a request to the host instead of changing anything. The host, or a player
        /// outside a session, steps the own CoopEnemyHealth setting through StepTwoPlayers.
        /// </summary>
        void OnHealthArrow(int direction)
        {
            CoopPlayerNotes notes = LiveNotes();
            if (notes != null && !notes.Session.IsHost)
            {
                // A client asks the host.
                notes.Ask(direction > 0 ? HealthRequest.More : HealthRequest.Less);
                _nextDraw = 0f;
                return;
            }
            if (Plugin.CoopEnemyHealth == null) return;
            if (OwnAuto)
            {
                // Auto on: step from the party-size number and switch auto off.
                int party = notes != null ? Mathf.Clamp(notes.Session.Roster.Count, 2, 4) : 2;
                Plugin.CoopEnemyHealth.Value = BalanceSettings.StepTwoPlayers(
                    BalanceSettings.AutoValue(party), direction);
                if (Plugin.CoopEnemyHealthAuto != null) Plugin.CoopEnemyHealthAuto.Value = false;
                _nextDraw = 0f;
                return;
            }
            float current = Plugin.CoopEnemyHealth.Value;
            float stepped = BalanceSettings.StepTwoPlayers(current, direction);
            // When StepTwoPlayers returns the same value, the limit has been reached, and nothing
            // is written or redrawn.
            if (Math.Abs(stepped - current) < 0.001f) return;
            Plugin.CoopEnemyHealth.Value = stepped;
            _nextDraw = 0f;
        }

        /// <summary>
        /// A missing auto setting counts as on.
        /// </summary>
        static bool OwnAuto => Plugin.CoopEnemyHealthAuto?.Value ?? true;

        /// <summary>
        /// Fills the balance panel. In a session the host's rules are shown, otherwise the own
        /// setting. It adds a note about the next run, and a chapter or enemy-kind breakdown when
        /// the numbers vary.
        /// </summary>
        void DrawBalance(CoopSession session, CoopPlayerNotes notes)
        {
            bool inSession = notes != null;
            string fallback = BalanceModes.Choice(Plugin.CoopBalanceMode?.Value);
            // In a session the host's rules count, else the own setting.
            CoopHostRules rules = inSession ? CoopHostRules.Current : null;
            string name, about;
            if (rules != null && rules.Balance.Blind)
            {
                name = Loc.T("Random") + " (?)";
                about = Loc.T("Random: nobody sees the mode until the run's survey.");
            }
            else
            {
                string shown = rules != null ? rules.Balance.Mode : fallback;
                BalanceMode mode = BalanceModes.Find(shown);
                // "random" shows as Random whether it comes from the host's mode or from the own
                // setting.
                name = shown == "random" || (rules == null && fallback == "random")
                    ? Loc.T("Random") : Loc.T(mode.Name);
                about = rules == null && fallback == "random"
                    ? Loc.T("Random: nobody sees the mode until the run's survey.") : Loc.T(mode.About);
            }
            bool canChange = !inSession || session.IsHost;
            // When the host's own choice differs from the running rules (Blind counts as
            // "random"), the choice is shown as applying to the next run.
            if (inSession && session.IsHost && rules != null)
            {
                // The host's own setting differs from the running one: it applies next run.
                string next = rules.Balance.Blind ? "random" : rules.Balance.Mode;
                if (next != fallback)
                    about = Loc.F("Next run: {0}", fallback == "random"
                        ? Loc.T("Random") : Loc.T(BalanceModes.Find(fallback).Name)) + "  " + about;
            }
            else if (inSession && !session.IsHost)
                about = Loc.T("Set by the host.") + "  " + about;
            // The numbers, unless the mode is hidden.
            bool numbers = rules != null ? !rules.Balance.Blind : fallback != "random";
            if (numbers)
            {
                BalanceSettings numbered = rules != null ? rules.Balance : _ownBalance;
                // Without host rules, the own balance takes the own mode when BalanceModes
                // recognizes it and "flat" otherwise. The health value DrawHealth set earlier on
                // this same draw stays in place.
                if (rules == null) _ownBalance.Mode = BalanceModes.IsMode(fallback) ? fallback : "flat";
                int party = inSession ? Mathf.Clamp(session.Roster.Count, 2, 4) : 2;
                Level.Chapter chapter = Singletons.Singleton<Services.Service>.Instance?.levelManager?.currentChapter;
                // With no current chapter, 6 chapters are assumed. Otherwise
                // BalanceModes.ChaptersOf gives the count for the chapter's type.
                int chapters = chapter == null ? 6 : BalanceModes.ChaptersOf((int)chapter.type);
                // Compares chapter 1 with the last chapter for normal enemies. A difference above
                // 0.01 shows both ends. Otherwise, if the chapter-1 boss value differs, the
                // normal, elite and boss split is shown.
                float first = numbered.Get(party, EnemyCategory.Normal, 1, chapters);
                float last = numbered.Get(party, EnemyCategory.Normal, chapters, chapters);
                // A curve worth pointing out: where chapters 1 and the last stand apart.
                if (Math.Abs(first - last) > 0.01f)
                    about += "  " + Loc.F("Chapter 1: x{0}, chapter {1}: x{2}",
                        first.ToString("0.##"), chapters, last.ToString("0.##"));
                else if (Math.Abs(numbered.Get(party, EnemyCategory.Boss, 1, chapters) - first) > 0.01f)
                    // Otherwise the split by enemy kind, when bosses differ.
                    about += "  " + Loc.F("normal {0} · elites {1} · bosses {2}", Times(first),
                        Times(numbered.Get(party, EnemyCategory.Elite, 1, chapters)),
                        Times(numbered.Get(party, EnemyCategory.Boss, 1, chapters)));
            }
            _balanceTitle.text = Loc.T("Balance") + "   <color=#FFC85A>" + name + "</color>";
            _balanceHint.text = about;
            // The balance arrows are hidden, not dimmed, for clients, because only the host or a
            // player outside a session can change the mode.
            _balanceLeft.Background.gameObject.SetActive(canChange);
            _balanceRight.Background.gameObject.SetActive(canChange);
        }

        /// <summary>
        /// Clients cannot change the mode. Everyone else steps the CoopBalanceMode setting through
        /// BalanceModes.Step and redraws.
        /// </summary>
        void OnBalanceArrow(int direction)
        {
            CoopPlayerNotes notes = LiveNotes();
            if (notes != null && !notes.Session.IsHost) return;
            if (Plugin.CoopBalanceMode == null) return;
            Plugin.CoopBalanceMode.Value = BalanceModes.Step(Plugin.CoopBalanceMode.Value, direction);
            _nextDraw = 0f;
        }

        /// <summary>
        /// Only clients in a live session can toggle OK. The host and players outside a session are
        /// ignored.
        /// </summary>
        void OnHealthOk()
        {
            CoopPlayerNotes notes = LiveNotes();
            if (notes == null || notes.Session.IsHost) return;
            notes.ToggleOk();
            _nextDraw = 0f;
        }

        // The lobby's state line, hint and color.
        static void StateText(SteamLobby lobby, CoopSession session, bool castle,
                              out string state, out string hint, out Color color)
        {
            hint = "";
            color = Dim;
            switch (lobby.State)
            {
                case LobbyState.Creating:
                    state = Loc.T("Making a Steam lobby...");
                    color = Amber;
                    break;
                case LobbyState.Hosting:
                    state = Loc.T("You host a co-op game.");
                    // Without the castle, the hint says when joining reopens. In the castle it
                    // depends on whether friends can join from their list.
                    hint = !castle ? Loc.T("New players can join when you are back in the castle.")
                        : lobby.FriendsCanJoin ? Loc.T("Invite friends, or they join from their Steam friends list (Join game).")
                        : Loc.T("Only friends you invite can join.");
                    color = Green;
                    break;
                case LobbyState.WaitingForCastle:
                    state = Loc.T("Joining a friend's game...");
                    hint = !lobby.SteamReady ? Loc.T("Waiting for Steam.")
                        : Loc.T("You join once you are in the castle.");
                    color = Amber;
                    break;
                case LobbyState.Joining:
                    state = Loc.T("Joining a friend's game...");
                    color = Amber;
                    break;
                case LobbyState.InLobby:
                    // The session's host name, or the lobby's while the session has none.
                    string host = session?.PlayerAt(0)?.Name;
                    if (string.IsNullOrEmpty(host)) host = lobby.HostName;
                    if (session != null && session.State == SessionState.Active)
                    {
                        state = Loc.F("In {0}'s game.", host);
                        color = Green;
                    }
                    else
                    {
                        // Don't print an empty name.
                        state = string.IsNullOrEmpty(host)
                            ? Loc.T("Connecting to the host...") : Loc.F("Connecting to {0}...", host);
                        hint = Loc.T("Steam finds a route between the two games: this takes a few seconds.");
                        color = Amber;
                    }
                    break;
                case LobbyState.Failed:
                    state = ProblemText(lobby);
                    // A failure without Steam gives no hint, because ProblemText already explains
                    // it.
                    hint = !lobby.SteamReady ? ""
                        : castle ? Loc.T("Host a game, or accept a friend's Steam invite.")
                        : Loc.T("Hosting and joining work in the castle.");
                    color = Red;
                    break;
                default:
                    if (!lobby.SteamReady) { state = NoSteamText(); color = Red; }
                    else
                    {
                        state = Loc.T("Not in a co-op game.");
                        hint = castle ? Loc.T("Host a game, or accept a friend's Steam invite.")
                            : Loc.T("Hosting and joining work in the castle.");
                    }
                    break;
            }
        }

        /// <summary>
        /// Overrides the state for a match session: connecting until the session is Active, then
        /// playing with the partner.
        /// </summary>
        static void MatchSessionText(CoopRuntime runtime, CoopSession session, ref string state,
                                     ref string hint, ref Color color)
        {
            if (runtime.InMatchSession)
            {
                string partner = runtime.Matchmaking?.PartnerName ?? "";
                if (session != null && session.State == SessionState.Active)
                {
                    state = Loc.F("In a co-op game with {0}.", partner);
                    hint = "";
                    color = Green;
                }
                else
                {
                    state = Loc.F("Match found! Connecting to {0}...", partner);
                    hint = Loc.T("Steam finds a route between the two games: this takes a few seconds.");
                    color = Amber;
                }
                return;
            }
            // A just-ended match session answers instead of "Not in a game".
            if (runtime.LastMatchEnd is { } end &&
                runtime.Lobby?.State == LobbyState.Idle)
            {
                (LeaveReason why, RejectReason rejection, string detail) = end;
                state = LeaveText(why, rejection, detail);
                color = why == LeaveReason.LocalLeave ? Dim : Red;
                if (why == LeaveReason.LocalLeave) state = Loc.T("Not in a co-op game.");
            }
        }

        /// <summary>
        /// Overrides the state for rejoining a run. It prefers the session's host name, then the
        /// offer's, then the last rejoin host.
        /// </summary>
        static void RejoinText(CoopRuntime runtime, CoopSession session, RunRejoin.Place offer,
                               ref string state, ref string hint, ref Color color)
        {
            string host = session?.PlayerAt(0)?.Name;
            if (string.IsNullOrEmpty(host))
            {
                string offered = offer?.HostName;
                host = string.IsNullOrEmpty(offered) ? runtime.LastRejoinHost : offered;
            }
            if (runtime.InRejoinSession)
            {
                if (session != null && session.State == SessionState.Active)
                {
                    state = Loc.F("In {0}'s game.", host);
                    hint = "";
                    color = Green;
                }
                else
                {
                    state = Loc.F("Rejoining {0}'s run...", host);
                    hint = Loc.T("Steam finds a route between the two games: this takes a few seconds.");
                    color = Amber;
                }
                return;
            }
            // The live offer wins the display while it stands; a refused rejoin (or a lost
            // host) leaves the single-player game plain with a line about it.
            if (offer != null)
            {
                hint = Loc.F("{0}'s run is still going: Rejoin the run takes you back into it.", host);
                // While an offer stands, the hint always explains Rejoin. A previous end that was
                // not a local leave also replaces the state with its reason in red.
                if (runtime.LastRejoinEnd is { } end && end.Item1 != LeaveReason.LocalLeave)
                {
                    state = LeaveText(end.Item1, end.Item2, end.Item3);
                    color = Red;
                }
            }
            else if (runtime.LastRejoinEnd is { } last &&
                     runtime.Lobby?.State == LobbyState.Idle && !runtime.InMatchSession)
            {
                (LeaveReason why2, RejectReason rejection2, string detail2) = last;
                // Without an offer and with the lobby Idle outside a match, the first matching
                // case of three applies: run over, a NotAccepting refusal, or another non-local
                // end reason.
                if (runtime.RejoinRunWasOver)
                {
                    state = Loc.F("{0}'s run is over: your game plays on alone.", host);
                    color = Amber;
                }
                else if (rejection2 == RejectReason.NotAccepting)
                {
                    state = Loc.F("{0} did not take you back: their run is over or yours is another one.", host);
                    color = Red;
                }
                else if (why2 != LeaveReason.LocalLeave)
                {
                    state = LeaveText(why2, rejection2, detail2);
                    color = Red;
                }
            }
        }

        static string NoSteamText() => Loc.T("Steam is not running: co-op needs Skul started from Steam.");

        /// <summary>
        /// Maps the lobby's problem to a message, passing the lobby's detail into the formats that
        /// use it. SessionEnded goes on to LeaveText.
        /// </summary>
        internal static string ProblemText(SteamLobby lobby)
        {
            string detail = lobby.Detail;
            return lobby.Problem switch
            {
                LobbyProblem.NoSteam => NoSteamText(),
                LobbyProblem.NotInCastle => Loc.T("Hosting and joining work in the castle only."),
                LobbyProblem.CreateFailed => Loc.F("Steam could not make a lobby ({0}). Try again in a moment.", detail),
                LobbyProblem.LobbyGone => Loc.T("That game is not open any more."),
                LobbyProblem.LobbyFull => Loc.T("That game is full."),
                LobbyProblem.JoinFailed => Loc.F("Steam could not join that game ({0}).", detail),
                LobbyProblem.VersionMismatch => VersionText(detail),
                LobbyProblem.StartFailed => Loc.F("Co-op could not start: {0}", detail),
                LobbyProblem.SessionEnded => LeaveText(lobby.EndReason, lobby.Rejection, detail),
                _ => Loc.T("Something went wrong."),
            };
        }

        /// <summary>
        /// An empty version falls back to the general mismatch text. Otherwise both versions are
        /// named, with the own one taken from MyPluginInfo.
        /// </summary>
        static string VersionText(string theirs)
        {
            return theirs.Length > 0
                ? Loc.F("The host plays SkulInsight {0}, you have {1}: both need the same version.", theirs, MyPluginInfo.PLUGIN_VERSION)
                : Loc.T("The host plays another SkulInsight version: both need the same version.");
        }

        /// <summary>
        /// Turns a session end reason into a message. Rejected goes on to RejectText with the
        /// detail, and reasons not listed get the general "game ended" text.
        /// </summary>
        static string LeaveText(LeaveReason why, RejectReason rejection, string detail)
        {
            return why switch
            {
                LeaveReason.Timeout => Loc.T("The connection timed out: nothing came from the other game for 10 seconds."),
                LeaveReason.ConnectionLost => Loc.T("The connection was lost (or Steam found no route to the other game)."),
                LeaveReason.ProtocolError => Loc.T("The games could not understand each other (a protocol error)."),
                LeaveReason.Kicked => Loc.T("The host removed you from the game."),
                LeaveReason.HostLeft => Loc.T("The host ended the game."),
                LeaveReason.Rejected => RejectText(rejection, detail),
                _ => Loc.T("The co-op game ended."),
            };
        }

        // What the host's refusal means.
        internal static string RejectText(RejectReason rejection, string hostVersion)
        {
            return rejection switch
            {
                RejectReason.VersionMismatch => VersionText(hostVersion ?? ""),
                RejectReason.ModListMismatch => Loc.T("Your mods are not the same as the host's: both need the same mods in the same versions (see Mods)."),
                RejectReason.Full => Loc.T("That game is full."),
                RejectReason.Kicked => Loc.T("The host removed you from the game."),
                RejectReason.HostLeaving => Loc.T("The host ended the game."),
                RejectReason.NotAccepting => Loc.T("The host is in a run: join when they are back in the castle."),
                RejectReason.DuplicatePlayer => Loc.T("You are in that game already."),
                _ => Loc.T("The host did not let you in."),
            };
        }

        // --- the blocked list --------------------------------------------------

        // The blocked list: a toggle chip beside the tools and up to four rows, newest first.
        void BuildBlockList(RectTransform players, float rightX)
        {
            float chipW = 250f;
            // The 250-wide chip ends at rightX, the x left over after the tool chips. Pressing it
            // flips the view and forces a redraw.
            _blockedChip = new UiKit.Chip(players, "", rightX - chipW, 8f, chipW,
                () => { _showBlocked = !_showBlocked; _nextDraw = 0f; }, Blue);
            _blockedChip.Background.rectTransform.sizeDelta = new Vector2(chipW, 34);
            string unblockWord = Loc.T("Unblock");
            float unblockW = UiKit.ChipWidth(unblockWord) + 24f;
            const float RowW = 916f;
            for (int i = 0; i < _blockedRows.Length; i++)
            {
                // Copies the loop index so that each Unblock closure keeps its own row number
                // instead of the final value of i.
                int row = i;
                Image box = UiKit.Image("Blocked", players, RowColor);
                UiKit.Place(box.rectTransform, 12f, 50f + i * (RowHeight + 6f), RowW, RowHeight);
                TMPro.TextMeshProUGUI name = Text(box.transform, "", 20f, Ink, TMPro.TextAlignmentOptions.TopLeft);
                // The player's chosen name: no rich-text tags.
                name.richText = false;
                UiKit.Place(name.rectTransform, 20, 16, RowW - unblockW - 60f, 32);
                NoWrap(name);
                var unblock = new UiKit.Chip(box.transform, unblockWord, RowW - 16f - unblockW, 14,
                    unblockW, () => OnUnblock(row), Orange);
                unblock.Background.rectTransform.sizeDelta = new Vector2(unblockW, 36);
                box.gameObject.SetActive(false);
                _blockedRows[i] = (box.gameObject, name, unblock);
            }
        }

        // Pressing a row's Unblock takes the block back off the list.
        void OnUnblock(int row)
        {
            // The key comes from the last DrawBlockList, not the current list. An empty key means
            // the row was hidden and nothing happens.
            string key = _blockedKeys[row];
            if (string.IsNullOrEmpty(key)) return;
            string name = "";
            // The name is looked up before removal so the message can name the player. If the key
            // is no longer listed, the name stays empty.
            foreach ((string k, string n) in BlockList.All) if (k == key) name = n;
            BlockList.Remove(key);
            Plugin.Log.LogInfo("[Coop] block: unblocked from the list (" + BlockList.Count + " left)");
            Say(Loc.F("{0} is not blocked any more.", name));
            _nextDraw = 0f;
        }

        // Fills the blocked list's rows (newest first) and the toggle chip; true while the
        // list is on screen instead of the player list.
        bool DrawBlockList()
        {
            int total = BlockList.Count;
            // The toggle chip stays visible while the list is open or any block exists, so the
            // list can always be closed.
            _blockedChip.Background.gameObject.SetActive(total > 0 || _showBlocked);
            _blockedChip.Label.text = _showBlocked ? Loc.T("Back to the players")
                : Loc.F("Blocked players ({0})", total);
            _blockedChip.SetOn(true);
            // An emptied list switches back to the players by itself. In launcher mode it stays
            // open.
            if (total == 0 && _showBlocked && !LauncherTest) _showBlocked = false;
            for (int r = 0; r < _blockedRows.Length; r++)
            {
                // The newest blocks on the top rows.
                int newest = total - 1 - r;
                bool Shown = _showBlocked && newest >= 0;
                _blockedRows[r].Row.SetActive(Shown);
                _blockedKeys[r] = Shown ? BlockList.All[newest].Key : null;
                // An empty stored name shows "?".
                if (Shown) _blockedRows[r].Text.text =
                    BlockList.All[newest].Name.Length > 0 ? BlockList.All[newest].Name : "?";
            }
            if (_showBlocked)
            {
                _playersTitle.text = Loc.T("Blocked players") +
                    (total > _blockedRows.Length ? $"  <color=#9C97C4>{_blockedRows.Length} / {total}</color>" : "");
                _empty.text = total == 0 ? Loc.T("Nobody blocked.") : "";
            }
            return _showBlocked;
        }

        // Hover text on the message line, cleared when the pointer leaves unless another
        // message replaced it.
        void Hint(bool on, Func<string> text)
        {
            if (on)
            {
                _hintShown = text() ?? "";
                Say(_hintShown);
            }
            else if (_hintShown != null && _message != null && _message.text == _hintShown)
            {
                _message.text = "";
                _hintShown = null;
            }
        }

        /// <summary>
        /// Every text in the window goes through UiKit.Text with the same object name.
        /// </summary>
        static TMPro.TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
                                          TMPro.TextAlignmentOptions alignment = TMPro.TextAlignmentOptions.TopLeft) =>
            UiKit.Text("Text", parent, text, size, alignment, color);

        /// <summary>
        /// Single-line text that ends in an ellipsis when it is too long for its rect.
        /// </summary>
        static void NoWrap(TMPro.TextMeshProUGUI label)
        {
            label.enableWordWrapping = false;
            label.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// The Outline effect gives panels their edge. The y distance is negated, which offsets the
        /// shadow copy down and to the right.
        /// </summary>
        static void Outline(Image image, Color color, float distance)
        {
            var outline = image.gameObject.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(distance, -distance);
        }

        /// <summary>
        /// The canvas is a separate object, so it is destroyed here too. The static instance is
        /// cleared only when it still points at this component.
        /// </summary>
        void OnDestroy()
        {
            if (_canvas != null) Object.Destroy(_canvas.gameObject);
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// The widgets of one player row. Slot -1 means unbound, and FillRow sets Slot each draw so
        /// the row's handlers can find the player. Width is the row width LayoutSocial counts back
        /// from.
        /// </summary>
        sealed class PlayerRow
        {
            public GameObject Root;
            public Image Dot;
            public Image Crown;
            public TMPro.TextMeshProUGUI Name;
            public TMPro.TextMeshProUGUI Role;
            public TMPro.TextMeshProUGUI Ping;
            public TMPro.TextMeshProUGUI Vote;
            public UiKit.Chip Kick;
            public UiKit.Chip Friend;
            public UiKit.Chip Heart;
            public UiKit.Chip Mute;
            public UiKit.Chip Block;
            public int Slot = -1;
            public float Width;
        }
    }
}
