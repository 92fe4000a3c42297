/*
 * Co-op chat overlay. It collects lines heard through CoopSocial.ChatHeard plus local notices,
 * keeping the last 30, and redraws a fading feed at most every 0.1 s. Update hides the UI when
 * chat is unavailable, builds it lazily otherwise, and opens the composer on the configured key.
 * While the composer is open it turns Esc into Close and Enter into Send. Opening attaches to
 * PlayerInput.blocked and Close detaches. A notice returned by SendChat keeps the composer open.
 * The static members work through the single _instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using Characters.Controllers;
using DamageInsight.Codex;
using DamageInsight.Coop;
using DamageInsight.Coop.Social;
using DamageInsight.Lang;
using DamageInsight.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DamageInsight.UI;

public sealed class CoopChat : MonoBehaviour
{
    /// <summary>
    /// Add drops the oldest lines once more than this many are held.
    /// </summary>
    private const int Kept = 30;
    /// <summary>
    /// Number of recent lines drawn while the composer is closed; ShownTyping applies while it is
    /// open.
    /// </summary>
    private const int Shown = 4;
    private const int ShownTyping = 8;
    /// <summary>
    /// A line stays fully visible for 8 s, then fades out over 1.5 s, reaching zero at 9.5 s old.
    /// </summary>
    private const float FadeAfter = 8f;
    private const float FadeTime = 1.5f;
    const float Width = 600f;
    const float Left = 24f;
    /// <summary>
    /// Also used as the root height and as the cap on the feed background height.
    /// </summary>
    const float Bottom = 300f;

    /// <summary>
    /// Set by Awake and cleared by OnDestroy only when it still points at this component.
    /// </summary>
    private static CoopChat _instance;

    private readonly struct Line
    {
        /// <summary>
        /// Teammate slot used for the name colour; notices use -1.
        /// </summary>
        public readonly int Slot;
        public readonly string Name;
        public readonly string Text;
        public readonly float At;
        /// <summary>
        /// Notices are drawn in orange without a name.
        /// </summary>
        public readonly bool Note;

        public Line(int slot, string name, string text, float at, bool note)
        {
            Slot = slot;
            Name = name;
            Text = text;
            At = at;
            Note = note;
        }
    }

    private readonly List<Line> _lines = new List<Line>();
    private Canvas _canvas;
    private Image _feedBack;
    private Image _inputBack;
    private TextMeshProUGUI _feed;
    private TextMeshProUGUI _counter;
    private TMP_InputField _input;
    private bool _open;
    /// <summary>
    /// Starting at -10 keeps the frame-window checks false until the first open or close.
    /// </summary>
    private int _openedFrame = -10;
    private int _closedFrame = -10;
    /// <summary>
    /// Setting this to 0 forces a redraw on the next Update.
    /// </summary>
    private float _nextDraw;
    /// <summary>
    /// Lowercase letter of the key that opened the composer, or empty for non-letter keys.
    /// </summary>
    private string _keyChar = "";

    public static bool IsOpen => _instance != null && _instance._open;

    // Frame-current, so Esc on a modded binding cannot also pause the run.
    internal static bool BlocksPause => _instance != null
        && (_instance._open || Time.frameCount - _instance._closedFrame <= 1);

    private void Awake() => _instance = this;

    private void OnEnable()
    {
        CoopSocial.ChatHeard += OnHeard;
    }

    private void OnDisable()
    {
        CoopSocial.ChatHeard -= OnHeard;
        // Closing here releases the PlayerInput.blocked attachment if the component is disabled
        // mid-typing.
        if (_open)
            Close();
    }

    private void OnDestroy()
    {
        // The overlay canvas is created by Build, so it is destroyed explicitly here.
        if (_canvas != null)
            Destroy(_canvas.gameObject);
        if (_instance == this)
            _instance = null;
    }

    private void OnHeard(int slot, string name, string text)
    {
        Add(new Line(slot, name, text, Time.unscaledTime, false));
    }

    private void Add(Line line)
    {
        _lines.Add(line);
        // Removing from the front keeps the newest 30 lines in arrival order.
        while (_lines.Count > Kept)
            _lines.RemoveAt(0);
        _nextDraw = 0f;
    }

    internal static void Notice(string text)
    {
        // Ignored when no chat component exists or the text is empty.
        if (_instance != null && !string.IsNullOrEmpty(text))
            _instance.Note(text);
    }

    private void Note(string text)
    {
        Add(new Line(-1, "", text, Time.unscaledTime, true));
    }

    /// <summary>
    /// Fills the feed with 11 sample lines across four slots, opens the composer and prefills the
    /// input with mixed-script text.
    /// </summary>
    internal static void TestLines()
    {
        if (_instance == null)
            return;
        string[] messages =
        {
            "gg! that boss was close",
            "Noch ein Raum, dann Pause?",
            "¡Vamos! Ve a la izquierda",
            "Bora, a porta da direita",
            "Подожди меня у двери",
            "Czekaj, leczę się",
            "On y va ? Je suis prêt",
            "좋아, 다음 방으로 가자",
            "待って、回復する",
            "等一下，我在捡东西",
            "這個頭骨很強！"
        };
        string[] names = { "Alder", "Birchwick", "mossfrog", "TealOtter" };
        for (int i = 0; i < messages.Length; i++)
        {
            ChatFonts.Ensure(messages[i]);
            // Sample text goes through SocialRules.CleanChat before being stored.
            _instance.Add(new Line(i % 4, names[i % 4], SocialRules.CleanChat(messages[i]), Time.unscaledTime, false));
        }
        _instance.Open();
        _instance._input.text = "typing a line: 漢字 한글 кириллица";
    }

    // Test hook: closes the composer through the same path as Esc.
    internal static void TestClose()
    {
        if (_instance != null && _instance._open)
            _instance.Close();
    }

    internal static int LineCount => _instance?._lines.Count ?? 0;

    private void Build()
    {
        // The GraphicRaycaster lets the input field receive pointer clicks.
        _canvas = UiKit.OverlayCanvas("DamageInsight_CoopChat", 2100);
        _canvas.gameObject.AddComponent<GraphicRaycaster>();

        RectTransform root = UiKit.Rect("Chat", _canvas.transform);
        // Bottom-left anchoring places the chat 24 units from the left and 300 up, 600 wide.
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 0f);
        root.anchoredPosition = new Vector2(Left, Bottom);
        root.sizeDelta = new Vector2(Width, Bottom);

        _feedBack = UiKit.Image("Feed", root, new Color(0f, 0f, 0f, 0.45f));
        RectTransform feedRect = _feedBack.rectTransform;
        feedRect.anchorMin = feedRect.anchorMax = feedRect.pivot = new Vector2(0f, 0f);
        // The feed sits 46 units above the 40-unit input box, leaving a 6-unit gap.
        feedRect.anchoredPosition = new Vector2(0f, 46f);
        feedRect.sizeDelta = new Vector2(Width, 40f);
        _feedBack.raycastTarget = false;

        // Bottom-left alignment keeps the newest line next to the input as the feed grows upward.
        _feed = UiKit.Text("Lines", feedRect, "", 19f, TextAlignmentOptions.BottomLeft, Color.white);
        UiKit.Fill(_feed.rectTransform, 8f);
        _feed.enableWordWrapping = true;
        _feed.raycastTarget = false;

        _inputBack = UiKit.Image("Input", root, new Color32(20, 17, 39, 230));
        RectTransform inputRect = _inputBack.rectTransform;
        inputRect.anchorMin = inputRect.anchorMax = inputRect.pivot = new Vector2(0f, 0f);
        inputRect.anchoredPosition = Vector2.zero;
        inputRect.sizeDelta = new Vector2(Width, 40f);
        var outline = _inputBack.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color32(90, 80, 200, 255);
        outline.effectDistance = new Vector2(1.5f, -1.5f);

        RectTransform area = UiKit.Fill(UiKit.Rect("Text Area", inputRect), 8f);
        // The 70 units reserved on the right leave room for the character counter.
        area.offsetMax = new Vector2(-70f, -4f);
        area.gameObject.AddComponent<RectMask2D>();
        TextMeshProUGUI text = UiKit.Text("Text", area, "", 19f, TextAlignmentOptions.MidlineLeft, Color.white);
        UiKit.Fill(text.rectTransform, 0f);
        text.enableWordWrapping = false;
        // Rich text is off, so typed tags show literally instead of styling the input.
        text.richText = false;
        TextMeshProUGUI placeholder = UiKit.Text(
            "Placeholder",
            area,
            Loc.T("Say something to your team (Enter sends, Esc closes)"),
            17f,
            TextAlignmentOptions.MidlineLeft,
            new Color32(156, 151, 196, 255));
        UiKit.Fill(placeholder.rectTransform, 0f);
        placeholder.enableWordWrapping = false;
        placeholder.overflowMode = TextOverflowModes.Ellipsis;

        _input = _inputBack.gameObject.AddComponent<TMP_InputField>();
        _input.textViewport = area;
        _input.textComponent = text;
        _input.placeholder = placeholder;
        _input.fontAsset = text.font;
        _input.pointSize = 19f;
        _input.richText = false;
        _input.characterLimit = SocialRules.MaxChatChars;
        _input.lineType = TMP_InputField.LineType.SingleLine;
        // Esc is handled by WhileOpen, which closes the composer without restoring old text.
        _input.restoreOriginalTextOnEscape = false;
        _input.onFocusSelectAll = false;
        // Disabling navigation stops arrow keys from moving selection away from the field.
        _input.navigation = new Navigation() { mode = Navigation.Mode.None };
        _input.caretColor = Color.white;
        _input.selectionColor = new Color(0.35f, 0.3f, 0.8f, 0.5f);
        // Each edit makes sure fonts exist for the typed script and forces a redraw so the counter
        // updates.
        _input.onValueChanged.AddListener(v =>
        {
            ChatFonts.Ensure(v);
            _nextDraw = 0f;
        });

        _counter = UiKit.Text("Count", inputRect, "", 14f, TextAlignmentOptions.MidlineRight, new Color32(156, 151, 196, 255));
        UiKit.Fill(_counter.rectTransform, 8f);
        _counter.raycastTarget = false;

        _inputBack.gameObject.SetActive(false);
    }

    /// <summary>
    /// Needs an active CoopSocial. A missing config entry counts as chat enabled.
    /// </summary>
    private static bool CanChat => CoopSocial.Current != null && (Plugin.CoopChat?.Value ?? true);

    private void Open()
    {
        if (_canvas == null) Build();
        ModEventSystem.Ensure();
        _open = true;
        _openedFrame = Time.frameCount;
        _inputBack.gameObject.SetActive(true);
        _input.text = "";
        // Selecting and activating the field lets typing land without a click.
        EventSystem.current?.SetSelectedGameObject(_input.gameObject);
        _input.ActivateInputField();
        PlayerInput.blocked.Attach(this);
        // Ensure the language's font *before* the first keystroke, not when a character lands.
        ChatFonts.EnsureAll();
        _nextDraw = 0f;
    }

    private void Close()
    {
        _open = false;
        // BlocksPause also covers the frame right after closing.
        _closedFrame = Time.frameCount;
        PlayerInput.blocked.Detach(this);
        if (_input != null)
        {
            _input.DeactivateInputField();
            _inputBack.gameObject.SetActive(false);
        }
        // The selection is cleared only if it still points at the chat input, so another control's
        // selection is left alone.
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == _input?.gameObject)
            EventSystem.current.SetSelectedGameObject(null);
        _nextDraw = 0f;
    }

    private void Send()
    {
        CoopSocial social = CoopSocial.Current;
        string text = _input.text;
        // With no session or only whitespace, the composer closes without sending.
        if (social == null || string.IsNullOrWhiteSpace(text))
        {
            Close();
            return;
        }

        // A non-empty return is shown as a notice. The typed text stays and the field is
        // refocused.
        string notice = social.SendChat(text);
        if (!string.IsNullOrEmpty(notice))
        {
            Note(notice);
            _input.ActivateInputField();
            return;
        }
        Close();
    }

    private void Update()
    {
        Guard.Run("Co-op chat", () =>
        {
            if (!CanChat)
            {
                if (_open) Close();
                // History is cleared only when the session is gone; turning chat off in config
                // keeps it.
                if (_lines.Count > 0 && CoopSocial.Current == null) _lines.Clear();
                if (_canvas != null && _canvas.gameObject.activeSelf) _canvas.gameObject.SetActive(false);
                return;
            }
            if (_canvas == null) Build();
            if (!_canvas.gameObject.activeSelf) _canvas.gameObject.SetActive(true);

            if (_open)
            {
                WhileOpen();
            }
            else
            {
                var key = Plugin.CoopChatKey;
                KeyboardShortcut value = key?.Value ?? default;
                // Opens only for a bound key, and only when no other text input, settings, co-op,
                // codex or sticker window is active.
                if (value.MainKey != KeyCode.None && value.IsDown()
                    && !TextInput.IsTyping() && !SettingsPage.IsOpen && !CoopWindow.IsOpen
                    && !CodexWindow.IsOpen
                    && !StickerWheel.IsOpen)
                {
                    _keyChar = KeyChar(value.MainKey);
                    Open();
                }
            }

            // Redraws at most every 0.1 s, unless something has reset _nextDraw.
            if (Time.unscaledTime >= _nextDraw)
            {
                _nextDraw = Time.unscaledTime + 0.1f;
                Draw();
            }
        });
    }

    private void WhileOpen()
    {
        // The key that opened the composer may still arrive as text before the focus lands.
        if (Time.frameCount - _openedFrame <= 2
            && _keyChar.Length > 0
            && string.Equals(_input.text, _keyChar, StringComparison.OrdinalIgnoreCase))
            _input.text = "";

        // Esc is checked before Enter, so pressing both closes the composer without sending.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            return;
        }
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            Send();
            return;
        }
        // After the first two frames, lost focus is reclaimed every frame while open.
        if (!_input.isFocused && Time.frameCount - _openedFrame > 2)
            _input.ActivateInputField();
    }

    private static string KeyChar(KeyCode key)
    {
        // Only A–Z map to text, e.g. KeyCode.T gives "t".
        if (key < KeyCode.A || key > KeyCode.Z)
            return "";
        return ((char)('a' + (key - KeyCode.A))).ToString();
    }

    private void Draw()
    {
        float now = Time.unscaledTime;
        int shown = _open ? ShownTyping : Shown;
        var sb = new StringBuilder();
        float maxAlpha = 0f;
        for (int i = Mathf.Max(0, _lines.Count - shown); i < _lines.Count; i++)
        {
            Line line = _lines[i];
            float age = now - line.At;
            // Example: at 8.75 s old, alpha = 1 − 0.75 / 1.5 = 0.5. When the composer is open,
            // every shown line is opaque.
            float alpha = _open ? 1f : Mathf.Clamp01(1f - (age - FadeAfter) / FadeTime);
            if (alpha <= 0.01f)
                continue;
            maxAlpha = Mathf.Max(maxAlpha, alpha);
            if (sb.Length > 0)
                sb.Append('\n');
            // Alpha is written as two hex digits, e.g. 0.5 → 127 → "7F".
            sb.Append("<alpha=#").Append(((int)(alpha * 255f)).ToString("X2", CultureInfo.InvariantCulture)).Append('>');
            if (line.Note)
            {
                sb.Append("<color=#F2A93B>").Append(SocialRules.NoTags(line.Text)).Append("</color>");
            }
            else
            {
                // The slot colour is written as RRGGBB hex from the teammate's tag colour.
                Color32 c = TeammateTags.ColorOf(line.Slot);
                // The name and text pass through SocialRules.NoTags before being placed between
                // the markup tags.
                sb.Append("<color=#").Append(c.r.ToString("X2")).Append(c.g.ToString("X2")).Append(c.b.ToString("X2")).Append('>')
                  .Append(SocialRules.NoTags(line.Name)).Append("</color>: ").Append(SocialRules.NoTags(line.Text));
            }
        }

        _feed.text = sb.ToString();
        bool any = sb.Length > 0;
        _feedBack.gameObject.SetActive(any);
        if (any)
        {
            _feed.ForceMeshUpdate();
            // Example: 3 wrapped lines give 3 × 27 + 16 = 97 units. Height is at least one line's
            // worth and capped at 300.
            float height = Mathf.Min(Mathf.Max(1, _feed.textInfo.lineCount) * 27f + 16f, Bottom);
            _feedBack.rectTransform.sizeDelta = new Vector2(Width, height);
            // The background fades with the most visible line.
            _feedBack.color = new Color(0f, 0f, 0f, 0.6f * maxAlpha);
        }

        if (_open)
            _counter.text = (_input.text?.Length ?? 0).ToString(CultureInfo.InvariantCulture) + " / " + SocialRules.MaxChatChars;
    }
}
