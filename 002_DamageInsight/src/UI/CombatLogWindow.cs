using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DamageInsight.Lang;
using DamageInsight.Recording;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    /// <summary>
    /// The combat log: L opens and closes it. Three views of the hits DamageLog keeps: the hits
    /// as recorded (newest first), the damage table per skull, item, inscription and more
    /// (GearTable), and each source's share of the damage dealt (DamageStats).
    /// </summary>
    public sealed class CombatLogWindow : MonoBehaviour
    {
        /// <summary>
        /// The three tabs; _view picks which one Text renders into the body.
        /// </summary>
        private enum View { Hits, Table, Shares }

        /// <summary>Hits listed in the Hits view.</summary>
        public const int ShownHits = 40;

        /// <summary>
        /// Default window size before canvas scaling, used both for the centred fallback rect and
        /// for the close chip's first position.
        /// </summary>
        private const float Width = 900f, Height = 640f;
        private static readonly Color Back = new Color32(27, 18, 36, 242);
        private static readonly Color Blue = new Color32(23, 135, 216, 255);
        private const string Dim = "#A89F94";

        /// <summary>
        /// True between Show and Close, so other code can tell the log is up without holding the
        /// component.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private static CombatLogWindow _instance;
        private Canvas _canvas;
        private TextMeshProUGUI _body;
        private readonly Dictionary<View, UiKit.Chip> _tabs = new Dictionary<View, UiKit.Chip>();
        private View _view = View.Hits;
        /// <summary>
        /// The DamageLog.Version shown by the last Redraw; it stays -1 until the first draw.
        /// </summary>
        private int _drawn = -1;
        /// <summary>
        /// Unscaled time before which new hits may not trigger a redraw; Redraw sets it 0.25 s
        /// ahead, so it keeps ticking while the game is paused.
        /// </summary>
        private float _nextDraw;

        private void Awake() => _instance = this;

        private void Update()
        {
            // L is ignored while a text field has focus or the settings page is up, so typing an L
            // never toggles the log.
            if (Input.GetKeyDown(KeyCode.L) && !TextInput.IsTyping() && !SettingsPage.IsOpen)
            {
                if (_canvas == null) Guard.Run("Combat log (open)", Show);
                else Close();
                return;
            }
            // While closed the window does nothing beyond watching for L.
            if (_canvas == null) return;
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // New hits redraw the view at most four times a second.
            if (_drawn != DamageLog.Version && Time.unscaledTime >= _nextDraw) Guard.Run("Combat log (draw)", Redraw);
        }

        private void Show()
        {
            // Every open builds a fresh canvas with all its children, and Close destroys it, so no
            // widget outlives one open window.
            _canvas = UiKit.OverlayCanvas("Combat log", 2000);
            // Without a raycaster the view chips get no clicks.
            _canvas.gameObject.AddComponent<GraphicRaycaster>();
            ModEventSystem.Ensure();
            IsOpen = true;

            Image panel = UiKit.Image("Panel", _canvas.transform, Back);
            RectTransform rt = panel.rectTransform;
            // Where WindowRect says, else centred; the title moves the window and the corner sizes it.
            var frame = panel.gameObject.AddComponent<WindowFrame>();
            frame.Panel = rt;
            frame.Saved = Plugin.WindowRect;
            // A non-positive CanvasScale falls back to 1; at 1920×1080 and scale 1 the fallback
            // rect starts at ((1920−900)/2, (1080−640)/2) = (510, 220) and is 900×640.
            float scale = UiKit.CanvasScale > 0f ? UiKit.CanvasScale : 1f;
            frame.Restore(new Edges((Screen.width - Width * scale) / 2f, (Screen.height - Height * scale) / 2f, Width * scale, Height * scale));

            TextMeshProUGUI title = UiKit.Text("Title", rt, Loc.T("Combat log"), 28f, TextAlignmentOptions.Left, new Color32(242, 215, 139, 255));
            UiKit.Place(title.rectTransform, 28f, 18f, 400f, 40f);
            title.raycastTarget = true;
            title.gameObject.AddComponent<DragHandle>().Frame = frame;
            TextMeshProUGUI corner = UiKit.Text("Resize", rt, "◢", 20f, TextAlignmentOptions.Center, new Color32(138, 128, 118, 255));
            // Vector2.right is (1,0), so the resize glyph sits in the panel's bottom-right corner
            // with no offset.
            Pin(UiKit.Place(corner.rectTransform, 0f, 0f, 24f, 24f), Vector2.right, Vector2.zero);
            corner.raycastTarget = true;
            corner.gameObject.AddComponent<ResizeHandle>().Frame = frame;
            var close = new UiKit.Chip(rt, "X", Width - 80f, 20f, 56f, Close, new Color32(242, 93, 28, 255));
            // The chip is first placed at Width−80, then re-anchored to the top-right corner so it
            // follows the edge when the window is resized.
            Pin(close.Background.rectTransform, Vector2.one, new Vector2(-24f, -20f));
            // The close chip is always drawn in its on style.
            close.SetOn(true);

            float x = 28f;
            foreach ((View view, string label) in new[] { (View.Hits, Loc.T("Hits")), (View.Table, Loc.T("Damage table")), (View.Shares, Loc.T("Shares")) })
            {
                float w = UiKit.ChipWidth(label) + 40f;
                View v = view;
                // A tab click sets the view and redraws at once, without waiting for the
                // quarter-second throttle.
                _tabs[view] = new UiKit.Chip(rt, label, x, 66f, w, () => { _view = v; Redraw(); }, Blue);
                // Tabs run left to right from x = 28, each as wide as its label plus 40, with 10
                // between them.
                x += w + 10f;
            }

            _body = UiKit.Text("Body", rt, "", 17f, TextAlignmentOptions.TopLeft, null);
            UiKit.Stretch(_body.rectTransform, 28f, 116f, 28f, 34f);
            // Auto-sizing shrinks long views from 17 down to 11 points before text overflows the
            // body.
            _body.enableAutoSizing = true; _body.fontSizeMin = 11; _body.fontSizeMax = 17;
            Pin(UiKit.Place(UiKit.Text("Hint", rt, Loc.T("L or Esc closes the combat log."), 14f, TextAlignmentOptions.Right, new Color32(138, 128, 118, 255)).rectTransform,
                0f, 0f, 400f, 20f), Vector2.right, new Vector2(-28f, 10f));
            // The first draw happens at once rather than on the next Update.
            Redraw();
        }

        /// <summary>Keeps a rect at a corner of the panel (0 or 1 each way) as the window is sized.</summary>
        private static void Pin(RectTransform rect, Vector2 corner, Vector2 offset)
        {
            // Anchors and pivot share the corner, so the offset is measured from that corner of
            // the panel.
            rect.anchorMin = rect.anchorMax = rect.pivot = corner;
            rect.anchoredPosition = offset;
        }

        private void Redraw()
        {
            // Skips the draw when the window has been closed in the meantime.
            if (_canvas == null) return;
            foreach (KeyValuePair<View, UiKit.Chip> tab in _tabs) tab.Value.SetOn(tab.Key == _view);
            _body.text = Text(_view);
            // Records the version just shown and the earliest time for the next redraw.
            _drawn = DamageLog.Version;
            _nextDraw = Time.unscaledTime + 0.25f;
        }

        /// <summary>The text of a view over the hits kept.</summary>
        private static string Text(View view)
        {
            IReadOnlyList<DamageRecord> records = DamageLog.Records;
            switch (view)
            {
                case View.Table:
                    // Totals are keyed by group and name and rebuilt from every kept record on
                    // each draw.
                    var totals = new Dictionary<(GearGroup, string), GearTotal>();
                    foreach (DamageRecord r in records) GearTable.Add(totals, in r);
                    return GearTable.Text(totals);
                case View.Shares:
                    return SharesText(records);
                default:
                    return HitsText(records);
            }
        }

        private static string HitsText(IReadOnlyList<DamageRecord> records)
        {
            var sb = new StringBuilder();
            // The header uses the same pos percentages as the rows, so the columns line up.
            sb.Append("<color=" + Dim + ">" + Loc.T("Room") + "<pos=16%>" + Loc.T("Attacker") + "<pos=40%>" + Loc.T("Target") + "<pos=60%>" + Loc.T("Damage") + "<pos=72%>" + Loc.T("Source") + "</color>\n");
            if (records.Count == 0) return sb.Append("<color=" + Dim + ">" + Loc.T("No hits yet.") + "</color>").ToString();
            // Walks from the newest record back, stopping after ShownHits rows: with 100 records,
            // i runs 99 down to 60.
            for (int i = records.Count - 1; i >= 0 && i >= records.Count - ShownHits; i--)
            {
                DamageRecord r = records[i];
                // Amounts are rounded to whole numbers with thousands separators; a critical
                // 1234.6 shows as "1,235!".
                string amount = Math.Round(r.Amount).ToString("N0", CultureInfo.InvariantCulture) + (r.Critical ? "!" : "");
                string source = DamageSources.Title(r.Source) + (r.Trace != null && r.Trace.Origin.Length > 0 ? " · " + r.Trace.Origin : "");
                // Hits taken are red, hits dealt the game's damage orange.
                string colour = r.ToPlayer ? "#E04848" : "#F2A93B";
                // Rooms are stored from zero and shown from one.
                sb.Append((r.Room + 1).ToString(CultureInfo.InvariantCulture))
                  .Append("<pos=16%>").Append(Cut(r.Attacker)).Append("<pos=40%>").Append(Cut(r.Target))
                  .Append("<pos=60%><color=").Append(colour).Append('>').Append(amount).Append("</color>")
                  .Append("<pos=72%>").Append(source).Append('\n');
            }
            return sb.ToString();
        }

        private static string SharesText(IReadOnlyList<DamageRecord> records)
        {
            var sb = new StringBuilder();
            // Dealt and taken are filtered separately, so one record can land in both lists or in
            // neither.
            List<DamageRecord> dealt = records.Where(r => r.ByPlayer).ToList();
            List<DamageRecord> taken = records.Where(r => r.ToPlayer).ToList();
            Shares(sb, Loc.T("Damage dealt by source"), DamageStats.Shares(dealt, r => DamageSources.Title(r.Source)));
            sb.Append('\n');
            Shares(sb, Loc.T("Damage dealt by room"), DamageStats.Shares(dealt, r => RoomName(r.Room)));
            sb.Append('\n');
            // Hits with no attacker name are pooled under "?".
            Shares(sb, Loc.T("Damage taken by attacker"), DamageStats.Shares(taken, r => string.IsNullOrEmpty(r.Attacker) ? "?" : r.Attacker));
            return sb.ToString();
        }

        private static void Shares(StringBuilder sb, string title, List<Slice<string>> slices)
        {
            sb.Append("<b>").Append(title).Append("</b>\n");
            if (slices.Count == 0) { sb.Append("<color=" + Dim + ">" + Loc.T("Nothing yet.") + "</color>\n"); return; }
            // At most the first 12 slices are listed, in the order DamageStats.Shares returns
            // them.
            foreach (Slice<string> s in slices.Take(12))
                sb.Append("   ").Append(Cut(s.Key)).Append("<pos=52%>").Append(s.Value.ToString("N0", CultureInfo.InvariantCulture))
                  .Append("<pos=68%>").Append(s.Percent.ToString("0.0", CultureInfo.InvariantCulture)).Append("%\n");
        }

        /// <summary>
        /// Uses the room's label when the index is within DamageLog.Rooms, otherwise "Room n"
        /// counted from one.
        /// </summary>
        private static string RoomName(int room) =>
            room >= 0 && room < DamageLog.Rooms.Count ? DamageLog.Rooms[room].Label : Loc.F("Room {0}", room + 1);

        /// <summary>
        /// Null or empty becomes "?"; anything over 24 characters keeps its first 23 plus an
        /// ellipsis, so no cell exceeds 24 characters.
        /// </summary>
        private static string Cut(string s) => string.IsNullOrEmpty(s) ? "?" : s.Length > 24 ? s.Substring(0, 23) + "…" : s;

        private void Close()
        {
            // Destroying the canvas object removes the whole window with all its chips and
            // handlers.
            if (_canvas != null) Destroy(_canvas.gameObject);
            // Clearing the canvas is what makes Update and Redraw treat the window as closed.
            _canvas = null;
            _body = null;
            // The old chips died with the canvas; the next Show fills the dictionary anew.
            _tabs.Clear();
            IsOpen = false;
        }
    }
}
