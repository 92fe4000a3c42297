/*
 * Draws a small top-left panel that lists co-op players with their latency, and refreshes it from
 * Tick at most once every 0.25 of the clock passed in. Tick builds the panel when it is missing
 * and shows or hides it to match the setting. It then walks the session roster, skipping the local
 * player and, on a guest, every slot but 0. Each remaining player gets a Row, made by MakeRow the
 * first time the slot is seen and written by Fill. Rows whose slot has left the roster are
 * destroyed, and Destroy drops the panel together with every row.
 */
using System.Collections.Generic;
using System.Globalization;
using DamageInsight.Coop.Net;
using DamageInsight.Lang;
using DamageInsight.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.Coop
{
    /// <summary>
    /// One line per player in the same co-op, with that player's latency beside it. The text comes out green under 120 ms,
    /// yellow under 250 ms and red past that.
    /// </summary>
    internal sealed class ConnectionBox
    {
        static readonly Color Good = new Color32(124, 224, 138, 255);
        static readonly Color Ok = new Color32(255, 200, 90, 255);
        static readonly Color Bad = new Color32(255, 106, 90, 255);
        const float Width = 260f;
        const float RowHeight = 24f;
        const float Left = 8f;
        const float Top = 72f;
        const double GoodMs = 120.0;
        const double OkMs = 250.0;
        // A player whose echo has not come back inside this long is marked by how long it has been gone.
        const double SilentSeconds = 1.5;
        /// <summary>
        /// Throttle for Tick: any call earlier than _next returns at once, without touching the
        /// scene.
        /// </summary>
        const double Every = 0.25;

        readonly CoopSession _session;
        readonly TeammateTags _tags;
        readonly Dictionary<int, Row> _rows = new Dictionary<int, Row>();
        /// <summary>
        /// Scratch list reused on every update: it starts with every known slot, each player still
        /// in the roster is taken out of it, and whatever remains is removed.
        /// </summary>
        readonly List<int> _gone = new List<int>();
        RectTransform _root;
        /// <summary>
        /// Starts at zero, so the first Tick always runs.
        /// </summary>
        double _next;

        public ConnectionBox(CoopSession session, TeammateTags tags)
        {
            _session = session;
            _tags = tags;
        }

        /// <summary>The panel and the rows under it, so nothing of this box stays in the scene when co-op ends.</summary>
        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root.gameObject);
            _root = null;
            _rows.Clear();
        }

        public void Tick(double now)
        {
            if (now < _next) return;
            _next = now + Every;
            bool shown = Plugin.CoopConnectionBox?.Value ?? true;
            // A destroyed root compares equal to null in Unity, and a root with no parent has been
            // detached, so in either case the panel is built again.
            if (_root == null || _root.parent == null)
            {
                // While the setting is off, nothing is built at all.
                if (!shown) return;
                Build();
            }
            // The panel follows the setting, so turning it off in the co-op settings hides it without
            // taking it apart.
            if (_root.gameObject.activeSelf != shown) _root.gameObject.SetActive(shown);
            if (!shown) return;

            int row = 0;
            _gone.Clear();
            _gone.AddRange(_rows.Keys);
            foreach (RosterEntry player in _session.Roster)
            {
                // You are not measured against yourself, and a guest sees only the host.
                if (player.Slot == _session.LocalSlot) continue;
                if (!_session.IsHost && player.Slot != 0) continue;
                _gone.Remove(player.Slot);
                if (!_rows.TryGetValue(player.Slot, out Row line)) _rows[player.Slot] = line = MakeRow(player.Slot);
                // Position comes from the order of shown players, not from the slot, so the stack
                // has no gaps; the third shown player gets row 2 and sits at y = -48.
                line.Root.anchoredPosition = new Vector2(0f, -row * RowHeight);
                row++;
                Fill(line, player, now);
            }
            // Someone leaving takes their row with it.
            foreach (int slot in _gone)
            {
                // The lookup cannot miss, because _gone was filled from _rows' own keys.
                Object.Destroy(_rows[slot].Root.gameObject);
                _rows.Remove(slot);
            }
        }

        void Fill(Row row, RosterEntry player, double now)
        {
            // The cached string means the text is assigned only when it actually changes, not on
            // every update.
            if (row.ShownName != player.Name)
            {
                row.ShownName = player.Name;
                row.Name.text = player.Name;
            }
            double silent = _session.SilenceSeconds(player.Slot);
            double lag = _session.PingMs(player.Slot);
            string text;
            Color color;
            // Silence is checked before the ping, so a player who has stopped answering shows red
            // with the time gone rather than their last ping; 2.7 s of silence reads "no signal
            // for 2 s".
            if (silent >= SilentSeconds)
            {
                text = Loc.F("no signal for {0} s", Mathf.FloorToInt((float)silent));
                color = Bad;
            }
            else if (lag < 0)
            {
                // Nothing has come back yet, which in the first second is not a bad line.
                text = "...";
                color = Ok;
            }
            else
            {
                text = lag.ToString("0", CultureInfo.InvariantCulture) + " ms";
                // Both bounds are exclusive: 119 ms is green, 120 ms is yellow and 250 ms is red.
                color = lag < GoodMs ? Good : lag < OkMs ? Ok : Bad;
            }
            if (row.ShownValue != text)
            {
                row.ShownValue = text;
                row.Value.text = text;
            }
            // The colour is set on every update, since it can change while the text stays the
            // same.
            row.Value.color = color;
            row.Dot.color = color;
        }

        void Build()
        {
            // Rows made under an earlier root no longer belong to this panel, so they are
            // forgotten before the new root exists.
            _rows.Clear();
            _root = UiKit.Rect("ConnectionBox", _tags.Layer);
            // Top left.
            _root.anchorMin = _root.anchorMax = _root.pivot = new Vector2(0f, 1f);
            _root.anchoredPosition = new Vector2(Left, -Top);
            _root.sizeDelta = new Vector2(Width, RowHeight);
        }

        Row MakeRow(int slot)
        {
            // The object is named from slot + 1, so slot 0 becomes "P1".
            Row row = new Row
            {
                Root = UiKit.Rect("P" + (slot + 1), _root)
            };
            row.Root.anchorMin = row.Root.anchorMax = row.Root.pivot = new Vector2(0f, 1f);
            row.Root.sizeDelta = new Vector2(Width, RowHeight);
            Image back = UiKit.Image("Back", row.Root, new Color(0f, 0f, 0f, 0.45f));
            back.raycastTarget = false;
            back.rectTransform.anchorMin = Vector2.zero;
            back.rectTransform.anchorMax = Vector2.one;
            back.rectTransform.offsetMin = back.rectTransform.offsetMax = Vector2.zero;
            row.Dot = UiKit.Image("Dot", row.Root, Good);
            row.Dot.raycastTarget = false;
            // Within the 260-wide row, the dot sits at x 10 to 18, the name at 24 to 134 and the
            // value at 136 to 252.
            Place(row.Dot.rectTransform, 10f, 8f, 8f);
            row.Name = UiKit.Text("Name", row.Root, "", 16f, TextAlignmentOptions.Left, TeammateTags.ColorOf(slot));
            row.Name.richText = false;
            row.Name.enableWordWrapping = false;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            row.Name.raycastTarget = false;
            Place(row.Name.rectTransform, RowHeight, 110f, 32f);
            row.Value = UiKit.Text("Value", row.Root, "", 16f, TextAlignmentOptions.Right);
            row.Value.richText = false;
            row.Value.enableWordWrapping = false;
            row.Value.raycastTarget = false;
            Place(row.Value.rectTransform, 136f, 116f, 32f);
            return row;
        }

        /// <summary>
        /// Anchors the rect to the left edge at half height with a matching pivot, so x is measured
        /// from the left and the rect is centred vertically in its row.
        /// </summary>
        static void Place(RectTransform rect, float x, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(x, 0f);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// ShownName and ShownValue hold the last text written to Name and Value, which lets Fill
        /// tell whether anything changed.
        /// </summary>
        sealed class Row
        {
            public RectTransform Root;
            public Image Dot;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI Value;
            public string ShownName;
            public string ShownValue;
        }
    }
}
