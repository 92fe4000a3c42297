/*
 * One component both sends and shows stickers. Received sticker and heart events go to a
 * StickerView, which Update ticks every frame. Pressing the configured key opens a wheel of eight
 * cells, as long as stickers are usable and no text field or other window is open. While the key
 * stays down, Point picks a cell from the number keys or from movement since opening. Releasing
 * the key closes the wheel and sends the pick, if there is one. The test hooks open the wheel with
 * a preset pick and keep it open until TestSend.
 */
using System;
using BepInEx.Configuration;
using DamageInsight.Coop;
using DamageInsight.Coop.Social;
using DamageInsight.Patches;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    // Press and you get a picture instead of words: hold the key, look where
    // you mean, let go.
    public sealed class StickerWheel : MonoBehaviour
    {
        private const float Radius = 150;  // virtual-canvas pixels from centre
        private const float Cell = 96;     // the picture inside each button

        /// <summary>
        /// Set in Awake and cleared on destroy only if it still points here, so the static test
        /// hooks and IsOpen reach the live component.
        /// </summary>
        private static StickerWheel _instance;

        private Canvas _canvas;
        private RectTransform _wheel;
        /// <summary>
        /// Indexed by sticker number: cell i shows StickerArt.Get(i), and picking it sends i.
        /// </summary>
        private readonly Image[] _cells = new Image[8];
        private readonly Image[] _icons = new Image[8];
        private bool _open;
        /// <summary>
        /// -1 means nothing is picked; Close sends only when the value is 0 or more.
        /// </summary>
        private int _picked = -1;

        public static bool IsOpen => _instance != null && _instance._open;
        private const float DeadZone = 40f;   // virtual px; inside it nothing is picked

        private bool _axesBroken;
        /// <summary>
        /// _start is the mouse position at opening; _virtual sums the raw mouse axes since then.
        /// </summary>
        private Vector2 _start, _virtual;
        private readonly StickerView _view = new StickerView();
        /// <summary>
        /// While set, Update leaves the wheel open and skips picking, so the preset pick stays
        /// until TestSend.
        /// </summary>
        private bool _testHold;

        private void Awake() { _instance = this; }

        private void OnEnable()
        {
            CoopSocial.StickerHeard += OnSticker;
            CoopSocial.HeartHeard += OnHeart;
        }
        private void OnDisable()
        {
            CoopSocial.StickerHeard -= OnSticker;
            CoopSocial.HeartHeard -= OnHeart;
        }
        private void OnDestroy()
        {
            if (_canvas != null) Destroy(_canvas.gameObject);
            _view.Destroy();
            if (_instance == this) _instance = null;
        }

        private void OnSticker(int slot, int sticker) { _view.Show(slot, sticker, false); }
        private void OnHeart(int from, int to)
        {
            var session = CoopSocial.Current?.Session;
            if (session == null) return;
            // A heart shows sticker 1, tinted, over the receiving slot; only the receiver also
            // gets a chat notice naming the giver.
            _view.Show(to, 1, true);
            if (to == session.LocalSlot)
            {
                var name = session.PlayerAt(from)?.Name ?? "";
                CoopChat.Notice(Lang.Loc.F("{0} gave you a heart!", name));
            }
        }

        // ---- the shortcut test's eyes ---------------------------------

        internal static void TestOpen(int sticker)
        {
            if (_instance == null) return;
            _instance.Open();
            _instance._testHold = true;
            _instance._picked = sticker;
            _instance.Paint();
        }

        internal static void TestSend(int sticker)
        {
            if (_instance == null) return;
            _instance._testHold = false;
            _instance.Close(false);
            CoopSocial.Current?.SendSticker(sticker);
        }

        // ---- building -------------------------------------------------

        private void Build()
        {
            _canvas = UiKit.OverlayCanvas("DamageInsight_StickerWheel", 2120);

            // Hub in the middle, eight wedges around it — pickable by where
            // the cursor sits, not by hovering eight tiny buttons.
            _wheel = UiKit.Rect("Wheel", _canvas.transform);
            _wheel.anchorMin = _wheel.anchorMax = _wheel.pivot = new Vector2(0.5f, 0.5f);
            // Wide enough for cells at Radius on both sides: 150 × 2 + 96 = 396.
            _wheel.sizeDelta = new Vector2(Radius * 2 + Cell, Radius * 2 + Cell);
            var hub = UiKit.Image("Hub", _wheel, new Color(0, 0, 0, 0.35f), null);
            hub.rectTransform.anchorMin = hub.rectTransform.anchorMax = hub.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            hub.rectTransform.sizeDelta = new Vector2(416, 416);
            hub.raycastTarget = false;

            for (int i = 0; i < 8; i++)
            {
                float angle = i * 45f * Mathf.Deg2Rad;   // index 0 straight up
                var cell = UiKit.Image("Cell " + i, _wheel,
                    new Color32(20, 17, 39, 216), null);
                var rt = cell.rectTransform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                // Sin gives x and cos gives y, so the indices run clockwise from the top: index 2
                // is at 90° and placed at (150, 0).
                rt.anchoredPosition = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * Radius;
                rt.sizeDelta = new Vector2(Cell, Cell);
                cell.raycastTarget = false;
                var depth = cell.gameObject.AddComponent<Outline>();
                depth.effectColor = new Color32(90, 80, 200, 255);
                depth.effectDistance = new Vector2(2, -2);

                var icon = UiKit.Image("Sticker", rt, Color.white, StickerArt.Get(i));
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax =
                    icon.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                icon.rectTransform.sizeDelta = new Vector2(84, 84);

                _cells[i] = cell;
                _icons[i] = icon;
            }
            _canvas.gameObject.SetActive(false);   // built once, shown per hold
        }

        /// <summary>
        /// With no config entry loaded, the setting counts as on.
        /// </summary>
        private static bool CanUse =>
            CoopSocial.Current != null && (Plugin.CoopStickers?.Value ?? true);

        private void Update()
        {
            Guard.Run("Sticker wheel", () =>
            {
                _view.Tick();
            // With no key entry, the default shortcut has MainKey None, so the wheel never opens.
            KeyboardShortcut key = Plugin.CoopStickerKey?.Value ?? default;

            if (!_open)
            {
                // An empty binding means unset, never an error.
                if (CanUse && key.MainKey != KeyCode.None && key.IsDown()
                    && !TextInput.IsTyping() && !CoopChat.IsOpen && !SettingsPage.IsOpen
                    && !CoopWindow.IsOpen && !Codex.CodexWindow.IsOpen)
                    Open();
                return;
            }

            // Losing the session or the setting while the wheel is open closes it without sending.
            if (!CanUse) { Close(false); return; }
            if (_testHold) return;   // the shortcut test has no key to release

            // Picking runs before the release check, so movement in the releasing frame still
            // counts toward what is sent.
            Point();
            // Release to send.
            if (key.MainKey == KeyCode.None || !Input.GetKey(key.MainKey))
                Close(true);
            });
        }

        private void Open()
        {
            if (_canvas == null) Build();
            _open = true;
            _picked = -1;
            // Direction is measured from here, so the wheel works wherever the cursor was when the
            // key went down.
            _start = Input.mousePosition;
            _virtual = Vector2.zero;
            _canvas.gameObject.SetActive(true);
            Paint();
        }

        private void Close(bool send)
        {
            _open = false;
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            if (send && _picked >= 0) CoopSocial.Current?.SendSticker(_picked);
            _picked = -1;
        }

        // Direction from where you were holding, not from the middle of the
        // screen. Raw mouse axes are added up as well, and the distance is
        // whichever of the two is longer.

        private void Point()
        {
            int before = _picked;

            // Number keys 1–8 on the top row or the keypad pick cells 0–7 directly; a drag outside
            // the dead zone in the same frame overrides them.
            for (int i = 0; i < 8; i++)
                if (Input.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i))
                    || Input.GetKeyDown((KeyCode)((int)KeyCode.Keypad1 + i)))
                    _picked = i;

            var drag = (Vector2)Input.mousePosition - _start;

            // Axes that are not set up throw; stop asking after the first time.
            if (!_axesBroken)
                try { _virtual += new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y")) * 12f; }
                catch (ArgumentException) { _axesBroken = true; }
            // The axis total wins when it is longer, so movement still counts when the cursor
            // position stays put.
            if (drag.sqrMagnitude < _virtual.sqrMagnitude) drag = _virtual;

            // Screen pixels are divided by the canvas scale to compare them with DeadZone in
            // virtual pixels; at scale 2, a 60 px drag becomes 30 virtual px and falls inside the
            // 40 px dead zone.
            float scale = UiKit.CanvasScale > 0 ? UiKit.CanvasScale : 1f;
            int hovered = SocialRules.WheelSlot(drag.x / scale, drag.y / scale, DeadZone);
            // A result below zero keeps the previous pick, so drifting back to the centre does not
            // clear it.
            if (hovered >= 0) _picked = hovered;

            // The sound and repaint happen only when the pick changes.
            if (_picked != before) { MenuSounds.Play(MenuSounds.Kind.Select); Paint(); }
        }

        private void Paint()
        {
            for (int i = 0; i < 8; i++)
            {
                bool on = i == _picked;
                // The picked cell takes the outline's colour and grows by 15%; with no pick, all
                // cells stay plain.
                _cells[i].color = on ? new Color32(90, 80, 200, 240) : new Color32(20, 17, 39, 216);
                _cells[i].rectTransform.localScale = Vector3.one * (on ? 1.15f : 1f);
            }
        }
    }
}
