/*
 * Runs the Codex overlay. Update watches K, Escape, Shift and a once-a-second version check, and
 * opens, closes or redraws the window. Show builds the fixed frame once per opening: the title,
 * the close and report chips, the search field and the hint. Redraw throws away the Content
 * rectangle and draws it again: section chips, tab chips, then DrawList over Rows, then DrawPage
 * over PageOf. Navigation, the query, the list page, the build and party slots, the run tab, the
 * record filter and the action message live in static fields, so they outlast Close until
 * ForgetSlot resets them. Page builders return a title, a subtitle, a rich-text body and optional
 * action chips, and the links found in the body become buttons that Follow routes to a page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Characters;
using DamageInsight.Achievements;
using DamageInsight.Daily;
using DamageInsight.Describe;
using DamageInsight.History;
using DamageInsight.Lang;
using DamageInsight.Rewards;
using DamageInsight.UI;
using Services;
using Singletons;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.Codex
{
    /// <summary>
    /// The Codex: K opens and closes it. Four sections (You, Bestiary, Arsenal, Daily), each with its
    /// tabs (<see cref="CodexNavigation"/>); a list of the tab's pages on the left, with a search over
    /// every page met so far (<see cref="FuzzySearch"/>); the page on the right, with its links as
    /// buttons below it. Back returns to the page before. Holding Shift shows the Arsenal's numbers
    /// with the run's stats. The window also ticks the <see cref="CodexTracker"/>.
    /// </summary>
    public sealed class CodexWindow : MonoBehaviour
    {
        /// <summary>
        /// Set to true by Show and to false by Close, so it reads true just while the canvas
        /// exists.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Sizes are in canvas units. The page column starts at PageX and stops 24 short of the
        /// right edge, so PageWidth is 1600 - 480 - 24 = 1096.
        /// </summary>
        private const float Width = 1600f, Height = 940f;
        /// <summary>
        /// The list begins 168 down. Its 17 rows of 40 end at 168 + 680 = 848, and the pager chips
        /// sit 6 below that, at 854.
        /// </summary>
        private const float ListX = 24f, ListY = 168f, ListWidth = 430f, RowHeight = 40f;
        private const int RowsPerPage = 17;
        private const float PageX = 480f, PageWidth = Width - PageX - 24f;
        /// <summary>
        /// LinksOf keeps at most this many link buttons for one page, counted after duplicates are
        /// removed.
        /// </summary>
        private const int MaxLinks = 16;
        /// <summary>
        /// A palette shared by the panel, the page paper, the body ink and the chip backgrounds.
        /// </summary>
        private static readonly Color Back = new Color32(30, 22, 18, 245);
        private static readonly Color Paper = new Color32(236, 224, 198, 255);
        private static readonly Color Ink = new Color32(52, 38, 28, 255);
        private static readonly Color Red = new Color32(156, 59, 42, 255);
        private static readonly Color Brown = new Color32(110, 84, 60, 255);
        private static readonly Color Gold = new Color32(242, 215, 139, 255);
        /// <summary>
        /// Group 1 captures a link's id and group 2 its inner text. Singleline lets the lazy inner
        /// text cross line breaks, so a label that spans lines still matches.
        /// </summary>
        private static readonly Regex Links = new Regex("<link=\"([^\"]*)\">(.*?)</link>", RegexOptions.Singleline);
        /// <summary>
        /// Matches any angle-bracket tag. Plain uses it to strip rich-text markup from labels and
        /// subtitles.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]*>");

        /// <summary>
        /// Set in Awake. The static helpers (Select, GoBack, Follow, OpenAt and the test hooks)
        /// reach Redraw and Close through it.
        /// </summary>
        private static CodexWindow _instance;
        /// <summary>
        /// Navigation and the choices below are static, so reopening with K returns to the same
        /// page and search. ForgetSlot replaces them with fresh values.
        /// </summary>
        private static CodexNavigation _nav = new CodexNavigation();
        private static string _query = "";
        private static int _listPage;
        /// <summary>
        /// -1 stands for the local player's build. Any other value is a co-op slot, whose character
        /// BuildOwner asks the co-op runtime for.
        /// </summary>
        private static int _buildSlot = -1;
        /// <summary>
        /// The tab of a run page. Redraw sets it back to Overview whenever a different page is
        /// shown.
        /// </summary>
        private static RunPages.Tab _runTab = RunPages.Tab.Overview;
        /// <summary>
        /// -1 shows a co-op run as this player kept it; another slot shows that player's part.
        /// Redraw drops it when the page shown is no longer a run.
        /// </summary>
        private static int _partySlot = -1;
        private static RecordFilter _recordFilter = RecordFilter.All;
        /// <summary>
        /// The aggregated records, together with the (journal version, filter) pair they were built
        /// for. RecordsPage rebuilds them when either part changes.
        /// </summary>
        private static RunRecords _records;
        private static (int, RecordFilter) _recordsOf;
        /// <summary>
        /// The answer of the last action, drawn in red under the page's buttons. It is cleared when
        /// another page opens, when a link is followed, and by RewardsPage once it has been handed
        /// to the reward context.
        /// </summary>
        private static string _message = "";
        /// <summary>
        /// The id of the page the last Redraw drew. Comparing against it tells a newly opened page
        /// from a redraw of the same page.
        /// </summary>
        private static string _shownId;

        /// <summary>
        /// Set by Show and cleared by Close. Update and Redraw treat null as a closed window.
        /// </summary>
        private Canvas _canvas;
        private RectTransform _panel;
        /// <summary>
        /// Holds everything Redraw draws. It is destroyed and rebuilt on each redraw, while the
        /// panel, the title and the search field stay.
        /// </summary>
        private RectTransform _content;
        private TMP_InputField _search;
        /// <summary>
        /// The tracker and daily versions at the last Redraw. The once-a-second check in Update
        /// compares them with the current pair.
        /// </summary>
        private (int, int) _drawnProgress = (-1, -1);
        /// <summary>
        /// The unscaled time of the next version check.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Whether this window holds a block on player input. Keeping it means Attach and Detach
        /// run once per change of focus, not once per frame.
        /// </summary>
        private bool _blocked;

        /// <summary>
        /// The last CodexWindow to wake becomes the one that the static members drive.
        /// </summary>
        private void Awake() => _instance = this;

        private void Update()
        {
            // The tracker ticks every frame, open or closed, through Guard.Run with a label, as
            // the draws here are.
            Guard.Run("Codex (progress)", CodexTracker.Tick);
            // While the search field has the keyboard, the keys typed are not the player's.
            bool typing = _search != null && _search.isFocused;
            // Only a change in focus attaches or detaches. After Close, _search is null and reads
            // as not typing, so a block still held is released on the next frame.
            if (typing != _blocked)
            {
                if (typing) Characters.Controllers.PlayerInput.blocked.Attach(this);
                else Characters.Controllers.PlayerInput.blocked.Detach(this);
                _blocked = typing;
            }
            // K toggles the window unless another text input is typing or the settings page is
            // open. Returning here keeps the same frame from also handling Escape or Shift.
            if (Input.GetKeyDown(KeyCode.K) && !TextInput.IsTyping() && !SettingsPage.IsOpen)
            {
                if (_canvas == null) Guard.Run("Codex (open)", Show);
                else Close();
                return;
            }
            // Everything from here on concerns an open window.
            if (_canvas == null) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape leaves the search first, then steps back, then closes.
                if (_search != null && _search.isFocused) _search.DeactivateInputField();
                else if (!GoBack()) Close();
                return;
            }
            // RunStats is the static flag the Arsenal text reads. A redraw happens on a change of
            // the Shift state, not on every frame that Shift is held.
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (shift != CodexPages.RunStats)
            {
                CodexPages.RunStats = shift;
                Guard.Run("Codex (draw)", Redraw);
            }
            // What the player meets, and the daily server's answers, show at most once a second while the Codex is open.
            if (Time.unscaledTime >= _nextCheck)
            {
                // Unscaled time keeps the check running while the game is paused or slowed down.
                _nextCheck = Time.unscaledTime + 1f;
                // A redraw happens only if something moved on since the last draw. For example,
                // drawn at (12, 3) and now at (13, 3) gives one redraw, and the next check finds
                // no difference.
                if (_drawnProgress != (CodexTracker.Version, DailyService.Version)) Guard.Run("Codex (draw)", Redraw);
            }
        }

        /// <summary>The save slot changed: the window closes and starts again at its first page.</summary>
        public static void ForgetSlot()
        {
            // Closing first means the next opening builds the window from the fresh state set
            // below.
            if (_instance != null) _instance.Close();
            // Navigation, the query, the list page and the slots return to their start. _records
            // is dropped so the next records page reads the new slot's history.
            _nav = new CodexNavigation();
            _query = "";
            _listPage = 0;
            _buildSlot = -1;
            _partySlot = -1;
            _shownId = null;
            _records = null;
        }

        /// <summary>For the co-op test: the newest co-op run on a tab (-1: your own part, else that player's part).</summary>
        public static bool TestShowCoopRun(RunPages.Tab tab, int slot)
        {
            // The first run in RunJournal.Runs order that has co-op data is taken.
            RunRecord run = RunJournal.Runs().FirstOrDefault(r => r.Coop != null);
            // Returns false when there is no co-op run or no window instance, so the test can tell
            // that the page was not reached.
            if (run == null || _instance == null) return false;
            OpenAt(CodexCategory.Runs, RecordPages.RunLink + run.Id);
            // Presetting _shownId makes the redraw treat this page as already shown, so it keeps
            // the tab and slot set below instead of resetting them to Overview and -1.
            _shownId = _nav.SelectedId;
            _runTab = tab;
            _partySlot = slot;
            Guard.Run("Codex (draw)", _instance.Redraw);
            return true;
        }

        /// <summary>For the co-op test: a player's build on one of its pages ("you:skull0", "you:stats").</summary>
        public static bool TestShowBuild(int slot, string page)
        {
            if (_instance == null) return false;
            // _shownId is not preset here, so the redraw may reset the run tab and the message.
            // Build pages use neither.
            OpenAt(CodexCategory.YouBuild, page);
            _buildSlot = slot;
            Guard.Run("Codex (draw)", _instance.Redraw);
            // True when the chosen slot resolves to a character, so a missing teammate fails the
            // test.
            return BuildOwner() != null;
        }

        public static void TestClose()
        {
            if (_instance != null) _instance.Close();
        }

        /// <summary>
        /// Callers check _instance first. Show's own redraw runs before the navigation moves, so
        /// callers redraw again afterwards.
        /// </summary>
        private static void OpenAt(CodexCategory category, string id)
        {
            if (_instance._canvas == null) _instance.Show();
            _nav.Open(category, id);
        }

        private void Show()
        {
            // The GraphicRaycaster lets UI pointer events reach the chips and the search field,
            // and ModEventSystem.Ensure runs before any of them is drawn.
            _canvas = UiKit.OverlayCanvas("Codex", 2100);
            _canvas.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();
            IsOpen = true;

            Image panel = UiKit.Image("Panel", _canvas.transform, Back);
            _panel = panel.rectTransform;
            // The centred pivot and anchors keep the 1600 by 940 panel in the middle of the
            // canvas.
            _panel.pivot = _panel.anchorMin = _panel.anchorMax = new Vector2(0.5f, 0.5f);
            _panel.sizeDelta = new Vector2(Width, Height);

            UiKit.Place(UiKit.Text("Title", _panel, Loc.T("Codex"), 30f, TextAlignmentOptions.Left, Gold).rectTransform, 24f, 14f, 200f, 44f);
            // The close chip starts 80 units from the panel's right edge and is 56 wide.
            var close = new UiKit.Chip(_panel, "X", Width - 80f, 16f, 56f, Close, new Color32(242, 93, 28, 255));
            close.SetOn(true);
            // The changelog: the report form is sent from the Codex too.
            string report = Loc.T("Report a bug or idea");
            // The report chip's width follows its translated label. Its right edge is at Width -
            // 96, leaving 16 units before the close chip at Width - 80.
            float reportWidth = UiKit.ChipWidth(report) + 40f;
            new UiKit.Chip(_panel, report, Width - 96f - reportWidth, 16f, reportWidth, ReportWindow.Open, Brown).SetOn(true);
            // The field is built again at each opening and given the kept query. The text is set
            // before the listener is added, so restoring it does not trigger a search redraw.
            _search = SearchField(_panel, ListX, 116f, ListWidth, 38f);
            _search.text = _query;
            _search.onValueChanged.AddListener(v =>
            {
                // A null value is stored as an empty string, so _query.Trim never meets null. Any
                // edit sends the list back to its first page.
                _query = v ?? "";
                _listPage = 0;
                Guard.Run("Codex (search)", Redraw);
            });
            UiKit.Place(UiKit.Text("Hint", _panel, Loc.T("K or Esc closes the Codex · Esc steps back · hold Shift for your run's stats."), 14f,
                TextAlignmentOptions.Right, new Color32(160, 140, 120, 255)).rectTransform, Width - 724f, Height - 28f, 700f, 20f);
            // Opened on a page already shown: the page counts as opened again.
            _shownId = null;
            Redraw();
        }

        private void Close()
        {
            // Destroying the canvas removes everything drawn, and the references are cleared so
            // Update and Redraw see the window as closed.
            if (_canvas != null) Destroy(_canvas.gameObject);
            _canvas = null;
            _content = null;
            _search = null;
            IsOpen = false;
            // RunStats turns off with the window. If Shift is still held after reopening, Update
            // turns it back on and redraws.
            CodexPages.RunStats = false;
        }

        private static bool GoBack()
        {
            // Returns false when navigation has nothing earlier, which is what lets Escape close
            // the window instead.
            if (!_nav.Back()) return false;
            // The earlier page may sit in another tab, so its list starts on its first page.
            _listPage = 0;
            Guard.Run("Codex (draw)", _instance.Redraw);
            return true;
        }

        // ---- drawing ----------------------------------------------------------

        /// <summary>Draws the window's changing part again: sections, tabs, list and page.</summary>
        private void Redraw()
        {
            // Does nothing while the window is closed, so the static callers can call it at any
            // time.
            if (_canvas == null) return;
            // Recording the versions first keeps the once-a-second check from drawing the same
            // state again.
            _drawnProgress = (CodexTracker.Version, DailyService.Version);
            // All the changing UI lives under _content, so destroying it clears the last draw in
            // one step before a new rectangle fills the panel.
            if (_content != null) Destroy(_content.gameObject);
            _content = UiKit.Fill(UiKit.Rect("Content", _panel));

            CodexNavigation.Place place = _nav.Current;
            if (place.Id != _shownId)
            {
                // Another page: its own tab and part start at the beginning.
                _shownId = place.Id;
                // A new page starts with no message and on its Overview tab.
                _message = "";
                _runTab = RunPages.Tab.Overview;
                // A daily page asks for the boards again when it opens.
                if (place.Section == CodexSection.Daily) DailyService.RequestBoards(true);
                // The party slot survives only while the new page is another run page, meaning one
                // whose id starts with RunLink. Any other page puts it back to -1.
                if (_partySlot != -1 && !(place.Id ?? "").StartsWith(RecordPages.RunLink, StringComparison.Ordinal)) _partySlot = -1;
            }

            // The sections, with Back beside them.
            float x = 180f;
            // Section chips run left to right from x 180. Each is 40 wider than its label and
            // followed by a gap of 10. Back follows the last one, 20 units further on.
            foreach (CodexSection section in (CodexSection[])Enum.GetValues(typeof(CodexSection)))
            {
                string label = SectionName(section);
                float w = UiKit.ChipWidth(label) + 40f;
                CodexSection s = section;
                // Switching section resets the list page and redraws at once. The closure copies
                // the loop value into s so each chip keeps its own section.
                new UiKit.Chip(_content, label, x, 16f, w, () => { _nav.SwitchSection(s); _listPage = 0; Redraw(); }, Red).SetOn(section == place.Section);
                x += w + 10f;
            }
            if (_nav.CanGoBack)
                new UiKit.Chip(_content, Loc.T("Back"), x + 20f, 16f, 100f, () => GoBack(), Brown).SetOn(true);

            // The tabs of the section.
            x = 24f;
            // The tab chips form a second row at y 66. Each is 36 wider than its label, with gaps
            // of 8.
            foreach (CodexCategory category in CodexNavigation.TabsOf(place.Section))
            {
                string label = CategoryName(category);
                float w = UiKit.ChipWidth(label) + 36f;
                CodexCategory c = category;
                new UiKit.Chip(_content, label, x, 66f, w, () => { _nav.SwitchCategory(c); _listPage = 0; Redraw(); }, Brown).SetOn(category == place.Category);
                x += w + 8f;
            }

            // The list and the page both read the same place, fetched once at the top of the
            // redraw.
            DrawList(place);
            DrawPage(place);
        }

        private void DrawList(CodexNavigation.Place place)
        {
            // Rows depends on the query: a search gives results from every tab, otherwise the rows
            // are those of the current tab.
            List<(string Id, string Label, bool Header)> rows = Rows(place);
            // The page count rounds up, and an empty list still counts one page. For example, 35
            // rows give (35 + 16) / 17 = 3 pages.
            int pages = Math.Max(1, (rows.Count + RowsPerPage - 1) / RowsPerPage);
            // Clamped into 0..pages-1, so a list that shrank (a new search, fewer runs) cannot
            // leave the page past its end. A '<' click on page 0 gives -1, which this clamp brings
            // back to 0.
            _listPage = Math.Max(0, Math.Min(_listPage, pages - 1));
            float y = ListY;
            foreach (var row in rows.Skip(_listPage * RowsPerPage).Take(RowsPerPage))
            {
                // A group header is gold text with no click; only entry rows become chips.
                if (row.Header)
                {
                    UiKit.Place(UiKit.Text("Group", _content, row.Label, 16f, TextAlignmentOptions.BottomLeft, Gold).rectTransform, ListX + 4f, y, ListWidth - 8f, RowHeight - 6f);
                }
                else
                {
                    string id = row.Id;
                    // Labels longer than 40 characters are cut to 39 and an ellipsis. Each chip
                    // selects its row's id.
                    var chip = new UiKit.Chip(_content, Cut(row.Label, 40), ListX, y, ListWidth, () => Select(id), Brown);
                    // The row of the page shown on the right is marked on.
                    chip.SetOn(id == place.Id);
                    // Achievement rows get the hold-to-reveal behaviour on their background.
                    if (AchievementPages.InfoOf(id) is AchievementInfo achievement) Veil(chip.Background, achievement);
                }
                y += RowHeight;
            }
            // The empty-list text differs between a search with no match and a tab with no rows.
            if (rows.Count == 0)
                UiKit.Place(UiKit.Text("Empty", _content, _query.Trim().Length > 0 ? Loc.T("Nothing met so far has that name.") : Loc.T("Nothing here yet."),
                    16f, TextAlignmentOptions.TopLeft, UiKit.DimTextColor).rectTransform, ListX, ListY, ListWidth, 60f);
            // The pager appears only when there is more than one page. The '<' and '>' chips are
            // marked off on the first and last page.
            if (pages > 1)
            {
                float py = ListY + RowsPerPage * RowHeight + 6f;
                new UiKit.Chip(_content, "<", ListX, py, 60f, () => { _listPage--; Redraw(); }, Brown).SetOn(_listPage > 0);
                UiKit.Place(UiKit.Text("Pages", _content, (_listPage + 1) + " / " + pages, 16f, TextAlignmentOptions.Center, UiKit.DimTextColor).rectTransform,
                    ListX + 70f, py, ListWidth - 140f, 36f);
                new UiKit.Chip(_content, ">", ListX + ListWidth - 60f, py, 60f, () => { _listPage++; Redraw(); }, Brown).SetOn(_listPage < pages - 1);
            }
        }

        private void DrawPage(CodexNavigation.Place place)
        {
            // The paper fills the right column from y 112 to 40 units above the bottom: 940 - 152
            // = 788 units tall.
            Image paper = UiKit.Image("Page", _content, Paper);
            UiKit.Place(paper.rectTransform, PageX, 112f, PageWidth, Height - 112f - 40f);
            RectTransform page = paper.rectTransform;
            float top = 16f;

            // PageOf catches failures and returns a fallback page instead, so drawing goes on.
            var (title, subtitle, body, actions) = PageOf(place);

            // A portrait is shown for a page whose tier is above 0. EntryCategory falls back to
            // YouBuild for an id with no catalogue entry.
            Sprite portrait = place.Id != null && CodexTiers.Tier(EntryCategory(place.Id), CodexTracker.Page(place.Id), place.Id) > 0
                ? CodexPortraits.Of(CodexPages.Entry(place.Id)) : null;
            // An achievement's page shows its trophy.
            AchievementInfo achievement = AchievementPages.InfoOf(place.Id);
            // For an achievement the trophy replaces any portrait.
            if (achievement != null) portrait = PixelIcons.Get("trophy");
            // With a portrait the title moves right of the 72-unit picture: 20 + 72 + 12 = 104.
            float textX = 20f;
            if (portrait != null)
            {
                Image picture = UiKit.Image("Portrait", page, Color.white, portrait);
                UiKit.Place(picture.rectTransform, 20f, top, 72f, 72f);
                if (achievement != null) Veil(picture, achievement);
                textX = 104f;
            }
            UiKit.Place(UiKit.Text("PageTitle", page, title, 28f, TextAlignmentOptions.TopLeft, Ink).rectTransform, textX, top, PageWidth - textX - 20f, 38f);
            UiKit.Place(UiKit.Text("PageSubtitle", page, subtitle, 16f, TextAlignmentOptions.TopLeft, Brown).rectTransform, textX, top + 40f, PageWidth - textX - 20f, 40f);
            // The action row starts 86 below the top, past the 38-unit title and the subtitle
            // below it.
            top += 86f;

            // The page's own buttons: tabs of a run, players of a build, actions.
            if (actions != null && actions.Count > 0)
            {
                // The action chips wrap to a new row 42 lower when the next one would pass 20
                // units short of the page's right edge. After the last row, 46 more units are
                // kept.
                float x = 20f;
                foreach ((string label, Action act, bool on) in actions)
                {
                    float w = UiKit.ChipWidth(label) + 30f;
                    if (x + w > PageWidth - 20f) { x = 20f; top += 42f; }
                    Action a = act;
                    // Each action runs and then the page is redrawn, so the chip's on-state and
                    // the text reflect the new value of _runTab, _buildSlot, the filter or the
                    // message.
                    new UiKit.Chip(page, label, x, top, w, () => { a(); Redraw(); }, Red).SetOn(on);
                    x += w + 8f;
                }
                top += 46f;
            }
            if (_message.Length > 0)
            {
                UiKit.Place(UiKit.Text("Message", page, _message, 16f, TextAlignmentOptions.TopLeft, Red).rectTransform, 20f, top, PageWidth - 40f, 24f);
                top += 28f;
            }

            List<(string Id, string Label)> links = LinksOf(body);
            // A link area 96 units tall is kept at the bottom when the body has any link.
            float linksHeight = links.Count == 0 ? 0f : 96f;
            TextMeshProUGUI text = UiKit.Text("PageText", page, body, 18f, TextAlignmentOptions.TopLeft, Ink);
            // Auto-sizing shrinks the body from 18 down to 11 to fit the space left above the link
            // area, less 12 units.
            text.enableAutoSizing = true;
            text.fontSizeMin = 11f;
            text.fontSizeMax = 18f;
            UiKit.Place(text.rectTransform, 20f, top, PageWidth - 40f, Height - 112f - 40f - top - linksHeight - 12f);

            // The links of the page, as buttons: the game draws none of the text's links clickable here.
            float lx = 20f, ly = Height - 112f - 40f - linksHeight;
            // Link chips start at the top of the link area (788 - 96 = 692) and wrap 44 lower. A
            // second row at 736 still ends by 772. A third at 780 would end at 816, past 788, so
            // the loop stops there.
            foreach (var (id, label) in links)
            {
                // Each chip is at most 320 wide and its label is cut to 30 characters. The target
                // is copied so each closure follows its own link.
                float w = Math.Min(320f, UiKit.ChipWidth(label) + 24f);
                if (lx + w > PageWidth - 20f) { lx = 20f; ly += 44f; }
                if (ly + 36f > Height - 112f - 40f) break;
                string target = id;
                new UiKit.Chip(page, Cut(label, 30), lx, ly, w, () => Follow(target), Red).SetOn(true);
                lx += w + 8f;
            }
        }

        /// <summary>A veiled achievement's tile or picture: the mouse button held on it for 4 seconds reveals it.</summary>
        private void Veil(Image image, AchievementInfo info)
        {
            // The hold is armed only while the achievement is still veiled.
            var hold = image.gameObject.AddComponent<HoldToReveal>();
            hold.Armed = !AchievementTracker.Unveiled(info);
            Color color = image.color;
            // The image tints from the colour it had when veiled (p = 0) to gold (p = 1).
            // Color.Lerp clamps p into that range.
            hold.Progress = p => image.color = Color.Lerp(color, Gold, p);
            // Reveal is stored under the achievement's id, and the redraw rebuilds the tile with
            // the new state.
            hold.Done = () =>
            {
                AchievementStore.Reveal(info.Id);
                Guard.Run("Codex (draw)", Redraw);
            };
        }

        // ---- the list of a tab ----------------------------------------------------

        private static List<(string Id, string Label, bool Header)> Rows(CodexNavigation.Place place)
        {
            var rows = new List<(string, string, bool)>();
            // Any non-blank query replaces the tab's list with search results.
            if (_query.Trim().Length > 0)
            {
                // A search looks through every page met so far, whatever the tab.
                var met = CodexCatalog.Entries.Where(e => CodexTiers.Tier(e.Category, CodexTracker.Page(e.Id), e.Id) > 0).ToList();
                // Only pages with a tier above 0 are searched, so an unmet entry cannot be found
                // by name. At most 60 results are kept, each labelled with its tab's name.
                foreach (CodexEntry e in FuzzySearch.Filter(met, _query, e => e.Name).Take(60))
                    rows.Add((e.Id, e.Name + "  · " + CategoryName(e.Category), false));
                return rows;
            }
            switch (place.Category)
            {
                case CodexCategory.YouBuild:
                    // The build list follows BuildOwner, so choosing a teammate changes these rows
                    // too.
                    foreach (var (id, label) in BuildPages(BuildOwner())) rows.Add((id, label, false));
                    break;
                case CodexCategory.Runs:
                    // A run row reads '* ' for a favourite, then the start date and the result
                    // word with its tags stripped. Its id is RunLink followed by the run's id.
                    foreach (RunRecord r in RunJournal.Runs())
                        rows.Add((RecordPages.RunLink + r.Id, (r.Favourite ? "* " : "") + RunPages.Date(r.Started) + "  " + Plain(RunPages.ResultWord(r)), false));
                    break;
                case CodexCategory.Records:
                    foreach (RecordPages.Page p in (RecordPages.Page[])Enum.GetValues(typeof(RecordPages.Page)))
                        rows.Add((RecordPages.IdOf(p), RecordPages.Title(p), false));
                    break;
                case CodexCategory.Achievements:
                    // Slot 1 takes over the Steam account's achievements once, when its list is first shown.
                    AchievementTracker.TakeOverSteam();
                    // Earned achievements are marked with '+ '. The title comes from a view
                    // holding the earned and unveiled state.
                    foreach (AchievementInfo info in AchievementCatalog.All)
                    {
                        var v = new AchievementView { Info = info, Earned = AchievementTracker.EarnedOf(info), Unveiled = AchievementTracker.Unveiled(info) };
                        rows.Add((AchievementPages.IdOf(info), (v.Earned != null ? "+ " : "") + AchievementPages.Title(v), false));
                    }
                    break;
                case CodexCategory.Rewards:
                    foreach (RewardPages.Page p in (RewardPages.Page[])Enum.GetValues(typeof(RewardPages.Page)))
                        rows.Add((RewardPages.IdOf(p), RewardPages.Title(p), false));
                    break;
                case CodexCategory.DailyToday:
                    // Both daily tabs have a single row pointing to the same DailyPage id; PageOf
                    // tells them apart by category.
                    rows.Add((CodexNavigation.DailyPage, Loc.T("Today"), false));
                    break;
                case CodexCategory.DailyMonth:
                    rows.Add((CodexNavigation.DailyPage, Loc.T("This month"), false));
                    break;
                default:
                    // Holds the group of the last row so that a header row, with an empty id, is
                    // added each time the group changes.
                    string group = null;
                    var tab = CodexCatalog.Entries.Where(e => e.Category == place.Category).ToList();
                    // Gear groups go by rarity, every other group where its first page stands.
                    var ranks = tab.GroupBy(e => e.Group).ToDictionary(g => g.Key,
                        g => Enum.TryParse(g.Key, out Rarity rarity) ? (int)rarity : g.Min(e => e.Order));
                    // A group named like a Rarity value ranks by that value, and any other group
                    // by the smallest Order among its pages. For example, a group whose pages have
                    // orders 7, 3 and 9 ranks at 3. Pages then follow their own Order within each
                    // group.
                    foreach (CodexEntry e in tab.OrderBy(e => ranks[e.Group]).ThenBy(e => e.Order))
                    {
                        if (e.Group != group) rows.Add(("", Loc.T(e.Group), true));
                        group = e.Group;
                        // Pages not yet met are listed as ??? so the list does not give their
                        // names away.
                        bool known = CodexTiers.Tier(e.Category, CodexTracker.Page(e.Id), e.Id) > 0;
                        rows.Add((e.Id, known ? e.Name : "???", false));
                    }
                    break;
            }
            return rows;
        }

        private static void Select(string id)
        {
            // During a search a result may belong to another tab, so navigation opens it in its
            // own category. An id with no catalogue entry only clears the message and redraws.
            if (_query.Trim().Length > 0)
            {
                // A search result opens in its own tab.
                CodexEntry entry = CodexPages.Entry(id);
                if (entry != null) _nav.Open(entry.Category, id);
            }
            else _nav.Select(id);
            _message = "";
            _instance.Redraw();
        }

        // ---- the page ---------------------------------------------------------------

        private static (string Title, string Subtitle, string Body, List<(string, Action, bool)> Actions) PageOf(CodexNavigation.Place place)
        {
            // Any exception while writing a page is logged with its place, and the page shows the
            // category name with a short note instead.
            try
            {
                switch (place.Category)
                {
                    case CodexCategory.YouBuild: return BuildPage(place.Id);
                    case CodexCategory.Runs: return RunPage(place.Id);
                    case CodexCategory.Records: return RecordsPage(place.Id);
                    case CodexCategory.Achievements: return AchievementPage(place.Id);
                    case CodexCategory.Rewards: return RewardsPage(place.Id);
                    // The Today tab holds both the board and a chosen run of it. An id starting
                    // with DailyRunLink opens that run.
                    case CodexCategory.DailyToday: return (place.Id ?? "").StartsWith(DailyRunLink, StringComparison.Ordinal) ? DailyRunPage(place.Id) : DailyPage(false);
                    case CodexCategory.DailyMonth: return DailyPage(true);
                    default: return EntryPage(place);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Codex: page " + place + " failed: " + e);
                return (CategoryName(place.Category), "", Loc.T("This page could not be written."), null);
            }
        }

        /// <summary>A Bestiary or Arsenal page: the tab's overview, a locked page's hint, or the page itself.</summary>
        private static (string, string, string, List<(string, Action, bool)>) EntryPage(CodexNavigation.Place place)
        {
            // With no id, or an id that is not in this tab, the page becomes the tab's overview,
            // with a count of pages met.
            var entries = CodexCatalog.Entries.Where(e => e.Category == place.Category).ToList();
            CodexEntry entry = place.Id == null ? null : entries.FirstOrDefault(e => e.Id == place.Id);
            if (entry == null)
            {
                int met = entries.Count(e => CodexTiers.Tier(e.Category, CodexTracker.Page(e.Id), e.Id) > 0);
                return (CategoryName(place.Category), Loc.F("{0} of {1} met", met, entries.Count),
                    entries.Count == 0 ? Loc.T("The game's catalogue is read once the game has started.") : Loc.T("Pick a page on the left, or search by name."), null);
            }
            EntryProgress p = CodexTracker.Page(entry.Id);
            int tier = CodexTiers.Tier(entry.Category, p, entry.Id);
            var next = CodexTiers.Next(entry.Category, p, entry.Id);
            // The subtitle reads group, tier name, and then the next step's hint with its progress
            // when there is one, for example 'Known · hint (3 / 10)'.
            string subtitle = Loc.T(entry.Group) + "  ·  " + TierName(tier) + (next != null ? "  ·  " + next.Value.hint + " (" + next.Value.cur + " / " + next.Value.need + ")" : "");
            // At tier 0 only the dimmed hint for the next tier is shown, under a ??? title.
            if (tier == 0) return ("???", subtitle, CodexPages.Dim(next?.hint ?? ""), null);
            string body;
            switch (entry.Category)
            {
                case CodexCategory.Enemies:
                case CodexCategory.Bosses:
                    body = EnemyText(entry, p, tier);
                    break;
                case CodexCategory.Elites:
                    // Elite pages get their text from CodexElites, passing null as the last
                    // argument.
                    body = CodexElites.Text(entry, p, tier, null);
                    break;
                default:
                    body = CodexPages.Text(entry, p, tier);
                    break;
            }
            return (entry.Name, subtitle, body, null);
        }

        /// <summary>An enemy's or boss's page: the note on it, what you did to it, its kill quest.</summary>
        private static string EnemyText(CodexEntry entry, EntryProgress p, int tier)
        {
            var sb = new StringBuilder();
            string about = CodexContent.About(entry.Id);
            // CodexContent.About's note, when not empty, comes first with a blank line after it.
            if (about.Length > 0) sb.Append(about).Append("\n\n");
            sb.Append(PageBlocks.Section(Loc.T("You and it"), "pix:flag"));
            // Missing progress counts as 0 met and 0 defeated.
            sb.Append(Loc.F("Met: {0}", RunPages.N(p?.Seen ?? 0))).Append("  ·  ").Append(Loc.F("Defeated: {0}", RunPages.N(p?.Kills ?? 0))).Append('\n');
            // The dark enemies' abilities it was seen with.
            var darks = CodexCatalog.Entries.Where(e => e.Category == CodexCategory.Elites
                && (CodexTracker.Page(e.Id)?.SummonedBy ?? "").Split(',').Contains(entry.Id)).ToList();
            // An elite page's SummonedBy holds ids separated by commas. This enemy is listed when
            // its id equals one of the parts, so 'a,b' matches 'b' but not 'ab'.
            if (darks.Count > 0) sb.Append(Loc.F("Seen as a dark enemy with: {0}", string.Join(", ", darks.Select(CodexPages.Link)))).Append('\n');
            // Linked only when BossPageOf gives another page than this one and that page exists in
            // the catalogue.
            string boss = CodexCatalog.BossPageOf(entry.Id);
            if (boss != entry.Id && CodexPages.Entry(boss) != null) sb.Append(Loc.F("Part of: {0}", CodexPages.Link(boss))).Append('\n');
            sb.Append(PageBlocks.Close());
            // The kill quest meter is added when RewardPages gives one for this entry.
            string quest = RewardPages.QuestMeter(entry.Id, entry.Category, entry.Key, false);
            if (!string.IsNullOrEmpty(quest)) sb.Append('\n').Append(quest);
            // Below the top tier a dimmed line says that more kills reveal more.
            if (tier < CodexTiers.Max) sb.Append('\n').Append(CodexPages.Dim(Loc.T("Defeat it more often to learn more about it.")));
            return sb.ToString();
        }

        // ---- You: the build -------------------------------------------------------------

        /// <summary>Whose build is shown: yours, or a teammate's by co-op slot.</summary>
        private static Character BuildOwner()
        {
            // Any link in the chain may be null, and then the result is null.
            Character own = Singleton<Service>.Instance?.levelManager?.player;
            if (_buildSlot < 0) return own;
            // A teammate lookup that throws also gives null, which BuildPage shows as a build not
            // present.
            try { return Coop.CoopRuntime.Instance?.CharacterOf(_buildSlot); }
            catch (Exception) { return null; }
        }

        private static List<(string Id, string Label)> BuildPages(Character owner)
        {
            var pages = new List<(string, string)>();
            // No inventory (no character, or no player components) gives an empty list.
            var inventory = owner?.playerComponents?.inventory;
            if (inventory == null) return pages;
            var skulls = inventory.weapon?.weapons ?? new Characters.Gear.Weapons.Weapon[0];
            // Ids carry the slot index, such as 'you:skull1', 'you:essence0' or 'you:item3', and
            // BuildPage parses it back. Null slots are skipped but keep their index, so each id
            // still points at its own slot.
            for (int i = 0; i < skulls.Length; i++)
                if (skulls[i] != null) pages.Add(("you:skull" + i, Loc.T("Skull") + ": " + NameOf(skulls[i])));
            var essences = inventory.quintessence?.items ?? new List<Characters.Gear.Quintessences.Quintessence>();
            for (int i = 0; i < essences.Count; i++)
                if (essences[i] != null) pages.Add(("you:essence" + i, Loc.T("Quintessence") + ": " + NameOf(essences[i])));
            var items = inventory.item?.items ?? new List<Characters.Gear.Items.Item>();
            for (int i = 0; i < items.Count; i++)
                if (items[i] != null) pages.Add(("you:item" + i, NameOf(items[i])));
            // Inscriptions and Stats follow the gear whenever there is an inventory, even with no
            // gear at all.
            pages.Add(("you:inscriptions", Loc.T("Inscriptions")));
            pages.Add(("you:stats", Loc.T("Stats")));
            return pages;
        }

        private static string NameOf(Characters.Gear.Gear gear)
        {
            // The catalogue id is built from the gear's type and cleaned name, the same way
            // BuildPage finds its page.
            CodexEntry entry = CodexPages.Entry(CodexCatalog.GearId(gear.type, CodexCatalog.CleanName(gear.name)));
            // The game's display name comes first, then the catalogue name, then a humanized
            // internal name.
            return !string.IsNullOrEmpty(gear.displayName) ? gear.displayName : entry?.Name ?? OwnerNames.Humanize(gear.name);
        }

        private static (string, string, string, List<(string, Action, bool)>) BuildPage(string id)
        {
            // The first chip returns to your own build. Each roster player other than the local
            // slot gets a chip named 'Player n', numbered from 1, when their name is empty.
            var actions = new List<(string, Action, bool)> { (Loc.T("You"), () => _buildSlot = -1, _buildSlot < 0) };
            var session = Coop.CoopRuntime.Instance?.Session;
            if (session != null)
                foreach (var player in session.Roster.Where(r => r.Slot != session.LocalSlot))
                {
                    int slot = player.Slot;
                    actions.Add((player.Name.Length > 0 ? player.Name : Loc.F("Player {0}", slot + 1), () => _buildSlot = slot, _buildSlot == slot));
                }
            Character owner = BuildOwner();
            var inventory = owner?.playerComponents?.inventory;
            string whose = _buildSlot < 0 ? Loc.T("Your build") : Loc.T("Their build");
            // Without an inventory the page explains when the build appears, and keeps the player
            // chips so another build can be chosen.
            if (inventory == null)
                return (whose, "", _buildSlot < 0 ? Loc.T("Your build shows in the castle and during a run.") : Loc.T("Their build shows while their character is in the game."), actions);

            bool own = _buildSlot < 0;
            Characters.Gear.Gear gear = null;
            // 9, 11 and 8 are the lengths of 'you:skull', 'you:essence' and 'you:item', so the
            // substring left is the slot index.
            if (id != null && id.StartsWith("you:skull", StringComparison.Ordinal)) gear = At(inventory.weapon?.weapons, id.Substring(9));
            else if (id != null && id.StartsWith("you:essence", StringComparison.Ordinal)) gear = At(inventory.quintessence?.items?.ToArray(), id.Substring(11));
            else if (id != null && id.StartsWith("you:item", StringComparison.Ordinal)) gear = At(inventory.item?.items?.ToArray(), id.Substring(8));
            if (gear != null)
            {
                CodexEntry entry = CodexPages.Entry(CodexCatalog.GearId(gear.type, CodexCatalog.CleanName(gear.name)));
                // Gear without a catalogue page shows the game's own description as plain text.
                if (entry == null) return (NameOf(gear), whose, PlainDescription(gear), actions);
                EntryProgress p = CodexTracker.Page(entry.Id);
                // What you carry is shown fully, with your stats.
                string body = CodexPages.Text(entry, p, CodexTiers.Max, own ? GearDescriptions.CurrentStats(true) : null);
                return (entry.Name, whose + "  ·  " + Loc.T(entry.Group), body, actions);
            }
            if (id == "you:inscriptions") return (Loc.T("Inscriptions"), whose, InscriptionsText(inventory), actions);
            if (id == "you:stats") return (Loc.T("Stats"), whose, StatsText(owner), actions);
            return (whose, "", Loc.T("Pick a piece of the build on the left."), actions);
        }

        /// <summary>
        /// The index is parsed with the invariant culture. A null list, a non-number or an index
        /// out of range gives null. For example, 'you:skull1' with two weapons gives weapons[1].
        /// </summary>
        private static Characters.Gear.Gear At<T>(T[] list, string index) where T : Characters.Gear.Gear =>
            list != null && int.TryParse(index, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i >= 0 && i < list.Length ? list[i] : null;

        /// <summary>
        /// The description is read through DescriptionPatches.PlainText, and a null result becomes
        /// empty.
        /// </summary>
        private static string PlainDescription(Characters.Gear.Gear gear) =>
            Patches.DescriptionPatches.PlainText(() => gear.description) ?? "";

        private static string InscriptionsText(Characters.Player.Inventory inventory)
        {
            var sb = new StringBuilder();
            // Only inscriptions with a count above 0 are listed, highest count first.
            var held = (inventory.synergy?.inscriptions ?? Enumerable.Empty<Characters.Gear.Synergy.Inscriptions.Inscription>())
                .Where(i => i != null && i.count > 0).OrderByDescending(i => i.count).ToList();
            // No inscriptions held gives one dimmed line.
            if (held.Count == 0) return CodexPages.Dim(Loc.T("No inscriptions yet."));
            foreach (var inscription in held)
            {
                // Shows the text of the current step when its index falls within steps, and
                // nothing otherwise.
                string step = inscription.steps != null && inscription.step < inscription.steps.Count ? inscription.steps[inscription.step] : "";
                // Any '???' in the link text is replaced by the game's name for the key, then the
                // count and the dimmed step follow.
                sb.Append(PageBlocks.Line("inscription:" + inscription.key, CodexPages.Link(CodexCatalog.InscriptionId(inscription.key)).Replace("???", Characters.Gear.Synergy.Inscriptions.Inscription.GetName(inscription.key))
                    + "  " + inscription.count + (step.Length > 0 ? "  " + CodexPages.Dim(step) : "")));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The labels pass through Loc.N here and are translated with Loc.T when written. Every
        /// listed stat is flagged as a percentage.
        /// </summary>
        private static readonly (string Label, Stat.Kind Kind, bool Percent)[] ShownStats =
        {
            (Loc.N("Physical attack"), Stat.Kind.PhysicalAttackDamage, true),
            (Loc.N("Magic attack"), Stat.Kind.MagicAttackDamage, true),
            (Loc.N("Attack speed"), Stat.Kind.AttackSpeed, true),
            (Loc.N("Movement speed"), Stat.Kind.MovementSpeed, true),
            (Loc.N("Cooldown speed"), Stat.Kind.CooldownSpeed, true),
            (Loc.N("Skill cooldown speed"), Stat.Kind.SkillCooldownSpeed, true),
            (Loc.N("Swap cooldown speed"), Stat.Kind.SwapCooldownSpeed, true),
            (Loc.N("Quintessence cooldown speed"), Stat.Kind.EssenceCooldownSpeed, true),
            (Loc.N("Critical chance"), Stat.Kind.CriticalChance, true),
            (Loc.N("Critical damage"), Stat.Kind.CriticalDamage, true),
            (Loc.N("Damage taken"), Stat.Kind.TakingDamage, true),
        };

        private static string StatsText(Character owner)
        {
            var sb = new StringBuilder();
            // <pos=45%> aligns each value at 45% of the line, so labels and values form two
            // columns.
            if (owner.health != null)
                sb.Append(Loc.T("Health")).Append("<pos=45%><b>").Append(RunPages.N(owner.health.currentHealth)).Append(" / ").Append(RunPages.N(owner.health.maximumHealth)).Append("</b>\n");
            // Without a stat component only the health line, if any, is returned.
            if (owner.stat == null) return sb.ToString();
            foreach (var (label, kind, percent) in ShownStats)
            {
                double value = owner.stat.GetFinal(kind);
                // Percentages are multiplied by 100 and printed with at most one decimal: 0.15
                // gives '15 %' and 1.2 gives '120 %'.
                string shown = percent ? (value * 100).ToString("0.#", CultureInfo.InvariantCulture) + " %" : value.ToString("0.##", CultureInfo.InvariantCulture);
                sb.Append(Loc.T(label)).Append("<pos=45%><b>").Append(shown).Append("</b>\n");
            }
            return sb.ToString();
        }

        // ---- You: runs, records, achievements, rewards ----------------------------------------

        /// <summary>How the history pages name and link the Codex's pages.</summary>
        private static RunLookup Lookup => new RunLookup
        {
            Name = id => CodexPages.Entry(id)?.Name,
            HasPage = id => CodexPages.Entry(id) != null,
            Origin = CodexOrigins.Resolve,
            StatName = _ => null,
            Title = _ => "",
        };

        private static (string, string, string, List<(string, Action, bool)>) RunPage(string id)
        {
            // An id without the RunLink prefix shows the Runs overview with the count of kept
            // runs.
            if (id == null || !id.StartsWith(RecordPages.RunLink, StringComparison.Ordinal))
                return (Loc.T("Runs"), Loc.F("{0} runs kept", RunJournal.Runs().Count), Loc.T("Every run you play is kept here: how it ended, the build, the damage of each piece of gear and a timeline."), null);
            // The text after the prefix is the run's id. A run no longer kept loads as null.
            RunRecord run = RunJournal.Load(id.Substring(RecordPages.RunLink.Length));
            if (run == null) return (Loc.T("Runs"), "", Loc.T("This run is no longer kept."), null);
            var actions = new List<(string, Action, bool)>();
            // Each tab chip sets _runTab, and DrawPage redraws after the action.
            foreach (RunPages.Tab tab in new[] { RunPages.Tab.Overview, RunPages.Tab.Damage, RunPages.Tab.Timeline })
            {
                RunPages.Tab t = tab;
                actions.Add((TabName(tab), () => _runTab = t, _runTab == tab));
            }
            // The Party tab exists only for co-op runs, and choosing it returns the slot to -1.
            if (run.Coop != null) actions.Add((TabName(RunPages.Tab.Party), () => { _runTab = RunPages.Tab.Party; _partySlot = -1; }, _runTab == RunPages.Tab.Party));
            string runId = run.Id;
            bool favourite = run.Favourite;
            // The favourite state is captured when the page is written. The chip flips it, and the
            // redraw after the action writes the chip again with the new state.
            actions.Add((favourite ? Loc.T("Kept (star)") : Loc.T("Keep (star)"), () => RunJournal.SetFavourite(runId, !favourite), favourite));

            string subtitle = Plain(RunPages.ResultWord(run)) + "  ·  " + Plain(RunPages.Mode(run)) + (run.Coop != null ? "  ·  " + Plain(CoopRunPages.ListMark(run)) : "");
            string body;
            // A teammate's part is shown when a slot other than your own is chosen and the run has
            // a part for it. With a part run, every tab but Party shows that player's run,
            // converted to your language.
            var part = run.Coop != null && _partySlot >= 0 && _partySlot != run.Coop.Self ? run.Coop.Part(_partySlot) : null;
            if (part?.Run != null && _runTab != RunPages.Tab.Party)
                body = CoopRunPages.PartNote(run, _partySlot) + RunPages.Page(InYourLanguage(part.Run), _runTab, Lookup);
            else body = RunPages.Page(run, _runTab, Lookup);
            return (RunPages.Date(run.Started), subtitle, body, actions);
        }

        private static string TabName(RunPages.Tab tab)
        {
            switch (tab)
            {
                case RunPages.Tab.Damage: return Loc.T("Damage");
                case RunPages.Tab.Timeline: return Loc.T("Timeline");
                case RunPages.Tab.Party: return Loc.T("Party");
                case RunPages.Tab.Points: return Loc.T("Points");
                default: return Loc.T("Overview");
            }
        }

        private static (string, string, string, List<(string, Action, bool)>) RecordsPage(string id)
        {
            RecordPages.Page page = RecordPages.PageOf(id);
            // Every kept run is read from its file, once for each change of the history or of the filter.
            if (_records == null || _recordsOf != (RunJournal.Version, _recordFilter))
            {
                // Every kept run is loaded and summed up under the current filter.
                _records = RunRecords.Of(RunJournal.LoadAll(), _recordFilter);
                _recordsOf = (RunJournal.Version, _recordFilter);
            }
            RunRecords records = _records;
            var actions = new List<(string, Action, bool)>();
            // One chip per RecordFilter value. The one on is the filter in use.
            foreach (RecordFilter filter in (RecordFilter[])Enum.GetValues(typeof(RecordFilter)))
            {
                RecordFilter f = filter;
                actions.Add((RecordPages.FilterName(filter), () => _recordFilter = f, _recordFilter == filter));
            }
            // Besides the run records, the page text also gets the game's own records from
            // SaveRecords.
            return (RecordPages.Title(page), Plain(RecordPages.Subtitle(page, records)), RecordPages.Text(page, records, SaveRecords(), Lookup), actions);
        }

        /// <summary>The game's own records, from its save data as the achievements read it.</summary>
        private static GameRecords SaveRecords()
        {
            // These are read from the game's save data each time the records page is written.
            var castle = Data.GameData.HardmodeProgress.instance.demonCastleDefense;
            var game = new GameRecords
            {
                Deaths = Data.GameData.Progress.deaths,
                ClearedLevel = Data.GameData.HardmodeProgress.clearedLevel,
                EmperorCleared = castle.emperorCleared,
                HiddenBossLevel = castle.hiddenBossClearedLevel,
            };
            // Every int entry in the platform's data is handed to AddBestTime.
            foreach (var item in PersistentSingleton<Platforms.PlatformManager>.Instance.platform.data.IntData)
                game.AddBestTime(item.Key, item.Value);
            // Stage names are looked up by their localization key, and a missing translation
            // leaves the name empty.
            foreach (GameRecords.StageTime time in game.BestTimes)
                time.Name = GameResources.Localization.TryGetLocalizedString(GameRecords.StageNameKey(time.Chapter, time.Stage), out string name) ? name ?? "" : "";
            return game;
        }

        private static AchievementView ViewOf(AchievementInfo info)
        {
            var view = new AchievementView
            {
                Info = info,
                Earned = AchievementTracker.EarnedOf(info),
                Unveiled = AchievementTracker.Unveiled(info),
                Percent = AchievementSteam.Percent(info.Id),
                DailyEnabled = DailyService.Enabled,
            };
            // Account state and date are filled in only when TryState succeeds.
            if (AchievementSteam.TryState(info.Id, out bool achieved, out DateTime? at)) { view.OnSteamAccount = achieved; view.SteamAt = at; }
            var progress = AchievementTracker.Progress(info);
            if (progress.HasValue) view.Progress = (progress.Value.Current, progress.Value.Target);
            // The boss name is the catalogue name, or else readable text after the id's first
            // colon. With no colon, IndexOf gives -1 and the whole id is used.
            if (info.Boss.Length > 0) view.BossName = CodexPages.Entry(info.Boss)?.Name ?? RunPages.Readable(info.Boss.Substring(info.Boss.IndexOf(':') + 1));
            // Finds the skull page whose achievement, from AchievementCatalog.ForSkull, is this
            // one.
            CodexEntry skull = CodexCatalog.Entries.FirstOrDefault(e => e.Category == CodexCategory.Skulls && AchievementCatalog.ForSkull(e.Key) == info);
            if (skull != null) { view.SkullPage = skull.Id; view.SkullName = skull.Name; }
            // The run date is shown when the achievement records a run id and that run is still
            // kept.
            if (view.Earned != null && view.Earned.Run.Length > 0)
            {
                RunRecord run = RunJournal.Runs().FirstOrDefault(r => r.Id == view.Earned.Run);
                if (run != null) view.RunDate = RunPages.Date(run.Started);
            }
            AchievementReward reward = RewardCatalog.For(info.Id);
            if (reward != null)
            {
                view.Reward = RewardCatalog.Text(reward, boss => CodexPages.Entry(boss)?.Name ?? boss);
                // A note is added when a reward exists but achievement rewards are off in the
                // settings.
                if (!RewardApplier.AchievementsOn) view.RewardOff = Loc.T("Rewards for achievements are off (settings, Rewards).");
            }
            return view;
        }

        private static (string, string, string, List<(string, Action, bool)>) AchievementPage(string id)
        {
            AchievementInfo info = AchievementPages.InfoOf(id);
            if (info == null)
            {
                // The overview counts earned achievements against the catalogue total, passing -1
                // as the third count.
                int earned = AchievementCatalog.All.Count(a => AchievementTracker.EarnedOf(a) != null);
                return (Loc.T("Achievements"), AchievementPages.Count(earned, AchievementCatalog.All.Count, -1, AchievementCatalog.SteamCount),
                    Loc.T("Every achievement as this save slot has it. Pick one on the left."), null);
            }
            AchievementView view = ViewOf(info);
            return (AchievementPages.Title(view), AchievementPages.Subtitle(view), AchievementPages.Text(view), null);
        }

        private static RewardContext RewardsContext()
        {
            // A fresh snapshot each time the page is written. Each plugin setting falls back to a
            // fixed value when its entry is null: 1 summon, 2 activations, 5 adventurer kills, 3
            // coins per summon, 25 dark quartz and 50 gold.
            return new RewardContext
            {
                Veiled = info => !AchievementTracker.Unveiled(info),
                Name = id => CodexPages.Entry(id)?.Name ?? RunPages.Readable(id.Substring(id.IndexOf(':') + 1)),
                WhyNoSummon = RewardService.WhyNoSummon,
                WhyNoActivation = RewardService.WhyNoActivation(),
                QuestsPerRun = RewardService.QuestsPerRun(),
                SummonLimit = Plugin.RewardsSummonsPerRun?.Value ?? 1,
                ActivationLimit = Plugin.RewardsActivationsPerRun?.Value ?? 2,
                AdventurerKills = Plugin.RewardsAdventurerKills?.Value ?? 5,
                CoinsPerSummon = Plugin.RewardsCoinsPerSummon?.Value ?? 3,
                Off = RewardApplier.On ? "" : Loc.T("Rewards are off: turn them on in the settings (Rewards). They never count in the daily slot."),
                OmenChoices = RewardService.OmenChoices(),
                ActivationChoices = RewardService.ActivationChoices()
                    .Select(k => (k.ToString(), Characters.Gear.Synergy.Inscriptions.Inscription.GetName(k))).ToList(),
                Earned = new HashSet<string>(AchievementStore.All.Select(e => e.Id)),
                Enemies = CodexCatalog.Entries.Where(e => e.Category == CodexCategory.Enemies && (CodexTracker.Page(e.Id)?.Kills ?? 0) > 0)
                    .Select(e => (e.Id, e.Name)).ToList(),
                QuestStep = RewardService.QuestStepOf,
                QuestDarkQuartz = Plugin.RewardsQuestDarkQuartz?.Value ?? 25,
                QuestGold = Plugin.RewardsQuestGold?.Value ?? 50,
                Message = _message,
                Totals = RewardApplier.Totals,
            };
        }

        private static (string, string, string, List<(string, Action, bool)>) RewardsPage(string id)
        {
            RewardPages.Page page = RewardPages.PageOf(id);
            RewardContext context = RewardsContext();
            // The page shows the last action's answer itself.
            _message = "";
            // The subtitle is built from the page's subtitle, then 'label: right' and then left,
            // all stripped of tags.
            var (left, right, label) = RewardPages.Row(page, context);
            return (RewardPages.Title(page), Plain(RewardPages.Subtitle(page, context)) + "  ·  " + Plain(label) + ": " + Plain(right) + "  ·  " + Plain(left),
                RewardPages.Text(page, context), null);
        }

        // ---- Daily ---------------------------------------------------------------------------

        private static (string, string, string, List<(string, Action, bool)>) DailyPage(bool month)
        {
            var actions = new List<(string, Action, bool)>();
            // The play, leave, refresh and send chips appear only while daily runs are enabled.
            if (DailyService.Enabled)
            {
                actions.Add((Loc.T("Refresh"), () => DailyService.RefreshNow(), true));
                // Play and Leave return a message, with null stored as empty, and get TestClose as
                // a callback that hides the Codex. Play is marked on only when CannotPlay gives
                // null.
                if (DailyRun.InDailySlot) actions.Add((Loc.T("Back to my game"), () => _message = DailyRun.Leave(() => TestClose()) ?? "", true));
                else actions.Add((Loc.T("Play today's run"), () => _message = DailyRun.Play(() => TestClose()) ?? "", DailyRun.CannotPlay() == null));
                // An ended try waits to be sent under the board name (the Daily name setting), or skipped.
                DailyTry ended = DailyRun.Ended;
                if (ended != null)
                {
                    // The sending name comes from the Daily name setting, the service state or the
                    // platform name, through StartingName. The Send chip is on only for a
                    // non-empty name.
                    string name = DailyRun.StartingName(Plugin.DailyName?.Value, DailyService.State.Name, DailyRun.PlatformName());
                    actions.Add((Loc.F("Send as {0}", name), () => DailyRun.Send(ended, name), name.Length > 0));
                    actions.Add((Loc.T("Skip"), () => DailyRun.Skip(ended), true));
                }
            }
            if (!month)
            {
                // The boards of the day: the one picked is played and shown.
                foreach (DailyInfo day in DailyService.Days)
                {
                    // Each board of the day gets a chip. The one marked on is the board held in
                    // the service state.
                    string board = day.Board;
                    actions.Add((DailyPages.BoardName(day), () => DailyService.SelectBoard(board), board == DailyService.State.Board));
                }
                // The names of the other daily mods are joined for the Today text, and the day
                // board follows with its runs as links.
                string mods = string.Join(", ", DailyMods.Others().Select(m => m.Name));
                string body = DailyPages.TodayPage(DailyService.Today, DailyRun.TodaysTry, DailyService.Enabled, DailyService.Problem ?? "", DailyRun.InDailySlot, mods, DailyService.DayBoard)
                    + BoardText(DailyService.DayBoard, true);
                return (Loc.T("Today"), DailyService.Today != null ? DailyPages.BoardName(DailyService.Today) : "", body, actions);
            }
            // The month page shows its board only while daily runs are enabled, and otherwise a
            // pointer to the settings.
            return (Loc.T("This month"), DailyService.MonthBoard?.Month ?? "",
                DailyService.Enabled ? BoardText(DailyService.MonthBoard, false) : CodexPages.Dim(Loc.T("Turn on Daily runs (online) on the settings page.")), actions);
        }

        /// <summary>The day board's runs are links to their details.</summary>
        private static string BoardText(Board board, bool links)
        {
            // A missing or empty board adds nothing to the page.
            if (board == null || board.Entries.Count == 0) return "";
            var sb = new StringBuilder(PageBlocks.Section(Loc.T("Board"), "pix:crown"));
            // The top 20 entries, your own in bold. A row reads rank, then the name at 8%, then
            // the points at 50%. The name is a link only when links is true and the entry has a
            // run.
            foreach (BoardEntry e in board.Entries.Take(20))
                sb.Append(e.You ? "<b>" : "").Append(e.Rank).Append(".<pos=8%>").Append(links && e.HasRun ? CodexPages.LinkTo(DailyRunLink + e.Id, e.Name) : e.Name).Append("<pos=50%>").Append(DailyPages.N(e.Points))
                  .Append(e.You ? "</b>" : "").Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// The prefix of a day-board run's page id, followed by the board entry's id.
        /// </summary>
        private const string DailyRunLink = "drun:";

        /// <summary>A run of the day board: its record as the run history shows one, its points part by part, and its thumb.</summary>
        private static (string, string, string, List<(string, Action, bool)>) DailyRunPage(string link)
        {
            Board board = DailyService.DayBoard;
            // The entry is found by rebuilding each entry's link and comparing it with the page
            // id.
            BoardEntry entry = board?.Entries.FirstOrDefault(e => DailyRunLink + e.Id == link);
            if (entry == null) return (Loc.T("Today"), "", CodexPages.Dim(Loc.T("This run is no longer on the board.")), null);
            string boardName = DailyService.State.Board;
            // Detail can be null while the run is still being fetched; the body then says it is
            // loading.
            RunDetail detail = DailyService.Detail(board.Date, entry.Id, boardName);
            var actions = new List<(string, Action, bool)>();
            foreach (RunPages.Tab tab in new[] { RunPages.Tab.Overview, RunPages.Tab.Damage, RunPages.Tab.Timeline, RunPages.Tab.Points })
            {
                RunPages.Tab t = tab;
                actions.Add((TabName(tab), () => _runTab = t, _runTab == tab));
            }
            // Thumbs up is marked on only for someone else's run that has not been liked yet.
            actions.Add((Loc.F("Thumbs up ({0})", entry.Likes), () => DailyService.Like(board.Date, entry, boardName), !entry.You && !entry.Liked));
            // Points shows the score breakdown. Other tabs show the sent record in your language,
            // or a note when the entry came with no record.
            string body = detail == null ? CodexPages.Dim(Loc.T("Loading the run..."))
                : _runTab == RunPages.Tab.Points ? DailyPages.PointsPage(detail, entry)
                : detail.Run != null ? RunPages.Page(InYourLanguage(detail.Run), _runTab, Lookup)
                : CodexPages.Dim(Loc.T("This run came from an older version: its record wasn't sent."));
            return (entry.Name, Loc.F("place {0}", entry.Rank) + "  ·  " + DailyPages.N(entry.Points), body, actions);
        }

        /// <summary>Another player's run in the chosen language: the names it was sent with, whatever language they were in.</summary>
        private static RunRecord InYourLanguage(RunRecord r)
        {
            // The record given is changed in place and the same object is returned.
            foreach (RunGear g in r.Build)
            {
                g.Name = AnyLanguage.Here(g.Name);
                // A skull's skills, after the '|' of its Extra.
                int cut = g.Extra.IndexOf('|');
                // For example, 'x|a,b' keeps 'x|' and converts only 'a,b'. Without a '|' the Extra
                // stays as it is.
                if (cut >= 0) g.Extra = g.Extra.Substring(0, cut + 1) + AnyLanguage.Here(g.Extra.Substring(cut + 1));
            }
            foreach (RunDamage d in r.Damage) d.Name = AnyLanguage.Here(d.Name);
            foreach (RunMap m in r.Maps) m.StageName = AnyLanguage.Here(m.StageName);
            foreach (RunEvent e in r.Events) { e.Name = AnyLanguage.Here(e.Name); e.OtherName = AnyLanguage.Here(e.OtherName); }
            // The keys are copied with ToList first, because a dictionary cannot be changed while
            // it is being enumerated.
            foreach (string skull in r.SkullNames.Keys.ToList()) r.SkullNames[skull] = AnyLanguage.Here(r.SkullNames[skull]);
            // Each damage entry is removed and added again under its converted name, so the keys
            // themselves change language.
            foreach (var hits in r.DamageTaken.ToList()) { r.DamageTaken.Remove(hits.Key); r.DamageTaken[AnyLanguage.Here(hits.Key)] = hits.Value; }
            r.Killer = AnyLanguage.Here(r.Killer);
            r.EndStageName = AnyLanguage.Here(r.EndStageName);
            r.LastBoss = AnyLanguage.Here(r.LastBoss);
            return r;
        }

        // ---- links ---------------------------------------------------------------------------

        /// <summary>The links of a page's text, each once: text links and the pages behind its icons.</summary>
        private static List<(string Id, string Label)> LinksOf(string body)
        {
            // seen keeps each target once, whichever mention came first.
            var links = new List<(string, string)>();
            var seen = new HashSet<string>();
            foreach (Match m in Links.Matches(body ?? ""))
            {
                string id = m.Groups[1].Value;
                // An icons link holds pairs separated by ';' after 'pb:icons|'. The page is the
                // part after '>'. For example, 'a>p1;b>p2' gives p1 and p2, and a pair with no '>'
                // gives nothing.
                if (id.StartsWith("pb:icons|", StringComparison.Ordinal))
                {
                    foreach (string pair in id.Substring("pb:icons|".Length).Split(';'))
                    {
                        int at = pair.IndexOf('>');
                        string target = at >= 0 ? pair.Substring(at + 1) : "";
                        // An icon target is labelled with its catalogue name, or with the id
                        // itself when it has no entry.
                        if (target.Length > 0 && seen.Add(target)) links.Add((target, CodexPages.Entry(target)?.Name ?? target));
                    }
                    continue;
                }
                // Empty ids, other 'pb:' links and repeats are skipped.
                if (id.Length == 0 || id.StartsWith("pb:", StringComparison.Ordinal) || !seen.Add(id)) continue;
                // The button label is the link's inner text without tags, or the id when that text
                // is blank.
                string label = Plain(m.Groups[2].Value).Trim();
                links.Add((id, label.Length > 0 ? label : id));
            }
            // The cap applies after duplicates are removed.
            return links.Take(MaxLinks).ToList();
        }

        /// <summary>Goes where a link points: an action, a player's part of a co-op run, a web page, or another page.</summary>
        private static void Follow(string link)
        {
            // The order of checks matters: screens first, then reward actions, co-op parts, web
            // links, and last, Codex pages.
            _message = "";
            // A link that opens a game screen closes the Codex.
            if (RunPages.OpenScreen(link)) { _instance.Close(); return; }
            // A reward action's answer becomes the message and the same page is redrawn.
            if (RewardPages.IsAction(link))
            {
                _message = RewardService.Use(link) ?? "";
                _instance.Redraw();
                return;
            }
            if (link.StartsWith(CoopRunPages.PartLink, StringComparison.Ordinal))
            {
                // A part link ends in a slot number. A text that does not parse only redraws.
                if (int.TryParse(link.Substring(CoopRunPages.PartLink.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int slot))
                {
                    _partySlot = slot;
                    // Choosing a part leaves the Party tab for Overview, because parts are shown
                    // on the other tabs.
                    if (_runTab == RunPages.Tab.Party) _runTab = RunPages.Tab.Overview;
                }
                _instance.Redraw();
                return;
            }
            if (link.StartsWith("url:", StringComparison.Ordinal))
            {
                // Everything after 'url:' is handed to Application.OpenURL, and the Codex stays
                // open.
                Application.OpenURL(link.Substring(4));
                return;
            }
            CodexCategory? category = CategoryOfLink(link);
            // A link with no known category does nothing.
            if (category == null) return;
            _nav.Open(category.Value, link);
            _listPage = 0;
            _instance.Redraw();
        }

        private static CodexCategory? CategoryOfLink(string link)
        {
            // The prefixes are tried in this order, and an id that matches none is looked up in
            // the catalogue.
            if (link.StartsWith(RecordPages.RunLink, StringComparison.Ordinal)) return CodexCategory.Runs;
            if (link.StartsWith(RecordPages.IdPrefix, StringComparison.Ordinal)) return CodexCategory.Records;
            if (link.StartsWith(RewardPages.IdPrefix, StringComparison.Ordinal)) return CodexCategory.Rewards;
            if (link.StartsWith(AchievementPages.Prefix, StringComparison.Ordinal)) return CodexCategory.Achievements;
            if (link.StartsWith("you:", StringComparison.Ordinal)) return CodexCategory.YouBuild;
            // Both the daily page and a day-board run open in the Today tab.
            if (link == CodexNavigation.DailyPage || link.StartsWith(DailyRunLink, StringComparison.Ordinal)) return CodexCategory.DailyToday;
            return CodexPages.Entry(link)?.Category;
        }

        /// <summary>
        /// An id with no catalogue entry is treated as a build page.
        /// </summary>
        private static CodexCategory EntryCategory(string id) => CodexPages.Entry(id)?.Category ?? CodexCategory.YouBuild;

        // ---- names and helpers ------------------------------------------------------------------

        private static string SectionName(CodexSection section)
        {
            // Any section not listed, including You, gets the 'You' name.
            switch (section)
            {
                case CodexSection.Bestiary: return Loc.T("Bestiary");
                case CodexSection.Arsenal: return Loc.T("Arsenal");
                case CodexSection.Daily: return Loc.T("Daily");
                default: return Loc.T("You");
            }
        }

        private static string CategoryName(CodexCategory category)
        {
            switch (category)
            {
                case CodexCategory.Enemies: return Loc.T("Enemies");
                case CodexCategory.Bosses: return Loc.T("Bosses");
                case CodexCategory.Elites: return Loc.T("Dark enemies");
                case CodexCategory.Skulls: return Loc.T("Skulls");
                case CodexCategory.Items: return Loc.T("Items");
                case CodexCategory.Essences: return Loc.T("Quintessences");
                case CodexCategory.Inscriptions: return Loc.T("Inscriptions");
                case CodexCategory.DarkAbilities: return Loc.T("Dark abilities");
                case CodexCategory.YouBuild: return Loc.T("Build");
                case CodexCategory.Runs: return Loc.T("Runs");
                case CodexCategory.Records: return Loc.T("Records");
                case CodexCategory.Achievements: return Loc.T("Achievements");
                case CodexCategory.Rewards: return Loc.T("Rewards");
                case CodexCategory.DailyToday: return Loc.T("Today");
                case CodexCategory.DailyMonth: return Loc.T("Month");
                // A category not listed shows its enum name untranslated.
                default: return category.ToString();
            }
        }

        private static string TierName(int tier)
        {
            // Tiers 1 to 3 have names; 0 and any other value read as Hidden.
            switch (tier)
            {
                case 1: return Loc.T("Known");
                case 2: return Loc.T("Learned");
                case 3: return Loc.T("Mastered");
                default: return Loc.T("Hidden");
            }
        }

        /// <summary>
        /// Null-safe: a null text gives an empty string.
        /// </summary>
        private static string Plain(string text) => Tags.Replace(text ?? "", "");

        /// <summary>
        /// For example, Cut("abcdef", 4) gives "abc…": length - 1 characters and the ellipsis.
        /// </summary>
        private static string Cut(string text, int length) => text.Length <= length ? text : text.Substring(0, length - 1) + "…";

        private static TMP_InputField SearchField(RectTransform parent, float x, float y, float w, float h)
        {
            Image back = UiKit.Image("Search", parent, new Color32(18, 12, 10, 255));
            UiKit.Place(back.rectTransform, x, y, w, h);
            // The text area is inset 8 units inside the background, and RectMask2D clips a long
            // query to it.
            RectTransform area = UiKit.Fill(UiKit.Rect("Text Area", back.transform), 8f);
            area.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI text = UiKit.Text("Text", area, "", 19f, TextAlignmentOptions.MidlineLeft, Paper);
            UiKit.Fill(text.rectTransform);
            // No wrapping keeps the query on one line inside the 38-unit field.
            text.enableWordWrapping = false;
            TextMeshProUGUI hint = UiKit.Text("Placeholder", area, Loc.T("Search by name…"), 19f, TextAlignmentOptions.MidlineLeft, UiKit.DimTextColor);
            UiKit.Fill(hint.rectTransform);
            hint.fontStyle = FontStyles.Italic;
            // The field is wired to the masked area, the text and the placeholder, and its font
            // and size match the text's.
            var field = back.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = text;
            field.placeholder = hint;
            field.fontAsset = text.font;
            field.pointSize = 19f;
            field.caretColor = Paper;
            return field;
        }
    }
}
