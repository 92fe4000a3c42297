/*
 * Draws and runs the mod's settings page on its own overlay canvas, rebuilt from
 * SettingsCatalog.Build every time it opens. Only one page exists at a time, held in _instance:
 * Open destroys any previous page, and Close or the pause window closing destroys the current one.
 * Picking a feature on the left redraws both columns. Each value change is written straight to its
 * config entry and followed by a redraw, so the page always shows the entries' current values. Key
 * rows use a wait state, _waitingKey, which Update fills from the next key press and which Back or
 * picking another feature cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using DamageInsight.Core;
using DamageInsight.Lang;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    /// <summary>
    /// The mod's settings page, opened by its button in the game's pause menu: the features in
    /// their groups on the left, each with its switch; the hovered or picked feature's settings on
    /// the right. A value steps through its row's values and is written to its setting at once.
    /// </summary>
    public sealed class SettingsPage : MonoBehaviour
    {
        /// <summary>
        /// Layout in canvas units: the panel's size, the x where the right column starts, and the
        /// spacing of setting rows. The right column's width, Width - Right - 30, comes to 850.
        /// </summary>
        private const float Width = 1500f, Height = 1040f, Right = 620f, RowHeight = 42f;
        private static readonly Color Back = new Color32(27, 18, 36, 242);
        private static readonly Color Gold = new Color32(242, 215, 139, 255);
        /// <summary>
        /// The colour of switch chips, used both for the features' toggles and for switch rows.
        /// </summary>
        private static readonly Color SwitchOn = new Color32(60, 150, 90, 255);

        /// <summary>Keys a key setting can take: not the mouse, the pad, Esc (which goes back) or Backspace and Delete (which clear).</summary>
        private static readonly KeyCode[] Keys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(k => k != KeyCode.None && k != KeyCode.Escape && k != KeyCode.Backspace && k != KeyCode.Delete
                        && !k.ToString().StartsWith("Mouse") && !k.ToString().StartsWith("Joystick"))
            .Distinct().ToArray();

        /// <summary>
        /// The open page, or null when none is open.
        /// </summary>
        private static SettingsPage _instance;

        /// <summary>True while the page is on screen.</summary>
        public static bool IsOpen => _instance != null && _instance.gameObject.activeSelf;

        /// <summary>
        /// The game's pause panel captured when the page opened; once that panel goes inactive,
        /// Update closes the page.
        /// </summary>
        private global::UI.Pause.Panel _pause;
        private List<SettingsCatalog.Group> _groups;
        /// <summary>
        /// The feature shown on the right. Pick ignores a repeat of it, so hovering the same name
        /// again does not rebuild the rows.
        /// </summary>
        private SettingsCatalog.Feature _feature;
        /// <summary>
        /// One entry per feature in the left column: its name chip, and its toggle chip or null
        /// when it has no bound switch. DrawLeft walks this list to refresh the highlight and the
        /// toggle text.
        /// </summary>
        private readonly List<(SettingsCatalog.Feature Feature, UiKit.Chip Name, UiKit.Chip Switch)> _left =
            new List<(SettingsCatalog.Feature, UiKit.Chip, UiKit.Chip)>();
        private RectTransform _right;
        private TextMeshProUGUI _help;
        private TextMeshProUGUI _status;
        /// <summary>
        /// The key row waiting for a press. While it is set, Update reads the keyboard, and
        /// DrawRight shows that row as a prompt.
        /// </summary>
        private SettingItem _waitingKey;

        /// <summary>Adds the mod's button to the game's pause menu, and the mods and co-op windows' buttons beside it.</summary>
        public static void AttachTo(global::UI.Pause.Menu menu)
        {
            // The button's object name serves as a marker: if the menu already has it, the buttons
            // were attached earlier, and nothing is added a second time.
            const string name = "DamageInsight Settings";
            if (menu == null || menu.transform.Find(name) != null) return;
            var settings = new UiKit.Chip(menu.transform, MyPluginInfo.PLUGIN_NAME, 0f, 0f, UiKit.ChipWidth(MyPluginInfo.PLUGIN_NAME) + 40f, Open);
            settings.Background.name = name;
            settings.SetOn(true);
            string coopLabel = Loc.T("Co-op");
            var coop = new UiKit.Chip(menu.transform, coopLabel, 0f, 0f, UiKit.ChipWidth(coopLabel) + 40f, CoopWindow.Open);
            coop.SetOn(true);
            string modsLabel = Loc.T("Mods");
            // The width of the settings chip, used to place Mods to the left of it.
            float settingsWidth = UiKit.ChipWidth(MyPluginInfo.PLUGIN_NAME) + 40f;
            var mods = new UiKit.Chip(menu.transform, modsLabel, 0f, 0f, UiKit.ChipWidth(modsLabel) + 40f, ModManagerWindow.Open);
            mods.SetOn(true);
            // They sit just under the menu, side by side: Mods, the settings, Co-op.
            Below(mods.Background.rectTransform, 1f, -18f - settingsWidth);
            // The settings chip is right-pivoted 6 left of the menu's bottom centre, so it spans
            // -6 - width to -6. Mods, also right-pivoted, ends at -18 - width, leaving a gap of
            // 12. Co-op, left-pivoted, starts at 6, which leaves a 12 gap on the other side too.
            Below(settings.Background.rectTransform, 1f, -6f);
            Below(coop.Background.rectTransform, 0f, 6f);
            // The settings chip carries the component that shows or hides the co-op chip, checking
            // it on every frame while the settings chip is active.
            settings.Background.gameObject.AddComponent<CoopButton>().Button = coop.Background.gameObject;
        }

        private static void Below(RectTransform rect, float pivotX, float x)
        {
            // Anchored at the menu's bottom centre with the pivot on the rect's top edge, so a y
            // of -12 puts it 12 units below the menu.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(pivotX, 1f);
            rect.anchoredPosition = new Vector2(x, -12f);
        }

        /// <summary>Shows the co-op button only while the co-op window can be opened (a lobby, and the setting on).</summary>
        private sealed class CoopButton : MonoBehaviour
        {
            public GameObject Button;

            private void Update()
            {
                bool show = CoopWindow.Available;
                // SetActive is called only when the wanted state differs from the current one.
                if (Button != null && Button.activeSelf != show) Button.SetActive(show);
            }
        }

        /// <summary>Opens the page, built afresh so it shows the settings as they are now.</summary>
        public static void Open()
        {
            // Opening again replaces the page rather than stacking a second one.
            if (_instance != null) Destroy(_instance.gameObject);
            Canvas canvas = UiKit.OverlayCanvas("DamageInsight Settings page", 2050);
            // Without a raycaster the chips get no clicks.
            canvas.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();
            _instance = canvas.gameObject.AddComponent<SettingsPage>();
            // This is null when there is no game scene or UI manager; in that case Update never
            // closes the page on its own.
            _instance._pause = Scenes.Scene<Scenes.GameBase>.instance?.uiManager?._pause;
            _instance.Build(canvas.transform);
        }

        /// <summary>Back: closes a key wait, the changelog opened from here, or the page; false when none was open.</summary>
        internal static bool HandleBack()
        {
            // The changelog is checked first, so a Back press closes it before it closes the page.
            if (WhatsNew.CloseIfOpen()) return true;
            if (!IsOpen) return false;
            // Cancels a key wait and leaves the key unchanged.
            if (_instance._waitingKey != null)
            {
                _instance._waitingKey = null;
                _instance.DrawRight();
                return true;
            }
            Close();
            return true;
        }

        private static void Close()
        {
            if (_instance == null) return;
            MenuSounds.Play(MenuSounds.Kind.Close);
            Destroy(_instance.gameObject);
            // Cleared here so IsOpen turns false at once, since Destroy only takes effect at the
            // end of the frame.
            _instance = null;
        }

        private void Update()
        {
            // The game's pause window closed under the page: the page goes with it.
            if (_pause != null && !_pause.gameObject.activeSelf) { Close(); return; }
            if (_waitingKey == null) return;
            // Backspace or Delete clears the key to KeyboardShortcut.Empty, which the key
            // formatter shows as None.
            if (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete)) SetKey(KeyboardShortcut.Empty);
            else
            {
                // Only the first pressed key in Keys order is taken. Escape is not in Keys, so it
                // goes to Back rather than being bound.
                foreach (KeyCode key in Keys)
                {
                    if (!Input.GetKeyDown(key)) continue;
                    SetKey(new KeyboardShortcut(key));
                    break;
                }
            }
        }

        private void SetKey(KeyboardShortcut key)
        {
            // Written straight to the config entry, like every change made on this page.
            _waitingKey.Entry.BoxedValue = key;
            _waitingKey = null;
            DrawRight();
        }

        private void Build(Transform canvas)
        {
            // The catalog is rebuilt on every Open, so labels follow the current language and
            // include slot callbacks connected since the last build.
            _groups = SettingsCatalog.Build();
            // The shade keeps clicks from the game underneath.
            UiKit.Fill(UiKit.Image("Shade", canvas, new Color(0f, 0f, 0f, 0.72f)).rectTransform);
            RectTransform panel = UiKit.Image("Panel", canvas, Back).rectTransform;
            panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
            panel.sizeDelta = new Vector2(Width, Height);
            UiKit.Place(UiKit.Text("Title", panel, MyPluginInfo.PLUGIN_NAME + " " + MyPluginInfo.PLUGIN_VERSION, 30f,
                TextAlignmentOptions.Left, Gold).rectTransform, 30f, 20f, 900f, 44f);
            new UiKit.Chip(panel, "X", Width - 76f, 20f, 52f, Close, new Color32(242, 93, 28, 255)).SetOn(true);

            // Left column layout: a group title takes 32 units and a feature row 40, so the first
            // feature row starts at 112.
            float y = 80f;
            foreach (SettingsCatalog.Group group in _groups)
            {
                UiKit.Place(UiKit.Text("Group", panel, group.Name, 20f, TextAlignmentOptions.Left, Gold).rectTransform, 30f, y, 540f, 30f);
                y += 32f;
                foreach (SettingsCatalog.Feature feature in group.Features)
                {
                    SettingsCatalog.Feature f = feature;
                    var name = new UiKit.Chip(panel, f.Name, 30f, y, 380f, () => Pick(f));
                    // Hovering a name also picks it, so the right column follows the pointer;
                    // moving off a name does not unpick it.
                    name.Hovered = over => { if (over) Pick(f); };
                    UiKit.Chip on = null;
                    // A toggle is drawn only for a switch with a bound entry; DrawLeft fills in
                    // its text and state.
                    if (f.Switch?.Entry != null)
                        on = new UiKit.Chip(panel, "", 420f, y, 150f, () => Toggle(f), SwitchOn);
                    _left.Add((f, name, on));
                    y += 40f;
                }
            }
            UiKit.Place(UiKit.Image("Divider", panel, new Color32(58, 46, 70, 255)).rectTransform, Right - 20f, 80f, 2f, Height - 110f);
            // The right column stops short of the bottom to leave room for the status line and the
            // help box.
            _right = UiKit.Place(UiKit.Rect("Settings", panel), Right, 80f, Width - Right - 30f, Height - 230f);
            _status = UiKit.Text("Status", panel, "", 18f, TextAlignmentOptions.Left, Gold);
            UiKit.Place(_status.rectTransform, Right, Height - 140f, Width - Right - 30f, 30f);
            _help = UiKit.Text("Help", panel, "", 16f, TextAlignmentOptions.TopLeft, UiKit.DimTextColor);
            UiKit.Place(_help.rectTransform, Right, Height - 104f, Width - Right - 30f, 84f);
            // Long help text shrinks from 16 down to 12 points to fit in the box.
            _help.enableAutoSizing = true; _help.fontSizeMin = 12f; _help.fontSizeMax = 16f;
            // Shows the first feature at once. Pick also runs the first DrawLeft, which fills in
            // the toggles' text.
            Pick(_groups.SelectMany(g => g.Features).FirstOrDefault());
        }

        private void Pick(SettingsCatalog.Feature feature)
        {
            // Picking the current feature again does nothing; picking a different one cancels any
            // key wait.
            if (feature == null || feature == _feature) return;
            _feature = feature;
            _waitingKey = null;
            DrawLeft();
            DrawRight();
        }

        private void Toggle(SettingsCatalog.Feature feature)
        {
            // Flips the feature's switch entry. Only the left column is redrawn, because the
            // switch is not one of the rows on the right.
            feature.Switch.Entry.BoxedValue = !(bool)feature.Switch.Entry.BoxedValue;
            DrawLeft();
        }

        private void DrawLeft()
        {
            foreach (var (feature, name, on) in _left)
            {
                name.SetOn(feature == _feature);
                if (on == null) continue;
                // The toggle shows the entry's value as read back from the entry itself.
                bool value = (bool)feature.Switch.Entry.BoxedValue;
                on.Label.text = feature.Switch.Format(value);
                on.SetOn(value);
            }
        }

        /// <summary>The picked feature's settings: a label, the value and its controls, one row each.</summary>
        private void DrawRight()
        {
            if (_right == null || _feature == null) return;
            // Copies the child list before destroying it. Every redraw rebuilds all rows, so each
            // one shows its entry's current value.
            foreach (Transform child in _right.Cast<Transform>().ToList()) Destroy(child.gameObject);
            const float width = Width - Right - 30f;
            UiKit.Place(UiKit.Text("Feature", _right, _feature.Name, 26f, TextAlignmentOptions.Left, Gold).rectTransform, 0f, 0f, width, 36f);
            TextMeshProUGUI about = UiKit.Text("About", _right, _feature.Help, 16f, TextAlignmentOptions.TopLeft, UiKit.DimTextColor);
            UiKit.Place(about.rectTransform, 0f, 38f, width, 44f);
            // Rows start below the name and about text. A heading takes 36 units, with its text
            // set 8 lower; other rows take RowHeight, 42.
            float y = 90f;
            foreach (SettingItem item in _feature.Items)
            {
                if (item.Kind == SettingKind.Heading)
                {
                    UiKit.Place(UiKit.Text("Heading", _right, item.Label, 18f, TextAlignmentOptions.Left, Gold).rectTransform, 0f, y + 8f, width, 28f);
                    y += 36f;
                    continue;
                }
                UiKit.Place(UiKit.Text("Label", _right, item.Label, 18f, TextAlignmentOptions.Left).rectTransform, 0f, y, 420f, 36f);
                DrawValue(item, y);
                y += RowHeight;
            }
        }

        private void DrawValue(SettingItem item, float y)
        {
            SettingItem row = item;
            // Hovering a control shows its row's help in the help box, and moving off clears it;
            // CurrentHelp is read at the moment of hovering.
            Action<bool> help = over => _help.text = over ? row.CurrentHelp : "";
            switch (item.Kind)
            {
                case SettingKind.Switch:
                    bool on = (bool)item.Entry.BoxedValue;
                    // The chip steps forward. With the steps [false, true], stepping from true
                    // gives index 2, which is out of range; because bool rows wrap, (2 + 2) % 2 =
                    // 0 brings it back to false.
                    var chip = new UiKit.Chip(_right, item.Format(on), 430f, y, 200f, () => Step(row, 1), SwitchOn);
                    chip.SetOn(on);
                    chip.Hovered = help;
                    break;
                case SettingKind.Choice:
                    // Both arrows step the value, and clicking the value itself steps forward, the
                    // same as the > arrow.
                    new UiKit.Chip(_right, "<", 430f, y, 40f, () => Step(row, -1)).Hovered = help;
                    var value = new UiKit.Chip(_right, item.Format(item.Entry.BoxedValue), 476f, y, 260f, () => Step(row, 1));
                    value.SetOn(true);
                    value.Hovered = help;
                    new UiKit.Chip(_right, ">", 742f, y, 40f, () => Step(row, 1)).Hovered = help;
                    break;
                case SettingKind.Key:
                    // The waiting row shows the prompt, and its chip stays highlighted until a key
                    // is pressed.
                    string shown = _waitingKey == item ? Loc.T("Press a key…") : item.Format(item.Entry.BoxedValue);
                    var key = new UiKit.Chip(_right, shown, 430f, y, 260f, () => { _waitingKey = row; DrawRight(); });
                    key.SetOn(_waitingKey == item);
                    key.Hovered = help;
                    break;
                case SettingKind.Text:
                    // Every edit to the field writes the new text to the entry at once.
                    TextField(item, y).onValueChanged.AddListener(text => row.Entry.BoxedValue = text);
                    break;
                case SettingKind.Button:
                    var button = new UiKit.Chip(_right, item.ButtonLabel, 430f, y, UiKit.ChipWidth(item.ButtonLabel) + 40f,
                        () => SettingsCatalog.Run(row.Action, Close, Say));
                    button.SetOn(true);
                    button.Hovered = help;
                    break;
            }
        }

        /// <summary>A message of a button's work, which may come after the page has closed.</summary>
        private void Say(string message)
        {
            // Unity treats a destroyed component as null, so a message that arrives after the page
            // is gone is dropped.
            if (_status == null) return;
            _status.text = message ?? "";
            // Redraws the rows so they show whatever values the action changed.
            DrawRight();
        }

        /// <summary>The next (or previous) of the row's values, written to its setting; numbers stop at their ends.</summary>
        private void Step(SettingItem item, int direction)
        {
            List<object> values = item.Values();
            if (values.Count == 0) return;
            // The new position is the current value's index plus the direction. For example, coins
            // per summon at 5, stepped right among 1 to 5, gives index 5; that is out of range for
            // an int row, so the value stays at 5.
            int at = SettingItem.IndexOf(values, item.Entry.BoxedValue) + direction;
            if (at < 0 || at >= values.Count)
            {
                if (!item.Wraps) return;
                // Adding the count before taking the modulo turns -1 into the last index.
                at = (at + values.Count) % values.Count;
            }
            // Writes the new value to its entry at once and redraws the rows.
            item.Entry.BoxedValue = values[at];
            DrawRight();
        }

        private TMP_InputField TextField(SettingItem item, float y)
        {
            Image back = UiKit.Image("Field", _right, new Color32(14, 10, 20, 255));
            UiKit.Place(back.rectTransform, 430f, y, 400f, 36f);
            RectTransform area = UiKit.Fill(UiKit.Rect("Text Area", back.transform), 6f);
            // Clips text that runs past the field's edges.
            area.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI text = UiKit.Text("Text", area, "", 18f, TextAlignmentOptions.Left);
            UiKit.Fill(text.rectTransform);
            text.enableWordWrapping = false;
            // Rich text is off in both the text and the field, so typed tags appear exactly as
            // typed.
            text.richText = false;
            var field = back.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = text;
            field.richText = false;
            field.lineType = TMP_InputField.LineType.SingleLine;
            // A value that is not a string shows as an empty field.
            field.text = item.Entry.BoxedValue as string ?? "";
            UiKit.OnHover(back.gameObject, over => _help.text = over ? item.CurrentHelp : "");
            return field;
        }
    }
}
