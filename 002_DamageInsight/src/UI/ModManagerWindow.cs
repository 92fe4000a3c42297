/*
 * Builds and runs an in-game mod browser: a left list of packages from the catalog, a right list
 * of installed mods, and a bottom bar of batch and restart actions, all on one overlay canvas.
 * Open creates a single persistent instance, and Show builds the canvas again whenever the
 * language version differs from the one it was built with. Interface events only set a dirty flag.
 * Update then redraws at most every 0.15 s, and also whenever ModService.Version moves, through
 * Draw, which repaints the header, the category chips and both lists. The lists reuse a growing
 * pool of row views. Row buttons lead to StoreAction, AskRemove and AskRestart, which confirm
 * through a single modal card that HandleBack closes before the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using DamageInsight.Daily;
using DamageInsight.History;
using DamageInsight.Lang;
using DamageInsight.Mods;
using DamageInsight.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DamageInsight.UI {
    /// <summary>
    /// The Thunderstore browser: everything Skul mods, the mods in your BepInEx/plugins,
    /// and install/update/remove/restart, without a mod manager.
    /// </summary>
    public sealed class ModManagerWindow : MonoBehaviour {
        /// <summary>
        /// True only when the instance exists, its canvas has been built, and that canvas is
        /// active. Close only deactivates the canvas, so the instance and its widgets survive
        /// between openings.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvas != null && _instance._canvas.gameObject.activeSelf;

        /// <summary>
        /// The first call creates the host object and component. Later calls reuse it, so the
        /// search text, category, sort order and installed filter carry over from one opening to
        /// the next.
        /// </summary>
        public static void Open() {
            if (_instance == null) {
                var go = new GameObject("DamageInsight_ModManager");
                // Keeps the host alive across scene loads, so the static _instance never points at
                // a destroyed component.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<ModManagerWindow>();
            }
            _instance.Show();
        }

        /// <summary>
        /// The window is measured in canvas units. The store panel spans x 20 to 1060 (20 +
        /// LeftWidth) and the installed panel spans 1076 to 1680, which leaves a 16 gap between
        /// them and a 20 margin on the right.
        /// </summary>
        private const float Width = 1700;
        private const float Height = 940;
        private const float LeftWidth = 1040;
        private const float RightWidth = 604;
        private const float Gap = 16f;
        /// <summary>
        /// Preferred heights of the pooled rows. MineRow also doubles as the top offset of the
        /// installed list frame in BuildMine.
        /// </summary>
        private const float StoreRow = 112f;
        private const float MineRow = 96f;
        private const string GreenHex = "#3DDC97";
        private const string DimHex = "#9C97C4";

        /// <summary>
        /// Shared palette. Action darkens these colours for chips that cannot be clicked, and it
        /// picks dark or light label text from their brightness.
        /// </summary>
        private static readonly Color Back = new Color32(20, 17, 39, 247);
        private static readonly Color Frame = new Color32(90, 80, 200, 255);
        private static readonly Color Panel = new Color32(28, 24, 56, 255);
        private static readonly Color PanelEdge = new Color32(52, 47, 102, 255);
        private static readonly Color Row = new Color32(37, 33, 74, 255);
        private static readonly Color RowHover = new Color32(48, 43, 94, 255);
        private static readonly Color Ink = new Color32(236, 234, 247, 255);
        private static readonly Color Dim = new Color32(156, 151, 196, 255);
        private static readonly Color Green = new Color32(61, 220, 151, 255);
        private static readonly Color Red = new Color32(229, 98, 106, 255);
        private static readonly Color Orange = new Color32(242, 169, 59, 255);
        private static readonly Color Blue = new Color32(74, 85, 200, 255);
        private static readonly Color Violet = new Color32(139, 107, 216, 255);

        /// <summary>
        /// The single window. Every static entry point goes through it.
        /// </summary>
        private static ModManagerWindow _instance;
        private Canvas _canvas;
        private RectTransform _window;
        private RectTransform _storeContent;
        private RectTransform _mineContent;
        private RectTransform _categoryHolder;
        private ScrollRect _storeScroll;
        private ScrollRect _mineScroll;
        private TextMeshProUGUI _subtitle;
        private TextMeshProUGUI _storeCount;
        private TextMeshProUGUI _storeAge;
        private TextMeshProUGUI _mineCount;
        private TextMeshProUGUI _status;
        private TextMeshProUGUI _storeEmpty;
        private Image _restartPill;
        private TextMeshProUGUI _restartPillText;
        private TMP_InputField _search;
        private UiKit.Chip _sortChip;
        private UiKit.Chip _restartChip;
        private readonly Dictionary<string, UiKit.Chip> _categoryChips = new Dictionary<string, UiKit.Chip>();
        private readonly Dictionary<MineFilter, UiKit.Chip> _mineChips = new Dictionary<MineFilter, UiKit.Chip>();
        private readonly List<StoreRowView> _storeRows = new List<StoreRowView>();
        private readonly List<MineRowView> _mineRows = new List<MineRowView>();
        private GameObject _card;
        /// <summary>
        /// Loc.Version at build time, with -1 meaning never built. Labels and measured chip widths
        /// are baked in at build time, so a language change forces Show to rebuild everything.
        /// </summary>
        private int _language = -1;
        /// <summary>
        /// ModService.Version as of the last Draw. Update compares the two, so changes made by
        /// background work also trigger a redraw.
        /// </summary>
        private int _drawn = -1;
        /// <summary>
        /// Set by any interface change that affects the lists. It starts true so the first Update
        /// after opening draws.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// The filter state that DrawStore passes to ThunderstoreCatalog.Filter. An empty category
        /// means "All".
        /// </summary>
        private string _query = "";
        private string _category = "";
        private ThunderstoreCatalog.Sort _sort;
        private MineFilter _mineFilter;
        /// <summary>
        /// Earliest unscaled time at which the next redraw may run.
        /// </summary>
        private float _nextDraw;

        /// <summary>
        /// Shows the window, rebuilding the canvas first when the language changed. It then forces
        /// a redraw, clears the selected UI element, rescans installed mods and asks for a fresh
        /// catalog list.
        /// </summary>
        private void Show() {
            // Destroying the canvas also destroys every row view and chip. Build clears the pools
            // that still reference them.
            if (_canvas != null && _language != Loc.Version) { Destroy(_canvas.gameObject); _canvas = null; }
            if (_canvas == null)
                Build();
            _canvas.gameObject.SetActive(true);
            _dirty = true;
            // Drops whatever element held selection before the window opened, so that element no
            // longer keeps focus while the manager is shown.
            EventSystem.current?.SetSelectedGameObject(null);
            ModService.Rescan();
            ModService.Instance?.RefreshList();
            MenuSounds.Play(MenuSounds.Kind.Select);
        }

        /// <summary>
        /// The card is destroyed, not just hidden with the canvas, so it cannot reappear on the
        /// next opening. Deactivating the search field stops typed keys going into it while the
        /// window is closed.
        /// </summary>
        private void Close() {
            CloseCard();
            if (_canvas != null) _canvas.gameObject.SetActive(false);
            if (_search != null) _search.DeactivateInputField();
            MenuSounds.Play(MenuSounds.Kind.Close);
        }

        /// <summary>Back closes the open card first, then the manager itself.</summary>
        internal static bool HandleBack() {
            if (!IsOpen) return false;
            if (_instance._card != null) _instance.CloseCard();
            else _instance.Close();
            return true;
        }

        /// <summary>
        /// Redraws when something changed, at most once every 0.15 s of unscaled time, so it also
        /// works while game time is paused. For example, keys typed 0.05 s after a draw set _dirty
        /// again and are drawn together once the 0.15 s have passed.
        /// </summary>
        private void Update() {
            if (!IsOpen)
                return;
            // A download that finishes in the background changes rows without anyone asking.
            if (_dirty || _drawn != ModService.Version)
                if (Time.unscaledTime >= _nextDraw) {
                    // Flags and the throttle are updated before Draw runs. If Draw throws, the
                    // next attempt still waits for a new change instead of repeating every frame.
                    _dirty = false;
                    _drawn = ModService.Version;
                    _nextDraw = Time.unscaledTime + 0.15f;
                    Guard.Run("Mod manager", Draw);
                }
        }

        /// <summary>
        /// Creates every widget once. The per-state content (texts, rows, category chips) is filled
        /// in later by Draw.
        /// </summary>
        private void Build() {
            _language = Loc.Version;
            // The pools and chip maps may still reference widgets from a canvas destroyed in Show,
            // so they are emptied before anything new is added.
            _storeRows.Clear();
            _mineRows.Clear();
            _categoryChips.Clear();
            _mineChips.Clear();

            // The raycaster lets the overlay's buttons, rows and input field receive pointer
            // events.
            _canvas = UiKit.OverlayCanvas("DamageInsight_ModManager", 2150);
            _canvas.gameObject.AddComponent<GraphicRaycaster>();
            // Without an EventSystem no UI input would reach the window, so a persistent one is
            // created when the scene has none.
            if (EventSystem.current == null) {
                var es = new GameObject("DamageInsight_EventSystem");
                DontDestroyOnLoad(es);
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }

            // A translucent full-screen layer behind the window that darkens the game.
            UiKit.Fill(UiKit.Image("Shade", _canvas.transform, new Color(0f, 0f, 0f, 0.72f)).rectTransform);
            var winBg = UiKit.Image("Window", _canvas.transform, Back);
            _window = winBg.rectTransform;
            // Centre anchors and pivot keep the window in the middle of the screen. sizeDelta is
            // then its absolute size.
            _window.anchorMin = _window.anchorMax = _window.pivot = new Vector2(0.5f, 0.5f);
            _window.sizeDelta = new Vector2(Width, Height);
            Outline(winBg, Frame, 2.5f);

            var icon = UiKit.Image("Icon", _window, Color.white, PixelIcons.Get("chest"));
            icon.preserveAspect = true;
            UiKit.Place(icon.rectTransform, 24f, Gap, 48, 48);
            UiKit.Place(Text(_window, "<b>" + Loc.T("Mods") + "</b>", 34f, Ink, TextAlignmentOptions.TopLeft).rectTransform, 84f, 12f, 400f, 44f);
            _subtitle = Text(_window, "", 15f, Dim, TextAlignmentOptions.TopLeft);
            UiKit.Place(_subtitle.rectTransform, 86f, 52f, 1000f, 22f);

            // A clickable pill in the header. Draw shows it only when a restart is needed, and
            // clicking it goes through the same AskRestart confirmation as the bottom button.
            _restartPill = UiKit.Image("Restart pill", _window, Orange);
            UiKit.Place(_restartPill.rectTransform, 1348f, 22f, 260f, 36f);
            _restartPillText = Text(_restartPill.transform, Loc.T("Restart needed"), 17f, new Color32(38, 24, 6, 255), TextAlignmentOptions.Center);
            UiKit.Fill(_restartPillText.rectTransform);
            var pillButton = _restartPill.gameObject.AddComponent<Button>();
            // No transition, so the pill keeps its orange colour when hovered or pressed.
            pillButton.transition = Selectable.Transition.None;
            pillButton.onClick.AddListener(AskRestart);

            // The header close button spans x 1620 to 1676, inside the 1700-wide window.
            // SetOn(true) shows it in its red colour.
            var close = new UiKit.Chip(_window, "X", 1620f, 22f, 56f, Close, Red);
            close.Background.rectTransform.sizeDelta = new Vector2(56f, 36f);
            // Close plays its own close sound, so the chip's click sound is switched off.
            close.ClickSound = false;
            close.SetOn(true);

            // Both panels run from y 84 to 844, which leaves room for the bottom bar at 864.
            BuildStore(PanelAt("Thunderstore", 20f, 84f, LeftWidth, 760f));
            BuildMine(PanelAt("Installed", 1076f, 84f, RightWidth, 760f));
            BuildBottom();
        }

        /// <summary>
        /// A panel image placed in the window with a thin outline. Returns its RectTransform as the
        /// parent for the panel's content.
        /// </summary>
        private RectTransform PanelAt(string name, float x, float y, float w, float h) {
            var panel = UiKit.Image(name, _window, Panel);
            UiKit.Place(panel.rectTransform, x, y, w, h);
            Outline(panel, PanelEdge, 1.5f);
            return panel.rectTransform;
        }

        /// <summary>
        /// Lays out the store panel: a title with the count next to it, the list age and a refresh
        /// button, the search field and sort chip, a category chip row, and the scrolling list with
        /// its empty-state label.
        /// </summary>
        private void BuildStore(RectTransform panel) {
            float width = LeftWidth;
            var title = Text(panel, "Thunderstore", 24f, Ink, TextAlignmentOptions.TopLeft);
            UiKit.Place(title.rectTransform, Gap, 8f, 300f, 38f);
            NoWrap(title);
            // The title is measured so the count label starts 14 units after the end of the title
            // text.
            float titleWidth = title.GetPreferredValues(title.text).x;
            // The count uses Gap (16) as its font size.
            _storeCount = Text(panel, "", Gap, Dim, TextAlignmentOptions.TopLeft);
            UiKit.Place(_storeCount.rectTransform, Gap + titleWidth + 14f, Gap, 300f, 26f);
            _storeAge = Text(panel, "", 14f, Dim, TextAlignmentOptions.TopRight);
            // refreshX is 1040 - 16 - 110 = 914. The right-aligned age label ends 10 units before
            // it, at 904, and starts at 484.
            float refreshX = width - Gap - 110f;
            UiKit.Place(_storeAge.rectTransform, refreshX - 10f - 420f, Gap, 420f, 24f);
            // Passes true to RefreshList, unlike the plain call in Show.
            new UiKit.Chip(panel, Loc.T("Refresh"), refreshX, 12f, 110f, () => ModService.Instance?.RefreshList(true), null).SetOn(false);

            _search = SearchField(panel, Gap, 50f, 640f, 38f);
            // A null value becomes an empty query. Setting the normalized position to 1 scrolls
            // the list back to the top, so new results start from the first match.
            _search.onValueChanged.AddListener(v => { _query = v ?? ""; _dirty = true; _storeScroll.verticalNormalizedPosition = 1f; });

            // The chip is sized for the widest label of all sort values plus 20, so cycling
            // through the sorts never needs a resize.
            float sortWidth = Enum.GetValues(typeof(ThunderstoreCatalog.Sort)).Cast<ThunderstoreCatalog.Sort>().Max(s => UiKit.ChipWidth(SortLabel(s))) + 20f;
            _sortChip = new UiKit.Chip(panel, SortLabel(_sort), width - Gap - sortWidth, 55f, sortWidth, () => {
                // Steps to the next Sort value and wraps with modulo. This requires the enum
                // values to be 0 to n-1; with four values, value 3 wraps back to 0.
                _sort = (ThunderstoreCatalog.Sort)(((int)_sort + 1) % Enum.GetValues(typeof(ThunderstoreCatalog.Sort)).Length);
                _sortChip.Label.text = SortLabel(_sort); _dirty = true; _storeScroll.verticalNormalizedPosition = 1f;
            }, Blue);
            _sortChip.SetOn(true);

            // Empty here. DrawCategories fills it once the package list is known.
            _categoryHolder = UiKit.Rect("Categories", panel);
            UiKit.Place(_categoryHolder, Gap, 100f, width - 32f, 30f);

            // The list frame runs from y 138 to 748, inside the 760-high panel.
            var listFrame = UiKit.Place(UiKit.Image("List", panel, new Color(0f, 0f, 0f, 0.18f)).rectTransform, 12f, 138f, width - 24f, 610f);
            _storeContent = ScrollList(listFrame, out _storeScroll);

            // Laid over the list frame with a 40 inset. It only has text when no rows are shown.
            _storeEmpty = Text(listFrame, "", 20f, Dim, TextAlignmentOptions.Center);
            UiKit.Fill(_storeEmpty.rectTransform, 40f);
        }

        /// <summary>
        /// Lays out the installed panel: a title, the on/off count, one filter chip per MineFilter
        /// value, and the scrolling list.
        /// </summary>
        private void BuildMine(RectTransform panel) {
            float width = RightWidth;
            UiKit.Place(Text(panel, Loc.T("Your mods"), 24f, Ink, TextAlignmentOptions.TopLeft).rectTransform, Gap, 10f, 300f, 32f);
            _mineCount = Text(panel, "", Gap, Dim, TextAlignmentOptions.TopRight);
            UiKit.Place(_mineCount.rectTransform, width - Gap - 260f, 15f, 260f, 26f);
            float x = Gap;
            // One chip per enum value, placed left to right with a 6-unit gap. Each lambda
            // captures its own filter, because the foreach variable is fresh on every iteration.
            foreach (MineFilter filter in Enum.GetValues(typeof(MineFilter))) {
                string label = filter == MineFilter.Enabled ? Loc.T("Enabled") : filter == MineFilter.Disabled ? Loc.T("Disabled") : Loc.T("All");
                float w = UiKit.ChipWidth(label);
                var chip = new UiKit.Chip(panel, label, x, 55f, w, () => {
                    _mineFilter = filter;
                    // Clicking one chip lights it and turns off the others, so exactly one filter
                    // chip appears on.
                    foreach (KeyValuePair<MineFilter, UiKit.Chip> c in _mineChips)
                        c.Value.SetOn(c.Key == _mineFilter);
                    _dirty = true;
                });
                chip.SetOn(filter == _mineFilter);
                _mineChips[filter] = chip;
                x += w + 6f;
            }
            // Reuses MineRow (96) as the top offset. With a height of 652 the frame ends at 748,
            // level with the store list.
            var listFrame = UiKit.Place(UiKit.Image("List", panel, new Color(0f, 0f, 0f, 0.18f)).rectTransform, 12f, MineRow, width - 24f, 652f);
            _mineContent = ScrollList(listFrame, out _mineScroll);
        }

        /// <summary>
        /// Builds the bottom bar. Batch buttons go on the left, the status text in the middle, and
        /// Close, Restart and the folder button are packed right to left from x 1680.
        /// </summary>
        private void BuildBottom() {
            const float row = 864f;
            const float h = 40f;
            // the batch buttons only where mods can be changed from here
            float x = 20f;
            (string name, bool on)[] batch = ModService.CanChange
                ? new[] { (name: Loc.T("Turn all on"), on: true), (name: Loc.T("Turn all off"), on: false) }
                : new (string name, bool on)[0];
            // When mods cannot be changed here the array is empty, so no batch buttons are made
            // and the status starts at x 32.
            foreach ((string name, bool on) in batch) {
                float width = UiKit.ChipWidth(name) + 24f;
                // Each lambda captures its own on flag, so the first chip turns every mod on and
                // the second turns every mod off.
                new UiKit.Chip(_window, name, x, row + 8f, width, () => SetAll(on)).Background.rectTransform.sizeDelta = new Vector2(width, h);
                x += width + 8f;
            }
            _status = Text(_window, "", Gap, Dim, TextAlignmentOptions.TopLeft);
            UiKit.Place(_status.rectTransform, x + 12f, row + 14f, 700f, 28f);
            // one line inside its slot, so a long status cannot run over the buttons
            _status.enableWordWrapping = false;
            _status.overflowMode = TextOverflowModes.Ellipsis;

            // Buttons are packed leftward from cx. The restart chip is created in every case but
            // is hidden when mods cannot be changed, and only then is cx left unmoved, so the
            // folder button sits right next to Close.
            float cx = 1680f;
            string close = Loc.T("Close");
            float cw = UiKit.ChipWidth(close) + 30f;
            var right = new UiKit.Chip(_window, close, cx - cw, row + 8f, cw, Close);
            right.Background.rectTransform.sizeDelta = new Vector2(cw, h);
            right.ClickSound = false;
            cx -= cw + 8f;
            string restart = Loc.T("Restart game");
            float rw = UiKit.ChipWidth(restart) + 40f;
            _restartChip = new UiKit.Chip(_window, restart, cx - rw, row + 8f, rw, AskRestart, Orange);
            _restartChip.Background.rectTransform.sizeDelta = new Vector2(rw, h);
            _restartChip.Background.gameObject.SetActive(ModService.CanChange);
            if (ModService.CanChange)
                cx -= rw + 8f;
            string open = Loc.T("Open mods folder");
            float ow = UiKit.ChipWidth(open) + 24f;
            new UiKit.Chip(_window, open, cx - ow, row + 8f, ow, ModService.OpenPluginsFolder).Background.rectTransform.sizeDelta = new Vector2(ow, h);
            // the status has to stay out of the button band
            float statusRight = cx - ow;
            // Stretches the status from its left edge to Gap before the folder button. For
            // example, with no batch buttons the status starts at 32 and ends 16 units left of
            // that button.
            _status.rectTransform.sizeDelta = new Vector2(statusRight - Gap - (x + 12f), 28f);
        }

        /// <summary>
        /// Repaints everything that depends on ModService state, then redraws the category chips
        /// and both lists in that order.
        /// </summary>
        private void Draw() {
            string manager = ModService.Manager;
            // Picks one of four explanations: changes only through an external manager; a manager
            // whose list keeps our changes; a manager whose list does not (shown in orange as a
            // warning); or no manager at all.
            _subtitle.text = !ModService.CanChange
                ? Loc.T("Thunderstore's Skul mods and yours. Install, update and turn mods on or off with your mod manager (r2modman, Gale).")
                : manager != null && ModService.ManagerListKept
                    ? Loc.F("The game runs from your {0} profile: what you change here goes into {0}'s mod list too.", manager)
                    : manager != null
                        ? "<color=#F2A93B>" + Loc.F("The game runs from a {0} profile: installs from here go past {0}'s own list.", manager) + "</color>"
                        : Loc.T("Thunderstore's Skul mods, installed into BepInEx/plugins the way mod managers do. Changes need a restart of the game.");

            // Restart indicators only appear where mods can be changed from the game.
            bool restart = ModService.CanChange && ModService.AnyRestartNeeded;
            _restartPill.gameObject.SetActive(restart);
            _restartChip.SetOn(restart);
            // The service's own status wins while busy or non-empty. Otherwise the daily-run note
            // shows if daily runs are enabled, else nothing.
            _status.text = ModService.Busy || ModService.Status.Length > 0
                ? ModService.Status
                : DailyService.Enabled ? Loc.T("Daily runs only count without other mods.") : "";

            DrawCategories();
            DrawStore();
            DrawMine();
        }

        /// <summary>
        /// Builds the category chips from the packages and rebuilds them only when their count
        /// changes. Otherwise it just re-lights the chip for the current category.
        /// </summary>
        private void DrawCategories() {
            RectTransform holder = _categoryHolder;
            // While chips exist but the package list is empty, the old chips are kept instead of
            // collapsing to a lone "All".
            if (holder == null || (_categoryChips.Count > 0 && ModService.Packages.Count == 0))
                return;
            List<string> cats = ThunderstoreCatalog.Categories(ModService.Packages);
            // "All" is the extra chip, so one more chip than categories means the row is already
            // built.
            if (_categoryChips.Count == cats.Count + 1) {
                foreach (KeyValuePair<string, UiKit.Chip> c in _categoryChips)
                    c.Value.SetOn(c.Key == _category);
                return;
            }
            // Destroy is deferred to the end of the frame. The map is cleared right away, so new
            // chips never mix with old entries.
            foreach (Transform child in holder)
                Destroy(child.gameObject);
            _categoryChips.Clear();
            float x = 0f;
            // The empty string is the key of the "All" chip and matches the initial empty
            // _category.
            foreach (string category in (new[] { "" }).Concat(cats)) {
                string label = category.Length == 0 ? Loc.T("All") : CategoryLabel(category);
                float width = UiKit.ChipWidth(label);
                string chosen = category;
                var chip = new UiKit.Chip(holder, label, x, 0f, width, () => {
                    _category = chosen; _dirty = true; _storeScroll.verticalNormalizedPosition = 1f;
                }, Green);
                chip.SetOn(category == _category);
                _categoryChips[category] = chip;
                x += width + 6f;
            }
        }

        /// <summary>
        /// Filters and sorts the catalog, updates the header labels and the empty-state message,
        /// then paints one pooled row per shown package.
        /// </summary>
        private void DrawStore() {
            List<Package> shown = ThunderstoreCatalog.Filter(ModService.Packages, _query, _category, _sort);
            // Stays blank until any packages have loaded, so a failed or pending fetch never shows
            // "0 mods".
            _storeCount.text = ModService.Packages.Count == 0 ? "" : Loc.P("{0} mod", "{0} mods", shown.Count);
            // The default DateTime means the list was never fetched, so the age label stays empty.
            _storeAge.text = ModService.ListLoading
                ? Loc.T("Asking Thunderstore…")
                : ModService.ListFetched == default(DateTime) ? "" : Loc.F("List from {0}", RunPages.Date(ModService.ListFetched));
            // Checked in order: rows shown, still loading, nothing loaded at all, and only then
            // "no match" for a search or category that filters everything out.
            _storeEmpty.text = shown.Count > 0 ? ""
                : ModService.ListLoading ? Loc.T("Asking Thunderstore…")
                : ModService.Packages.Count == 0 ? Loc.T("Thunderstore didn't answer. Are you online?")
                : Loc.T("No mod matches.");

            // The pool only grows. When the filter shrinks from 40 matches to 3, rows 4 to 40 are
            // deactivated and kept for reuse.
            while (_storeRows.Count < shown.Count)
                _storeRows.Add(NewStoreRow());
            for (int i = 0; i < _storeRows.Count; i++) {
                StoreRowView row = _storeRows[i];
                row.Root.SetActive(i < shown.Count);
                if (i < shown.Count)
                    PaintStoreRow(row, shown[i]);
            }
        }

        /// <summary>
        /// Fills a pooled store row from a package's latest version and picks the action chip's
        /// label, colour and clickability from the install state.
        /// </summary>
        private void PaintStoreRow(StoreRowView row, Package p) {
            row.Package = p;
            PackageVersion v = p.Latest;
            Sprite icon = ModService.IconOf(p.FullName, v.Icon);
            row.Icon.sprite = icon ?? PixelIcons.Get("chest");
            // With no downloaded icon, the chest placeholder is drawn at 25% opacity.
            row.Icon.color = icon == null ? new Color(1f, 1f, 1f, 0.25f) : Color.white;
            row.Title.text = p.Title + "  <size=70%><color=#9C97C4>v" + v.Version + "</color></size>";
            row.By.text = Loc.F("by {0}", "<color=#3DDC97>" + p.Owner + "</color>");
            string category = string.Join(" · ", p.Categories.Select(CategoryLabel));
            row.Tag.gameObject.SetActive(category.Length > 0);
            if (category.Length > 0) {
                row.TagText.text = category;
                // The tag follows the owner text, using its measured width capped at the label's
                // own width. For example, a 180-wide name puts the tag at x 116 + 180 + 12 = 308.
                float nameWidth = Mathf.Min(row.By.GetPreferredValues(row.By.text).x, row.By.rectTransform.sizeDelta.x);
                float width = row.TagText.GetPreferredValues(category).x + Gap;
                UiKit.Place(row.Tag.rectTransform, 116f + nameWidth + 12f, 42f, width, 20f);
            }
            row.Text.text = v.Description;
            row.Downloads.text = RunPages.Short(p.Downloads);
            row.Likes.text = p.Rating.ToString(CultureInfo.InvariantCulture);
            row.Age.text = Ago(p.Updated);

            // A fixed full name, compared case-insensitively, marks this mod's own package. It
            // gets the "This mod" and self-update handling.
            bool self = p.FullName.Equals("MideTro-SkulInsight_QoL", StringComparison.OrdinalIgnoreCase);
            string installed = ModService.InstalledVersion(p);
            // the BepInEx.* packages are the loader itself: nothing to install or update from here
            if (ThunderstoreCatalog.IsLoader(p.FullName)) {
                Action(row.Action, Loc.T("Mod loader"), PanelEdge, false);
            }
            else if (!ModService.CanChange) {
                // the mod manager decides what the game loads; the button only shows the details
                Action(row.Action, self ? Loc.T("This mod") : installed != null ? Loc.T("Installed") : Loc.T("Thunderstore page"),
                    self ? Violet : installed != null ? (ModService.UpdateAvailable(p) ? Orange : PanelEdge) : Blue, true);
            }
            else if (self && ModService.SelfUpdated != null)
                // the game runs the old file until it is restarted
                Action(row.Action, Loc.T("Restart needed"), Orange, false);
            else if (self) {
                // For this mod's own package, the chip is clickable only while an update exists
                // and no self-update is already running.
                Action(row.Action, ModService.UpdateAvailable(p) ? Loc.T("Update") : Loc.T("This mod"),
                    ModService.UpdateAvailable(p) ? Green : Violet, ModService.UpdateAvailable(p) && !ModService.SelfUpdating);
            }
            else if (installed != null) {
                // Installed packages can only be updated. The chip locks while the service is
                // busy.
                Action(row.Action, ModService.UpdateAvailable(p) ? Loc.T("Update") : Loc.T("Installed"),
                    ModService.UpdateAvailable(p) ? Orange : PanelEdge, ModService.UpdateAvailable(p) && !ModService.Busy);
            }
            else {
                Action(row.Action, Loc.T("Install"), Green, !ModService.Busy);
            }
        }

        /// <summary>
        /// Disabled chips get their colour scaled to 75% brightness at 0.9 alpha. Clickable chips
        /// with bright colours get dark text: Green gives 0.3·0.24 + 0.59·0.86 + 0.11·0.59 ≈ 0.65
        /// &gt; 0.5, so dark text, while Blue gives ≈ 0.37, so Ink.
        /// </summary>
        private static void Action(UiKit.Chip chip, string label, Color color, bool clickable) {
            chip.Label.text = label;
            chip.SetColor(clickable ? color : color * new Color(0.75f, 0.75f, 0.75f, 0.9f),
                clickable && color.r * 0.3f + color.g * 0.59f + color.b * 0.11f > 0.5f ? new Color32(18, 16, 34, 255) : Ink);
            chip.Background.GetComponent<Button>().interactable = clickable;
        }

        /// <summary>
        /// Lists installed mods under the current filter. The "Enabled" filter excludes removed
        /// mods, which the "Disabled" filter includes.
        /// </summary>
        private void DrawMine() {
            List<InstalledMod> mods = ModService.Installed
                .Where(m => _mineFilter == MineFilter.Enabled ? m.Enabled && !m.Removed
                    : _mineFilter == MineFilter.Disabled ? !m.Enabled || m.Removed
                    : true)
                .OrderByDescending(ModService.IsThisMod).ThenBy(m => m.Removed).ThenBy(m => m.Title, StringComparer.OrdinalIgnoreCase).ToList();
            // The count covers every installed mod regardless of filter, and removed mods count as
            // off.
            int on = ModService.Installed.Count(m => m.Enabled && !m.Removed);
            _mineCount.text = Loc.F("{0} on · {1} off", on, ModService.Installed.Count - on);

            while (_mineRows.Count < mods.Count)
                _mineRows.Add(NewMineRow());
            for (int i = 0; i < _mineRows.Count; i++) {
                MineRowView row = _mineRows[i];
                row.Root.SetActive(i < mods.Count);
                if (i < mods.Count)
                    PaintMineRow(row, mods[i]);
            }
        }

        /// <summary>
        /// Fills a pooled installed row: icon, version, title, owner, a state badge, and which of
        /// Update, Toggle and Remove are visible and clickable.
        /// </summary>
        private void PaintMineRow(MineRowView row, InstalledMod mod) {
            row.Mod = mod;
            Package store = ModService.PackageOf(mod);
            bool self = ModService.IsThisMod(mod);
            // An icon.png in the mod's folder is offered to IconOf only when the folder is known.
            string iconFile = mod.Folder.Length > 0 ? Path.Combine(mod.Folder, "icon.png") : null;
            Sprite icon = ModService.IconOf(store?.FullName ?? mod.Id, store?.Latest.Icon, iconFile);
            row.Icon.sprite = icon ?? PixelIcons.Get("chest");
            // Mods that are off or removed get their icon at 45% opacity.
            row.Icon.color = icon == null ? new Color(1f, 1f, 1f, 0.25f) : mod.Enabled && !mod.Removed ? Color.white : new Color(1f, 1f, 1f, 0.45f);
            // Prefers the recorded version, then the first loaded plugin's metadata version. Empty
            // leaves out the version suffix.
            string version = mod.Version.Length > 0 ? mod.Version : ModService.PluginsOf(mod).Select(p => p.Metadata.Version.ToString()).FirstOrDefault() ?? "";
            string title = self ? "SkulInsight QoL" : store?.Title ?? mod.Title;
            row.Title.text = title + (version.Length > 0 ? "  <size=75%><color=#9C97C4>v" + version + "</color></size>" : "");
            row.Title.color = mod.Enabled && !mod.Removed ? Ink : Dim;
            List<BepInEx.PluginInfo> plugins = ModService.PluginsOf(mod);
            string by = store?.Owner ?? mod.Owner;
            // With no owner the mod is labelled as added by hand. A plugin count is added only
            // when the mod contains more than one plugin.
            row.By.text = (by.Length > 0 ? Loc.F("by {0}", "<color=#3DDC97>" + by + "</color>") : Loc.T("added by hand"))
                + (plugins.Count > 1 ? "  <color=#9C97C4>· " + Loc.P("{0} plugin", "{0} plugins", plugins.Count) + "</color>" : "");

            bool needs = ModService.NeedsRestart(mod);
            (string text, Color color) state = mod.Removed ? (Loc.T("Removed: restart needed"), Orange)
                : self && ModService.SelfUpdated != null ? (Loc.F("Updated to {0}: restart needed", ModService.SelfUpdated), Orange)
                : self ? (Loc.T("This mod"), Violet)
                : needs && mod.Enabled ? (Loc.T("On: restart needed"), Orange)
                : needs ? (Loc.T("Off: restart needed"), Orange)
                : mod.Enabled ? (Loc.T("Enabled"), Green) : (Loc.T("Disabled"), Red);
            row.BadgeText.text = state.text;
            row.Badge.color = state.color;
            // The badge width follows its text plus 24 units of padding.
            float badgeWidth = row.BadgeText.GetPreferredValues(row.BadgeText.text).x + 24f;
            row.Badge.rectTransform.sizeDelta = new Vector2(badgeWidth, 24f);

            // installed mods belong to the manager that keeps them; the buttons only act
            // where mods can be changed from the game
            bool act = ModService.CanChange && !self && !mod.Removed && !ModService.Busy;
            // Turning on or off needs DLLs to rename, so mods without them get no toggle.
            row.Toggle.Background.gameObject.SetActive(ModService.CanChange && !self && !mod.Removed && mod.HasDlls);
            row.Remove.Background.gameObject.SetActive(ModService.CanChange && !self && !mod.Removed);
            Action(row.Toggle, mod.Enabled ? Loc.T("Turn off") : Loc.T("Turn on"), mod.Enabled ? PanelEdge : Green, act);
            Action(row.Remove, Loc.T("Remove"), Red, act);

            // Update appears only for a mod matched to a catalog package that has a newer version,
            // and never for this mod, whose update runs from the store list.
            bool update = ModService.CanChange && store != null && !self && ModService.UpdateAvailable(store);
            row.Update.Background.gameObject.SetActive(update && !mod.Removed);
            Action(row.Update, Loc.T("Update"), Orange, update && !ModService.Busy);
        }

        // ------------------------------------------------------------------ rows

        private StoreRowView NewStoreRow() {
            const float width = LeftWidth - 44f;
            const float right = width - 12f;
            var bg = UiKit.Image("Package", _storeContent, Row);
            bg.gameObject.AddComponent<LayoutElement>().preferredHeight = StoreRow;
            var row = new StoreRowView { Root = bg.gameObject };
            Transform root = bg.transform;
            row.Icon = IconFrame(root, 12f, 12f, 88f);
            row.Title = Text(root, "", 22f, Ink, TextAlignmentOptions.TopLeft);
            UiKit.Place(row.Title.rectTransform, 116f, 8f, width - 116f - 350f, 32f);
            NoWrap(row.Title);
            row.By = Text(root, "", 15f, Dim, TextAlignmentOptions.TopLeft);
            UiKit.Place(row.By.rectTransform, 116f, 40f, width - 116f - 520f, 26f);
            NoWrap(row.By);
            row.Tag = UiKit.Image("Tag", root, PanelEdge);
            // The tag ignores raycasts, so clicks on it fall through to the row's details button.
            row.Tag.raycastTarget = false;
            row.TagText = Text(row.Tag.transform, "", 13f, Ink, TextAlignmentOptions.Center);
            UiKit.Fill(row.TagText.rectTransform);
            NoWrap(row.TagText);
            row.Text = Text(root, "", 15f, new Color32(200, 196, 228, 255), TextAlignmentOptions.TopLeft);
            UiKit.Place(row.Text.rectTransform, 116f, 62f, width - 116f - 200f, 44f);
            row.Text.overflowMode = TextOverflowModes.Ellipsis;
            float statsX = width - 340f;
            row.Downloads = Stat(root, "download", statsX, 12f, 70f);
            row.Likes = Stat(root, "thumb", statsX + 100f, 12f, 50f);
            row.Age = Stat(root, "hourglass", statsX + 176f, 12f, 140f);
            // Reads row.Package at click time, so a reused row always acts on the package it
            // currently shows.
            row.Action = new UiKit.Chip(root, "", right - 170f, 64f, 170f, () => StoreAction(row.Package), null);
            row.Action.Background.rectTransform.sizeDelta = new Vector2(170f, 36f);
            row.Action.Label.fontSize = 17f;
            // The whole row is a button that opens the details card. Navigation is off so keyboard
            // or pad navigation does not land on rows.
            var click = bg.gameObject.AddComponent<Button>();
            click.transition = Selectable.Transition.None;
            click.navigation = new Navigation { mode = Navigation.Mode.None };
            click.onClick.AddListener(() => ShowDetails(row.Package));
            UiKit.OnHover(bg.gameObject, on => bg.color = on ? RowHover : Row);
            return row;
        }

        /// <summary>
        /// Builds one installed row, 560 wide. Its three 124 × 26 chips are stacked at x 424 and y
        /// 6, 34 and 62.
        /// </summary>
        private MineRowView NewMineRow() {
            const float width = RightWidth - 44f;
            var bg = UiKit.Image("Mod", _mineContent, Row);
            bg.gameObject.AddComponent<LayoutElement>().preferredHeight = MineRow;
            var row = new MineRowView { Root = bg.gameObject };
            Transform root = bg.transform;
            row.Icon = IconFrame(root, 12f, 12f, 72f);
            row.Title = Text(root, "", 20f, Ink, TextAlignmentOptions.TopLeft);
            UiKit.Place(row.Title.rectTransform, 98f, 6f, width - 98f - 140f, 32f);
            NoWrap(row.Title);
            row.By = Text(root, "", 14f, Dim, TextAlignmentOptions.TopLeft);
            UiKit.Place(row.By.rectTransform, 98f, 34f, width - 98f - 140f, 26f);
            NoWrap(row.By);
            row.Badge = UiKit.Image("Badge", root, Green);
            UiKit.Place(row.Badge.rectTransform, 98f, 62f, 120f, 24f);
            row.BadgeText = Text(row.Badge.transform, "", 13f, new Color32(18, 16, 34, 255), TextAlignmentOptions.Center);
            UiKit.Fill(row.BadgeText.rectTransform);
            NoWrap(row.BadgeText);
            // Looks the package up again at click time and does nothing if the mod is not on the
            // catalog list.
            row.Update = new UiKit.Chip(root, "", width - 12f - 124f, 6f, 124f, () => { Package p = ModService.PackageOf(row.Mod); if (p != null) StoreAction(p); });
            // Flips the enabled state of whichever mod the row shows at the moment of the click.
            row.Toggle = new UiKit.Chip(root, "", width - 12f - 124f, 34f, 124f, () => { if (row.Mod != null) ModService.SetEnabled(row.Mod, !row.Mod.Enabled); });
            row.Remove = new UiKit.Chip(root, "", width - 12f - 124f, 62f, 124f, () => AskRemove(row.Mod));
            foreach (UiKit.Chip chip in new[] { row.Update, row.Toggle, row.Remove }) {
                chip.Label.fontSize = 14f;
                chip.Background.rectTransform.sizeDelta = new Vector2(124f, 26f);
            }
            UiKit.OnHover(bg.gameObject, on => bg.color = on ? RowHover : Row);
            return row;
        }

        /// <summary>
        /// Builds a dark outlined square with the icon inset by 2 and returns the inner image, so
        /// callers only set its sprite. Neither part takes raycasts, so clicks reach the row.
        /// </summary>
        private static Image IconFrame(Transform parent, float x, float y, float size) {
            var frame = UiKit.Image("Icon frame", parent, new Color32(15, 12, 34, 255));
            UiKit.Place(frame.rectTransform, x, y, size, size);
            frame.raycastTarget = false;
            Outline(frame, PanelEdge, 1.5f);
            var image = UiKit.Image("Icon", frame.transform, Color.white);
            image.preserveAspect = true;
            image.raycastTarget = false;
            UiKit.Fill(image.rectTransform, 2f);
            return image;
        }

        /// <summary>
        /// A small grey pixel icon, nudged down 3 to line up with the text, and a label 24 units to
        /// its right. Returns the label for the row to fill.
        /// </summary>
        private static TextMeshProUGUI Stat(Transform parent, string pixel, float x, float y, float width) {
            Image icon = UiKit.Image("Stat icon", parent, Dim, PixelIcons.Get(pixel));
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            UiKit.Place(icon.rectTransform, x, y + 3f, 18f, 18f);
            TextMeshProUGUI label = Text(parent, "", 15f, Dim, TextAlignmentOptions.TopLeft);
            UiKit.Place(label.rectTransform, x + 24f, y, width, 24f);
            NoWrap(label);
            return label;
        }

        // ------------------------------------------------------------------ actions

        private void StoreAction(Package package) {
            if (package == null || ModService.Busy)
                return;
            if (!ModService.CanChange) {
                ShowDetails(package);
                return;
            }
            if (package.FullName.Equals("MideTro-SkulInsight_QoL", StringComparison.OrdinalIgnoreCase)) {
                // WhyNoSelfUpdate returns null when a self-update is allowed. Otherwise its text
                // becomes the card body.
                if (ModService.WhyNoSelfUpdate() == null)
                    ModService.Instance?.UpdateSelfNow();
                else
                    ShowCard("SkulInsight QoL", ModService.WhyNoSelfUpdate(),
                        null, (Loc.T("Thunderstore page"), Blue, () => Application.OpenURL(package.Url)), (Loc.T("Close"), PanelEdge, CloseCard));
                return;
            }
            if (ThunderstoreCatalog.IsLoader(package.FullName))
                return;
            List<string> missing = new List<string>();
            // Fills missing with dependencies that are not on the list. The requested package
            // comes last in the returned order, so order.Count ≤ 1 means nothing else comes along.
            List<Package> order = ModService.InstallOrder(package, missing);
            bool update = ModService.InstalledVersion(package) != null;
            // behind a manager's profile that does not keep our changes, always ask first
            bool profileEcho = ModService.Manager != null && !ModService.ManagerListKept;
            // Installs at once only with no extra dependencies, nothing missing and no profile
            // warning. Every other case asks first.
            if (order.Count <= 1 && missing.Count == 0 && !profileEcho) {
                ModService.Instance?.Install(package);
                return;
            }
            var body = new StringBuilder();
            if (profileEcho)
                body.Append("<color=#F2A93B>" + Loc.F("The game runs from a {0} profile: installs from here go past {0}'s own list.", ModService.Manager) + "</color>").Append("\n\n");
            // Everything but the last entry, the package itself, is listed as coming along. For
            // [Lib, Mod] only Lib is listed.
            if (order.Count > 1)
                body.Append(Loc.T("It needs these mods too, they come along:")).Append('\n')
                    .Append(string.Join("\n", order.Take(order.Count - 1).Select(p =>
                        "» " + p.Title + " " + p.Latest.Version + " <color=#9C97C4>" + Loc.F("by {0}", p.Owner) + "</color>"))).Append("\n\n");
            if (missing.Count > 0)
                body.Append("<color=#E5626A>" + Loc.F("Not on Thunderstore's Skul list (left out): {0}", string.Join(", ", missing)) + "</color>").Append("\n\n");
            // The size covers every package in the order, dependencies included: a 300 KB library
            // plus a 2 MB mod show as about 2.3 MB.
            long size = order.Sum(p => p.Latest.FileSize);
            body.Append("<color=#9C97C4>" + Loc.F("Download: {0}", Size(size)) + "</color>");
            ShowCard(update
                    ? Loc.F("Update {0} to {1}?", package.Title, package.Latest.Version)
                    : Loc.F("Install {0} {1}?", package.Title, package.Latest.Version),
                body.ToString(), ModService.IconOf(package.FullName, package.Latest.Icon),
                (update ? Loc.T("Update") : Loc.T("Install"), Green, () => { CloseCard(); ModService.Instance?.Install(package); }),
                (Loc.T("Cancel"), PanelEdge, CloseCard));
        }

        /// <summary>
        /// Confirms removal in a card. The card closes before ModService.Remove runs, so its result
        /// shows in the redrawn lists.
        /// </summary>
        private void AskRemove(InstalledMod mod) {
            if (mod == null || ModService.Busy)
                return;
            Package package = ModService.PackageOf(mod);
            ShowCard(Loc.F("Remove {0}?", package?.Title ?? mod.Title),
                Loc.T("Its files go to the backup folder (BepInEx/DamageInsight/Mods/Backup), its settings in BepInEx/config stay, and mods it needed stay too. It is gone after a restart."),
                null, (Loc.T("Remove"), Red, () => { CloseCard(); ModService.Remove(mod); }),
                (Loc.T("Cancel"), PanelEdge, CloseCard));
        }

        /// <summary>
        /// CannotRestart returns a reason or null. With a reason, the card only explains it and
        /// offers OK.
        /// </summary>
        private void AskRestart() {
            string cannot = ModService.CannotRestart();
            if (cannot != null) {
                ShowCard(Loc.T("Restart game"), cannot, null,
                    (Loc.T("OK"), PanelEdge, CloseCard));
                return;
            }
            ShowCard(Loc.T("Restart the game now?"),
                Loc.T("The game closes and Steam starts it again, with your mods as they are now. A run in progress continues from the start of its map."),
                null, (Loc.T("Restart game"), Orange, () => { CloseCard(); ModService.Restart(); }),
                (Loc.T("Cancel"), PanelEdge, CloseCard));
        }

        /// <summary>
        /// Ignored while busy. Skips this mod, removed mods, mods without DLLs and mods already in
        /// the requested state.
        /// </summary>
        private void SetAll(bool on) {
            if (ModService.Busy)
                return;
            // ToList takes a copy first, so the loop still works even if SetEnabled changes
            // ModService.Installed.
            foreach (InstalledMod mod in ModService.Installed.Where(m => !ModService.IsThisMod(m) && !m.Removed && m.HasDlls && m.Enabled != on).ToList())
                ModService.SetEnabled(mod, on);
        }

        /// <summary>
        /// Opens a card with the owner, version, downloads, likes, age, description, dependencies
        /// and categories, plus buttons that depend on the install state.
        /// </summary>
        private void ShowDetails(Package package) {
            if (package == null)
                return;
            PackageVersion v = package.Latest;
            var body = new StringBuilder();
            // Downloads are clamped to int.MaxValue because the plural helper takes an int.
            body.Append(Loc.F("by {0}", "<color=#3DDC97>" + package.Owner + "</color>"))
                .Append("  <color=#9C97C4>· v" + v.Version + " · ").Append(Loc.P("{0} download", "{0} downloads", (int)System.Math.Min(int.MaxValue, package.Downloads)))
                .Append(" · ").Append(Loc.P("{0} like", "{0} likes", package.Rating))
                .Append(" · ").Append(Ago(package.Updated)).Append("</color>\n\n");
            body.Append(v.Description).Append("\n\n");
            // Dependency strings are reduced to package names and the loader is dropped. Names
            // found in ModService.ByName show their title, the rest show the raw name.
            var needs = v.Dependencies.Select(ThunderstoreCatalog.PackageOf).Where(d => !ThunderstoreCatalog.IsLoader(d)).ToList();
            if (needs.Count > 0)
                body.Append(Loc.T("Needs")).Append(": ").Append(string.Join(", ", needs.Select(d => ModService.ByName.TryGetValue(d, out Package dep) ? dep.Title : d))).Append('\n');
            if (package.Categories.Count > 0)
                body.Append("<color=#9C97C4>" + string.Join(" · ", package.Categories.Select(CategoryLabel)) + "</color>\n");
            if (DailyService.Enabled)
                body.Append("\n<color=#9C97C4>" + Loc.T("Daily runs only count without other mods.") + "</color>");
            var buttons = new List<(string name, Color color, Action click)>();
            bool self = package.FullName.Equals("MideTro-SkulInsight_QoL", StringComparison.OrdinalIgnoreCase);
            bool installed = ModService.InstalledVersion(package) != null;
            bool loader = ThunderstoreCatalog.IsLoader(package.FullName);
            // The install or update button appears only where mods can be changed, nothing is
            // busy, and there is something to do. It runs through StoreAction, so dependency
            // confirmation still applies.
            if (ModService.CanChange && (self ? ModService.UpdateAvailable(package) : !loader && (!installed || ModService.UpdateAvailable(package))) && !ModService.Busy)
                buttons.Add((installed ? Loc.T("Update") : Loc.T("Install"), Green, () => { CloseCard(); StoreAction(package); }));
            buttons.Add((Loc.T("Thunderstore page"), Blue, () => Application.OpenURL(package.Url)));
            buttons.Add((Loc.T("Close"), PanelEdge, CloseCard));
            ShowCard(package.Title, body.ToString(), ModService.IconOf(package.FullName, v.Icon), buttons.ToArray());
        }

        /// <summary>
        /// Shows a single modal card over the window, replacing any open one. The translucent shade
        /// fills the window and is the card's root, so destroying _card removes everything.
        /// </summary>
        private void ShowCard(string title, string body, Sprite icon, params (string name, Color color, Action click)[] buttons) {
            CloseCard();
            var shade = UiKit.Image("Card shade", _window, new Color(0f, 0f, 0f, 0.55f));
            UiKit.Fill(shade.rectTransform);
            _card = shade.gameObject;
            var card = UiKit.Image("Card", shade.transform, Back);
            RectTransform c = card.rectTransform;
            c.anchorMin = c.anchorMax = c.pivot = new Vector2(0.5f, 0.5f);
            c.sizeDelta = new Vector2(860f, 560f);
            Outline(card, Frame, 2.5f);
            float textX = 28f;
            // With an icon, the text column moves from x 28 to 180 to clear the 128-unit icon
            // frame.
            if (icon != null) {
                IconFrame(c, 28f, 28f, 128f).sprite = icon;
                textX = 180f;
            }
            TextMeshProUGUI heading = Text(c, title, 30f, Ink, TextAlignmentOptions.TopLeft);
            UiKit.Place(heading.rectTransform, textX, 26f, 860f - textX - 28f, 80f);
            heading.overflowMode = TextOverflowModes.Ellipsis;
            const float midTop = 470f;
            const float midBottom = 488f;
            // The body scrolls between y 100 and 470. Buttons sit at 488 and are 44 tall, ending
            // at 532 inside the 560-high card.
            var textFrame = UiKit.Place(UiKit.Rect("Text", c), textX, 100f, 860f - textX - 28f, midTop - 100f);
            Text(ScrollList(textFrame, out _), body, 17f, new Color32(214, 211, 238, 255), TextAlignmentOptions.TopLeft);
            float x = 832f;
            // Buttons are placed right to left from x 832, so the last one given is rightmost.
            // With widths 120 and 150, the second spans 682 to 832 and the first 552 to 672.
            for (int i = buttons.Length - 1; i >= 0; i--) {
                float width = UiKit.ChipWidth(buttons[i].name) + 40f;
                x -= width;
                // Copied to a local so each chip's lambda calls its own button's action.
                Action click = buttons[i].click;
                var chip = new UiKit.Chip(c, buttons[i].name, x, midBottom, width, () => click(), buttons[i].color);
                chip.Background.rectTransform.sizeDelta = new Vector2(width, 44f);
                chip.SetOn(true);
                chip.Label.fontSize = 18f;
                x -= 10f;
            }
        }

        /// <summary>
        /// Safe to call with no card open. _card is cleared at once, because Destroy only takes
        /// effect at the end of the frame.
        /// </summary>
        private void CloseCard() {
            if (_card != null)
                Destroy(_card);
            _card = null;
        }

        // ------------------------------------------------------------------ helpers

        private static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft) {
            return UiKit.Text("Text", parent, text, size, alignment, color);
        }

        /// <summary>
        /// Keeps a label on one line and cuts overflow with an ellipsis instead of wrapping.
        /// </summary>
        private static void NoWrap(TextMeshProUGUI label) {
            label.enableWordWrapping = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
        }

        /// <summary>
        /// Adds an Outline effect. The offset (d, -d) sets its thickness in both directions.
        /// </summary>
        private static void Outline(Image image, Color color, float distance) {
            var outline = image.gameObject.AddComponent<Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(distance, -distance);
        }

        /// <summary>
        /// Turns frame into a vertical scroll list and returns the content to put rows in. The
        /// viewport is inset by 4 and clips with RectMask2D, and its transparent Image gives drags
        /// on empty space a raycast target.
        /// </summary>
        private static RectTransform ScrollList(RectTransform frame, out ScrollRect scroll) {
            RectTransform viewport = UiKit.Fill(UiKit.Rect("Viewport", frame), 4f);
            viewport.gameObject.AddComponent<RectMask2D>();
            viewport.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            RectTransform content = UiKit.Rect("Content", viewport);
            // Content is anchored to the top and stretched to the viewport width. The layout group
            // stacks children 8 apart, and the size fitter grows its height to fit them, which is
            // what the ScrollRect scrolls.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlHeight = layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.spacing = 8f;
            layout.padding = new RectOffset(4, 8, 4, 4);
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scroll = frame.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 45f;
            return content;
        }

        /// <summary>
        /// Assembles a TMP input field by hand: an outlined background, a clipped text area, and
        /// the text and placeholder labels wired into the field.
        /// </summary>
        private static TMP_InputField SearchField(RectTransform parent, float x, float y, float w, float h) {
            var bg = UiKit.Image("Search", parent, new Color32(15, 12, 34, 255));
            UiKit.Place(bg.rectTransform, x, y, w, h);
            Outline(bg, PanelEdge, 1.5f);
            RectTransform area = UiKit.Fill(UiKit.Rect("Text Area", bg.transform), 8f);
            area.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI text = UiKit.Text("Text", area, "", 19f, TextAlignmentOptions.MidlineLeft, Ink);
            UiKit.Fill(text.rectTransform);
            text.enableWordWrapping = false;
            TextMeshProUGUI hint = UiKit.Text("Placeholder", area, Loc.T("Search mods…"), 19f, TextAlignmentOptions.MidlineLeft, Dim);
            UiKit.Fill(hint.rectTransform);
            hint.fontStyle = FontStyles.Italic;
            var field = bg.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = area;
            field.textComponent = text;
            field.placeholder = hint;
            field.fontAsset = text.font;
            field.pointSize = 19f;
            field.caretColor = Ink;
            field.selectionColor = new Color(0.35f, 0.3f, 0.8f, 0.5f);
            return field;
        }

        /// <summary>
        /// The default case covers any Sort value not named, labelled "last updated".
        /// </summary>
        private static string SortLabel(ThunderstoreCatalog.Sort sort) {
            switch (sort) {
                case ThunderstoreCatalog.Sort.Downloads: return Loc.T("Sort: most downloaded");
                case ThunderstoreCatalog.Sort.Rating: return Loc.T("Sort: most liked");
                case ThunderstoreCatalog.Sort.Name: return Loc.T("Sort: A–Z");
                default: return Loc.T("Sort: last updated");
            }
        }

        /// <summary>
        /// Known category names are translated. Any other category is shown as it comes.
        /// </summary>
        private static string CategoryLabel(string category) {
            switch (category) {
                case "Mods": return Loc.T("Mods");
                case "Libraries": return Loc.T("Libraries");
                case "Tools": return Loc.T("Tools");
                case "Misc": return Loc.T("Misc");
                case "Audio": return Loc.T("Audio");
                case "Modpacks": return Loc.T("Modpacks");
                default: return category;
            }
        }

        /// <summary>
        /// MinValue means no date and gives an empty string. Counts are truncated: 10 days gives 1
        /// week, 30 days gives 4 weeks, 45 days gives 45 / 30.4 → 1 month, and 400 days gives 1
        /// year.
        /// </summary>
        internal static string Ago(DateTime utc) {
            if (utc == DateTime.MinValue)
                return "";
            double days = (DateTime.UtcNow - utc).TotalDays;
            if (days < 1d)
                return Loc.T("today");
            if (days < 7d)
                return Loc.P("{0} day ago", "{0} days ago", (int)days);
            if (days < 31d)
                return Loc.P("{0} week ago", "{0} weeks ago", (int)(days / 7d));
            if (days < 365d)
                return Loc.P("{0} month ago", "{0} months ago", (int)(days / 30.4));
            return Loc.P("{0} year ago", "{0} years ago", (int)(days / 365.25));
        }

        /// <summary>
        /// Below 1 MiB the size shows whole KB with a minimum of 1, so 300 bytes show as 1 KB.
        /// Above that it shows MB with one decimal: 1,572,864 bytes give 1.5 MB.
        /// </summary>
        private static string Size(long bytes) {
            if (bytes < 1024L * 1024L)
                return System.Math.Max(1L, bytes / 1024L).ToString(CultureInfo.InvariantCulture) + " KB";
            return (bytes / 1024d / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Widgets of one pooled store row plus the package it currently shows, which its click
        /// handlers read.
        /// </summary>
        private sealed class StoreRowView {
            public GameObject Root;
            public Image Icon;
            public TextMeshProUGUI Title;
            public TextMeshProUGUI By;
            public TextMeshProUGUI Text;
            public TextMeshProUGUI Downloads;
            public TextMeshProUGUI Likes;
            public TextMeshProUGUI Age;
            public TextMeshProUGUI TagText;
            public Image Tag;
            public UiKit.Chip Action;
            public Package Package;
        }

        /// <summary>
        /// Widgets of one pooled installed row plus the mod it currently shows, which its buttons
        /// read at click time.
        /// </summary>
        private sealed class MineRowView {
            public GameObject Root;
            public Image Icon;
            public Image Badge;
            public TextMeshProUGUI Title;
            public TextMeshProUGUI By;
            public TextMeshProUGUI BadgeText;
            public UiKit.Chip Toggle;
            public UiKit.Chip Remove;
            public UiKit.Chip Update;
            public InstalledMod Mod;
        }

        /// <summary>
        /// Chips are made in declaration order. All (0) is the default value of _mineFilter.
        /// </summary>
        private enum MineFilter {
            All = 0,
            Enabled = 1,
            Disabled = 2,
        }
    }
}
