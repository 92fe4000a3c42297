/*
 * Shows a single modal explaining why co-op is unavailable: either another co-op mod was found, or
 * this mod's own co-op part is missing. Start runs the conflict scan. The window then opens on
 * demand through ShowNow, or automatically from Update after five uninterrupted seconds in a
 * castle chapter with no other window up. Show builds the canvas, and Close destroys it, whether
 * reached from the button or from Escape/Return in LateUpdate. A non-null _canvas marks the window
 * as open, so only one copy exists at a time.
 */
using System;
using DamageInsight.Coop;
using DamageInsight.Coop.Testing;
using DamageInsight.Lang;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    // Shown when SkulInsight's own co-op part didn't load (or another co-op mod was
    // detected): there's nothing to click there, so the window explains it and you close
    // it with a button.
    public sealed class CoopConflictNotice : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake so the static ShowNow can reach the scene component; ShowNow does nothing
        /// while it is null.
        /// </summary>
        static CoopConflictNotice _instance;

        public static bool IsOpen { get; private set; }

        Canvas _canvas;
        /// <summary>
        /// Set once the automatic display fires, so Update never reopens the notice after it has
        /// been closed.
        /// </summary>
        bool _startShown;

        void Awake() => _instance = this;
        void Start()
        {
            Guard.Run("Other co-op mods (scan)", CoopConflicts.Scan);
        }

        public static void ShowNow()
        {
            // Returns early if there is no component yet, the notice is already on screen, or the
            // scan recorded no blocker.
            if (_instance == null || _instance._canvas != null || CoopConflicts.Blocker == null)
                return;
            Guard.Run("Co-op conflict notice", _instance.Show);
        }

        // Once the player has been in the castle for five seconds with no dialogue or other
        // window open: built lazily from Update so nothing runs before TMP/the game's UI are ready.
        void Update()
        {
            if (_startShown || _canvas != null || Plugin.CoopEnabled?.Value != true || CoopConflicts.Blocker == null || CoopLaunch.Current.FromLauncher)
                return;
            var world = Services.Service.Instance;
            var chapter = world?.levelManager?.currentChapter;
            bool inLevel = world?.levelManager?.player != null && chapter != null
                           && (chapter.type == Level.Chapter.Type.Castle || chapter.type == Level.Chapter.Type.HardmodeCastle);
            if (!inLevel || global::UI.Dialogue.anyDialogueOpened || WhatsNew.IsOpen || UpdateNotice.IsOpen || SettingsPage.IsOpen)
            {
                // Resetting means the five seconds must be continuous: entering at 10 s, opening a
                // dialogue at 12 s and closing it at 13 s moves the earliest display to 18 s.
                _castleSince = -1f;
                return;
            }
            // Unscaled time keeps counting even when the game's time scale is 0.
            if (_castleSince < 0) _castleSince = Time.unscaledTime;
            if (Time.unscaledTime - _castleSince < 5f) return;
            _startShown = true;
            Guard.Run("Co-op conflict notice", Show);
        }
        float _castleSince = -1f;

        void Show()
        {
            // A non-empty list of found mods selects the other-mod wording; otherwise the
            // missing-part wording is used.
            bool badMod = CoopConflicts.Found.Count > 0;
            _canvas = UiKit.OverlayCanvas("SkulInsight Co-op conflict notice", 2300);
            // The raycaster plus the ensured event system let the close button receive clicks.
            _canvas.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();
            IsOpen = true;

            const float width = 820f, height = 360f;
            var panel = UiKit.Image("Panel", _canvas.transform,
                new Color32(36, 18, 20, 244), null);
            var rect = panel.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            // A red outline so it stands apart from the ordinary windows rather than looking
            // like one of them.
            var frame = panel.gameObject.AddComponent<Outline>();
            frame.effectColor = new Color32(224, 90, 74, 255);
            frame.effectDistance = new Vector2(2f, -2f);

            var title = badMod ? Loc.T("Another co-op mod is installed") : Loc.T("Co-op is not installed completely");
            UiKit.Place(UiKit.Text("Title", rect, title, 30f, TextAlignmentOptions.Center,
                        new Color32(242, 155, 139, 255)).rectTransform, 30f, 22f, 760f, 44f);

            var line = badMod
                ? Loc.F("Found: {0}. It changes the same parts of the game as SkulInsight's co-op, so enemies would only go for one player. Turn it off or uninstall it (in your mod manager, or delete its files from BepInEx/plugins and BepInEx/patchers), then restart Skul.", string.Join(", ", CoopConflicts.Found))
                : Loc.T("SkulInsight's co-op part (BepInEx/patchers/SkulInsight/DamageInsight.Preloader.dll) didn't load or doesn't fit this version. Reinstall or update SkulInsight QoL with your mod manager (or copy its patchers folder into BepInEx/patchers), then restart Skul.");
            // The host/join/search note is appended to both messages in a rich-text color.
            line += "\n\n<color=#E0B0A0>" + Loc.T("Until then you can't host, join or search for a co-op game.") + "</color>";
            var body = UiKit.Text("Body", rect, line, 20f, TextAlignmentOptions.Top);
            UiKit.Place(body.rectTransform, 40f, 80f, width - 80f, 200f);
            // Auto sizing can shrink the text to 14 so longer translations fit the 200-high box.
            body.enableAutoSizing = true;
            body.fontSizeMin = 14f;
            body.fontSizeMax = 20f;

            // Built at position zero, then its rect is re-anchored to the bottom centre, 22 units
            // above the panel's lower edge.
            var close = new UiKit.Chip(rect, Loc.T("Got it"), 0f, 0f, 160f, Close, UiKit.ChipOn);
            close.SetOn(true);
            // Turned off here because Close plays its own close sound.
            close.ClickSound = false;
            var r = close.Background.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0f);
            r.pivot = new Vector2(0.5f, 0f);
            r.anchoredPosition = new Vector2(0f, 22f);
            r.sizeDelta = new Vector2(160f, 36f);

            Plugin.Log.LogInfo("[Coop] conflict notice shown: " + CoopConflicts.Summary);
        }

        void LateUpdate()
        {
            if (_canvas == null) return;
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return))
                Close();
        }

        void Close()
        {
            MenuSounds.Play(MenuSounds.Kind.Close);
            // The null check lets Close run even when no canvas exists; the open flag is cleared
            // either way.
            if (_canvas != null) Destroy(_canvas.gameObject);
            _canvas = null;
            IsOpen = false;
        }
    }
}
