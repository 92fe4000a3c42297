/*
 * Stores the facts of a finished co-op run through Offer, then polls in Update until a player has
 * stood in a castle chapter for four seconds with no other window or dialogue open, and only then
 * builds the overlay in Show. Show turns the pending facts into a fresh BalanceVote and lays out
 * rating, per-chapter and favourite chips whose click handlers write into that vote and relight
 * their own row. Close removes the overlay and saves a "never" choice to the plugin setting. For
 * "send" with at least one answer, it records the vote in the run journal and posts the vote's
 * JSON from the CSend coroutine. A single static instance, set in Awake, is shared by all the
 * static entry points.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DamageInsight.Coop;
using DamageInsight.Coop.Rules;
using DamageInsight.Coop.Testing;
using DamageInsight.Lang;
using DamageInsight.Patches;
using DamageInsight.UI;
using Services;
using Singletons;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Level;

namespace DamageInsight.Crash
{
    // After a co-op run that was played with a balance mode, offer a minute of feedback: a rating,
    // chapter by chapter feelings and a favourite mode. Always optional: Send / Not now / never again.
    // The vote is small (a number, a few words, which mode) and tells only what balance the run had.
    public sealed class BalanceSurvey : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; Offer, TestShow and TestClose return early while it is null, so facts
        /// offered before Awake are dropped.
        /// </summary>
        private static BalanceSurvey _instance;
        /// <summary>
        /// Unscaled time at which the castle became settled, or -1 while the wait has not started;
        /// any blocker resets it, so the four-second wait starts over.
        /// </summary>
        private float _castleSince = -1f;
        /// <summary>
        /// Earliest unscaled time of the next check, which limits the polling to once every half
        /// second.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Facts waiting to be shown; Show clears it, so each offer opens the survey at most once,
        /// and a later Offer before Show replaces it.
        /// </summary>
        private RunFacts _pending;

        private const float PanelWidth = 940f;
        private const float PanelHeight = 700f;

        /// <summary>
        /// Non-null exactly while the overlay exists; Update, IsOpen and the test hooks key off it.
        /// </summary>
        private Canvas _window;
        /// <summary>
        /// Answers for the open survey; the Pick methods write into it and Close reads it.
        /// </summary>
        private BalanceVote _vote;
        private readonly List<UiKit.Chip> _ratings = new List<UiKit.Chip>();
        /// <summary>
        /// One row of three chips per shown chapter, left null for chapters past the run's highest;
        /// PickChapter relies on that null to ignore them.
        /// </summary>
        private readonly List<UiKit.Chip>[] _chapters = new List<UiKit.Chip>[BalanceModes.Chapters];
        /// <summary>
        /// One chip per mode in BalanceModes.All order, then the "No favourite" chip last;
        /// PickFavourite depends on this order.
        /// </summary>
        private readonly List<UiKit.Chip> _favourites = new List<UiKit.Chip>();

        private static readonly Color Gold = new Color32(242, 215, 139, 255);
        private static readonly Color Dim = new Color32(168, 159, 148, 255);
        private static readonly Color Green = new Color32(61, 220, 151, 255);
        private static readonly Color Blue = new Color32(74, 85, 200, 255);
        private static readonly Color Red = new Color32(229, 98, 106, 255);
        private static readonly Color Orange = new Color32(240, 154, 60, 255);

        // Mode names and short descriptions, marked for translation.
        internal static readonly string[] ModeTexts =
        {
            Loc.N("Steady"), Loc.N("The same enemy health in every chapter (as before)."),
            Loc.N("Rising"), Loc.N("Less health early, more later (measured from your runs' room times)."),
            Loc.N("Gentle start"), Loc.N("Chapters 1 and 2 are easier, the rest stays the same."),
            Loc.N("Steep climb"), Loc.N("Much less health early, much more from chapter 4 on."),
            Loc.N("Big fights"), Loc.N("Normal enemies fall faster; elites and bosses last longer.")
        };

        internal sealed class RunFacts
        {
            public string Key = "";
            public string Mode = "flat";

            public bool Blind, DarkMirror;

            public int MaxChapter, Players, Level, Rooms;

            public float Multiplier;
        }

        public static bool IsOpen => _instance != null && _instance._window != null;

        private void Awake()
        {
            _instance = this;
        }

        internal static void Offer(RunFacts facts)
        {
            // Only runs that reached chapter 1 or later with at least two players are kept;
            // anything else is dropped without a log.
            if (_instance == null || facts == null || facts.MaxChapter < 1 || facts.Players < 2)
                return;
            // A missing setting counts as Ask, so only an explicit No or a launcher start
            // suppresses the offer.
            if ((Plugin.CoopBalanceSurvey?.Value ?? RunLogsChoice.Ask) == RunLogsChoice.No
                || CoopLaunch.Current.FromLauncher)
                return;
            _instance._pending = facts;
        }

        internal static void TestClose()
        {
            if (_instance != null && _instance._window != null)
                _instance.Close("test");
        }

        internal static void TestShow()
        {
            // Unlike Update, this skips the castle wait and the blocker checks, and opens at once
            // with fixed facts.
            if (_instance == null || _instance._window != null) return;
            _instance._pending = new RunFacts
            {
                Key = "run-test", Mode = "steep", Blind = true, DarkMirror = true,
                MaxChapter = 4, Players = 2, Level = 10, Rooms = 60, Multiplier = 2.0f
            };
            Guard.Run("Balance survey (test)", () => { _instance.Show(); _instance.PickRating(7);
                // Feel values map to chip index feel + 1, so chapter 1 lights its third chip (too
                // hard) and chapter 2 its middle chip (just right).
                _instance.PickChapter(0, 1); _instance.PickChapter(1, 0);
                _instance.PickFavourite("curve"); });
        }

        private void Update()
        {
            // While the overlay is up, polling stops and only Escape is handled, closing it the
            // same way as "Not now".
            if (_window != null)
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                    Guard.Run("Balance survey", () => Close("not now"));
                return;
            }
            if (_pending == null || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 0.5f;
            var manager = Singleton<Service>.Instance?.levelManager;
            var chapter = manager?.currentChapter;
            // Settled means a player exists and the current chapter is a castle, normal or hard
            // mode.
            var settled = chapter != null && manager.player != null
                          && (chapter.type == Chapter.Type.Castle || chapter.type == Chapter.Type.HardmodeCastle);
            // Any other open dialogue or window counts as not settled, so the survey never stacks
            // on top of one.
            if (!settled || RunLogs.AskOpen || global::UI.Dialogue.anyDialogueOpened
                || WhatsNew.IsOpen || UpdateNotice.IsOpen || CoopConflictNotice.IsOpen
                || SettingsPage.IsOpen || CoopWindow.IsOpen || ReportWindow.IsOpen || Codex.CodexWindow.IsOpen)
            {
                _castleSince = -1f;
                return;
            }
            if (_castleSince < 0) _castleSince = Time.unscaledTime;
            // Example: settled from t = 100, checks run at 100, 100.5 and so on, and the first
            // check at 104 or later opens the survey.
            if (Time.unscaledTime - _castleSince >= 4f)
                Guard.Run("Balance survey", Show);
        }

        private void Show()
        {
            var facts = _pending;
            // Clearing before the build means the next Update sees nothing pending and does not
            // open a second overlay.
            _pending = null;
            _vote = new BalanceVote
            {
                RunKey = facts.Key, Mode = facts.Mode, Blind = facts.Blind, DarkMirror = facts.DarkMirror,
                Level = facts.Level, Players = facts.Players, Rooms = facts.Rooms, Multiplier = facts.Multiplier
            };

            _window = UiKit.OverlayCanvas("SkulInsight balance survey", 2300);
            // The raycaster and the ensured event system let the chips on this overlay receive
            // clicks.
            _window.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();

            var panel = UiKit.Image("Panel", _window.transform, new Color32(27, 18, 36, 244));
            panel.rectTransform.anchorMin = panel.rectTransform.anchorMax = panel.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            panel.rectTransform.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            var shadow = panel.gameObject.AddComponent<Outline>();
            shadow.effectColor = new Color32(90, 80, 200, 255);
            shadow.effectDistance = new Vector2(2f, -2f);

            Label(panel.rectTransform, Loc.T("How did this run's balance feel?"), 30, Gold,
                TextAlignmentOptions.Top, 30f, 16f, PanelWidth - 60f, 42f);
            var mode = BalanceModes.Find(facts.Mode);
            var modeText = Loc.F("Balance: {0}", "<color=#FFC85A>" + Loc.T(mode.Name) + "</color>");
            // For a blind run, the mode was not known during play, so the line appends a note that
            // reveals it.
            if (facts.Blind) modeText += "   <color=#A89F94>" + Loc.T("It was random: now you know.") + "</color>";
            Label(panel.rectTransform, modeText, 21, Color.white,
                TextAlignmentOptions.Top, 30f, 62f, PanelWidth - 60f, 30f);
            Label(panel.rectTransform, Loc.T(mode.About), 16, Dim,
                TextAlignmentOptions.Top, 30f, 92f, PanelWidth - 60f, 26f);

            float y = 136f;
            // 0 to 10.
            Label(panel.rectTransform, Loc.T("Rating"), 20, Gold, TextAlignmentOptions.TopLeft, 40f, y + 4f, 170f, 30f);
            _ratings.Clear();
            // Eleven chips at x = 210 + n * 58; chip 10 starts at 790 and ends at 842, inside the
            // 940 panel. The value is copied to a local so each lambda captures its own number.
            for (var n = 0; n <= 10; n++)
            {
                var value = n;
                var chip = new UiKit.Chip(panel.rectTransform, n.ToString(), 210f + n * 58f, y, 52f,
                    () => PickRating(value), Orange);
                chip.Background.rectTransform.sizeDelta = new Vector2(52f, 36f);
                chip.SetOn(false);
                _ratings.Add(chip);
            }
            Label(panel.rectTransform, Loc.T("0 = awful, 10 = perfect"), 14, Dim,
                TextAlignmentOptions.TopLeft, 210f, y + 40f, 600f, 22f);

            y = 210f;
            // Ordered -1, 0, 1, so a chip's index in its row equals its feel + 1, which
            // PickChapter uses to light the right chip.
            var feelIds = new[] { (int)BalanceVote.Feel.TooEasy, (int)BalanceVote.Feel.JustRight, (int)BalanceVote.Feel.TooHard };
            var feelTexts = new[] { Loc.T("Too easy"), Loc.T("Just right"), Loc.T("Too hard") };
            var feelColors = new[] { Blue, Green, Red };
            var chapters = Math.Min(facts.MaxChapter, BalanceModes.Chapters);
            // The array is reused across surveys, so rows from an earlier, longer run are cleared
            // before this run's rows are built.
            for (var n = 0; n < BalanceModes.Chapters; n++) _chapters[n] = null;
            for (var n = 0; n < chapters; n++)
            {
                var chapter = n;
                Label(panel.rectTransform, Loc.F("Chapter {0}", n + 1), 19, Color.white,
                    TextAlignmentOptions.TopLeft, 40f, y + 4f, 170f, 30f);
                var row = new List<UiKit.Chip>();
                var x = 210f;
                for (var k = 0; k < 3; k++)
                {
                    var feel = feelIds[k];
                    var width = UiKit.ChipWidth(feelTexts[k]) + 24f;
                    var chip = new UiKit.Chip(panel.rectTransform, feelTexts[k], x, y, width,
                        () => PickChapter(chapter, feel), feelColors[k]);
                    chip.Background.rectTransform.sizeDelta = new Vector2(width, 34f);
                    chip.SetOn(false);
                    row.Add(chip);
                    x += width + 10f;
                }
                _chapters[n] = row;
                // Rows are 42 apart; with four chapters the rows sit at 210, 252, 294 and 336, and
                // y ends at 378.
                y += 42f;
            }

            // The favourite section starts at 300 or lower; with one chapter 262 becomes 300, and
            // with four chapters it is 388.
            y = Math.Max(y + 10f, 300f);
            // Favourite mode.
            Label(panel.rectTransform, Loc.T("Your favourite mode"), 20, Gold, TextAlignmentOptions.TopLeft, 40f, y, 600f, 30f);
            y += 36f;
            _favourites.Clear();
            var fx = 40f;
            var options = new List<(string id, string text)>();
            foreach (var m in BalanceModes.All) options.Add((m.Id, Loc.T(m.Name)));
            // An empty id stands for no favourite; PickFavourite lights this last chip when the id
            // is empty.
            options.Add(("", Loc.T("No favourite")));
            foreach (var option in options)
            {
                var width = UiKit.ChipWidth(option.text) + 24f;
                // Chips wrap to a new line at the left margin when one would pass 40 units short
                // of the right edge.
                if (fx + width > PanelWidth - 40f) { fx = 40f; y += 44f; }
                var key = option.id;
                var chip = new UiKit.Chip(panel.rectTransform, option.text, fx, y, width,
                    () => PickFavourite(key), Orange);
                chip.Background.rectTransform.sizeDelta = new Vector2(width, 34f);
                chip.SetOn(false);
                _favourites.Add(chip);
                fx += width + 10f;
            }

            var buttons = new (string text, Action click, Color color)[]
            {
                (Loc.T("Send"), () => Close("send"), Green),
                (Loc.T("Not now"), () => Close("not now"), Blue),
                (Loc.T("Don't ask again"), () => Close("never"), Red),
            };
            float total = 0;
            foreach (var button in buttons) total += UiKit.ChipWidth(button.text) + 30f + 12f;
            // Each button adds a trailing 12 gap, so adding 12 back removes the last one. Example:
            // three 100-wide buttons give total 336 and bx = 308, so the row ends at 632 with 308
            // left on each side.
            var bx = (PanelWidth - total + 12f) / 2f;
            foreach (var button in buttons)
            {
                var width = UiKit.ChipWidth(button.text) + 30f;
                var chip = new UiKit.Chip(panel.rectTransform, button.text, bx, 636f, width, button.click, button.color);
                chip.Background.rectTransform.sizeDelta = new Vector2(width, 40f);
                // Action buttons start lit, while the choice chips above start unlit until picked.
                chip.SetOn(true);
                bx += width + 12f;
            }

            Plugin.Log.LogInfo($"[Coop] balance survey: asked ({facts.Mode}{(facts.Blind ? ", blind" : "")}, {chapters} chapters)");
        }

        private static void Label(RectTransform parent, string text, float size, Color color,
            TextAlignmentOptions align, float x, float y, float w, float h)
        {
            var t = UiKit.Text("Text", parent, text, size, align, color);
            UiKit.Place(t.rectTransform, x, y, w, h);
            t.enableWordWrapping = false;
            t.enableAutoSizing = true;
            t.fontSizeMin = 11f;
            t.fontSizeMax = size;
        }

        private void PickRating(int value)
        {
            _vote.Rating = value;
            // Only the chip whose index equals the value is lit, so a new pick turns the previous
            // one off.
            for (var n = 0; n < _ratings.Count; n++) _ratings[n].SetOn(n == value);
        }

        private void PickChapter(int chapter, int feel)
        {
            var chips = _chapters[chapter];
            // Chapters beyond the shown rows have a null row and are ignored, so the vote keeps
            // None for them.
            if (chips == null) return;
            _vote.Chapters[chapter] = (BalanceVote.Feel)feel;
            for (var n = 0; n < chips.Count; n++) chips[n].SetOn(n == feel + 1);
        }

        private void PickFavourite(string id)
        {
            _vote.Favourite = id;
            var n = 0;
            foreach (var m in BalanceModes.All) _favourites[n++].SetOn(m.Id == id);
            // After the loop, n equals the number of modes, which is the index of the "No
            // favourite" chip.
            _favourites[n].SetOn(id.Length == 0);
        }

        private void Close(string how)
        {
            if (_window != null) Destroy(_window.gameObject);
            _window = null;
            // The close sound plays for every way of closing, including the test hook.
            MenuSounds.Play(MenuSounds.Kind.Close);
            // A "never" choice is saved as No, which Offer then treats as a refusal for all later
            // runs.
            if (how == "never" && Plugin.CoopBalanceSurvey != null)
                Plugin.CoopBalanceSurvey.Value = RunLogsChoice.No;
            Plugin.Log.LogInfo($"[Coop] balance survey: {how}");
            // Nothing is stored or sent unless the player pressed Send and answered at least one
            // item; a vote with no answers just closes.
            if (how != "send" || _vote == null || !_vote.HasAnswer()) return;
            // The journal entry is written before the post starts, so it does not depend on
            // whether the upload succeeds.
            Guard.Run("Balance survey: run record", () =>
                History.RunJournal.SetCoopSurvey(_vote.RunKey, _vote.Rating, _vote.Favourite));
            var json = _vote.Json(MyPluginInfo.PLUGIN_VERSION, Application.version, Loc.Current);
            StartCoroutine(CSend(json));
        }

        private static IEnumerator CSend(string json)
        {
            const string path = BalanceVote.Path;
            // Trailing slashes are stripped because the path already starts with one; an empty
            // setting leaves only the path as the URL.
            var server = (Plugin.DailyServer?.Value ?? "").TrimEnd('/');
            using (var request = new UnityWebRequest(server + path, UnityWebRequest.kHttpVerbPOST))
            {
                request.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.timeout = 30;
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("User-Agent", "SkulInsight/" + MyPluginInfo.PLUGIN_VERSION);
                yield return request.SendWebRequest();
                // The response code is logged on success and the error text otherwise; the
                // floating thank-you appears only on success and only if a player still exists.
                var accepted = request.result == UnityWebRequest.Result.Success;
                Plugin.Log.LogInfo("[Coop] balance survey sent: " +
                    (accepted ? request.responseCode.ToString() : request.error));
                var player = Singleton<Service>.Instance?.levelManager?.player;
                if (accepted && player != null)
                    Singleton<Service>.Instance.floatingTextSpawner.SpawnBuff(Loc.T("Thank you!"),
                        player.transform.position + Vector3.up * 2.2f, "#F2F2F2");
            }
        }
    }
}
