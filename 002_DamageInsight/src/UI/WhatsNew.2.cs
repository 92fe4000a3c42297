/*
 * Shows a one-time update notice. Each frame, Update waits until the player has been in a castle
 * or map-event chapter for three seconds with no dialogue open, then Show builds an overlay canvas
 * with a title, the highlights, a close chip and a hint. Close runs from the chip, Escape or
 * Return; it saves the current version to Plugin.LastVersionSeen, so the version check in Update
 * stops it from showing again. The static IsOpen flag is true from Show until Close.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DamageInsight.Lang;
using DamageInsight.Patches;
using Level;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Services;

namespace DamageInsight.UI
{
    /// <summary>One short notice per version, the first time you reach the castle after an update.
    /// The changelog button in the mod manager is the complete list. Turned off with the
    /// "What's new" setting.</summary>
    public sealed class WhatsNew : MonoBehaviour
    {
        private Canvas _canvas;
        private bool _shown;

        /// <summary>True while the notice is on screen.</summary>
        public static bool IsOpen { get; private set; }

        private void Update()
        {
            // A null setting means there is nothing to read yet. _shown stops a second showing
            // from this instance, even before Close saves the version.
            if (_shown || Plugin.WhatsNewEnabled == null || !Plugin.WhatsNewEnabled.Value) return;
            // Only the first two version parts are compared. A last-seen "0.15.2" becomes "0.15"
            // and matches, so nothing shows. "0.14.1" becomes "0.14" and does not match, and
            // neither does an empty value.
            if (Feature(Plugin.LastVersionSeen.Value) == Feature("0.15.0")) return;
            var service = Service.Instance;
            var level = service?.levelManager;
            bool inCastle = level?.player != null && level.currentChapter != null &&
                            (level.currentChapter.type == Chapter.Type.Castle ||
                             level.currentChapter.type == Chapter.Type.MapEvent);
            // Leaving the castle or opening a dialogue resets the timer, so the three seconds
            // start over.
            if (!inCastle || global::UI.Dialogue.anyDialogueOpened) { _castleSince = -1f; return; }
            // Wait out the load.
            if (_castleSince < 0f) _castleSince = Time.unscaledTime;
            // Unscaled time keeps counting when the game's time scale is slowed or paused.
            if (Time.unscaledTime - _castleSince < 3f) return;
            // This is set before Show runs, so this instance tries to show the notice only once,
            // even if Show fails.
            _shown = true;
            Guard.Run("What's new", Show);
        }

        // The castle-entry tick, when it started. Cleared whenever the player leaves the castle.
        private float _castleSince = -1f;

        private void Show()
        {
            _canvas = UiKit.OverlayCanvas("SkulInsight What's new", 2100);
            _canvas.gameObject.AddComponent<GraphicRaycaster>();
            // The chip needs an EventSystem to receive clicks. If none exists, a persistent one is
            // created so it survives scene loads.
            if (EventSystem.current == null)
            {
                var eventSystem = new GameObject("DamageInsight_EventSystem");
                Object.DontDestroyOnLoad(eventSystem);
                eventSystem.AddComponent<EventSystem>();
                eventSystem.AddComponent<StandaloneInputModule>();
            }
            IsOpen = true;

            var panel = UiKit.Image("Panel", _canvas.transform,
                new Color32(27, 18, 36, 242)).rectTransform;
            // Pivot and both anchors sit at the canvas centre, so the 860×620 panel stays centred
            // at any resolution.
            panel.pivot = panel.anchorMin = panel.anchorMax = new Vector2(.5f, .5f);
            panel.sizeDelta = new Vector2(860, 620);
            var outline = panel.gameObject.AddComponent<Outline>();
            outline.effectColor = UiKit.ChipOn;
            outline.effectDistance = new Vector2(2, -2);

            UiKit.Place(UiKit.Text("Title", panel, Loc.F("SkulInsight QoL {0}: what's new", "0.15.0"), 30,
                TextAlignmentOptions.Center, new Color32(242, 215, 139, 255)).rectTransform,
                30, 24, 800, 44);

            var body = new StringBuilder();
            // The highlight list depends on the last version seen. A missing setting passes null,
            // which adds no extra line.
            foreach (var highlight in Highlights(Plugin.LastVersionSeen?.Value))
                body.Append("»  ").Append(highlight).Append("\n<size=45%>\n</size>");
            body.Append("<color=#A89F94>" + Loc.T("Everything else: the Changelog button in your mod manager.") + "</color>");
            var text = UiKit.Text("Body", panel, body.ToString(), 18, TextAlignmentOptions.TopLeft);
            UiKit.Place(text.rectTransform, 40, 84, 780, 450);
            // Long text shrinks instead of overflowing the panel.
            text.enableAutoSizing = true;
            text.fontSizeMin = 13;
            text.fontSizeMax = 18;

            // The chip's click and the Escape and Return keys all go through Close.
            var close = new UiKit.Chip(panel, Loc.T("Got it"), 0, 0, 160, Close, UiKit.ChipOn);
            close.SetOn(true);
            close.ClickSound = false;
            // Anchoring to the bottom centre puts the button 22 pixels above the panel's bottom
            // edge.
            close.Background.rectTransform.anchorMin = close.Background.rectTransform.anchorMax = new Vector2(.5f, 0);
            close.Background.rectTransform.pivot = new Vector2(.5f, 0);
            close.Background.rectTransform.anchoredPosition = new Vector2(0, 22);
            close.Background.rectTransform.sizeDelta = new Vector2(160, 36);
            UiKit.Stretch(UiKit.Text("Hint", panel, Loc.T("Shown once after an update (setting: What's new)."), 14,
                TextAlignmentOptions.Bottom, new Color32(138, 128, 118, 255)).rectTransform,
                20, 570, 20, 10);
        }

        private void LateUpdate()
        {
            // A null canvas means the notice is closed, so the keys do nothing.
            if (_canvas == null) return;
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return)) Close();
        }

        private void Close()
        {
            MenuSounds.Play(MenuSounds.Kind.Close);
            // Saving the version is what stops later showings. If the game quits before this runs,
            // the notice shows again next session.
            Plugin.LastVersionSeen.Value = "0.15.0";
            if (_canvas != null) Object.Destroy(_canvas.gameObject);
            // Destroy takes effect at the end of the frame. Clearing the field now stops
            // LateUpdate from calling Close a second time.
            _canvas = null;
            IsOpen = false;
        }

        // Short notices worth knowing about right after an upgrade, written for players.
        private static string[] Highlights(string lastSeen) => new List<string>
        {
            Loc.T("Rewards: every achievement of your save slot gives a small lasting bonus that fits it, like more damage to a boss you beat (more without getting hit), attack, speed or gold (Codex, You, Rewards)."),
            Loc.T("Coins: break a legendary item or skull, or beat an adventurer a few times, and its coin summons that gear in a later run. A run ended with Omen items gives Omen coins."),
            Loc.T("Kill quests: every normal enemy has an endless quest that pays dark quartz and gold."),
            Loc.T("Inscription activations: complete an inscription in a run, and in a later run one you have counts one more, like the Dark Mirror's banners."),
            Loc.T("Rewards can be turned off at the top of the settings page; daily runs never use them."),
            Loc.T("Daily runs: every day Normal, the Dark Mirror at a random level and Dark Mirror 10, each with and without the DLC and each with its own board. Everyone gets the same gifts in the castle and the same blessing."),
        }.Concat(OlderThan(lastSeen, 0, 14)
            ? new[] { Loc.T("Also new since 0.14: achievements per save slot with a small notice, Clear view, the Mods browser, healing orbs that are easier to see, macOS.") }
            : new string[0]).ToArray();

        // "0.15.3" counts as the headline version "0.15", so patch updates stay silent.
        private static string Feature(string version)
        {
            // A null version becomes an empty string. The split then has one part, so the empty
            // string is returned.
            var parts = (version ?? "").Split('.');
            return parts.Length >= 2 ? parts[0] + "." + parts[1] : version ?? "";
        }

        // True when the version that was last seen is older than the given one.
        private static bool OlderThan(string version, int major, int minor)
        {
            var parts = (version ?? "").Split('.');
            // Compared against 0.14, a version of "0.13.5" gives 0 and 13, which is older, so the
            // extra line is added. "0.14.0", "1.2", null or non-numeric input all return false.
            return parts.Length >= 2 && int.TryParse(parts[0], out var m) && int.TryParse(parts[1], out var n)
                && (m < major || (m == major && n < minor));
        }
    }
}
