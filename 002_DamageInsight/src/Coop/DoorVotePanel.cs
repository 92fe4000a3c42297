/*
 * Builds a uGUI panel once and redraws it each frame to show a party's vote between the doors of a
 * floor. SetDoors or SetExit fills in one or two door views and creates the hierarchy through
 * Build if needed. After that, each Draw call takes the latest DoorVoteMessage, the time it
 * arrived, the current time and the roster. Draw counts votes per door and hands off to DrawDoor,
 * DrawChips, DrawClock and DrawCoin, which animate from those timestamps. Draw hides the panel
 * until doors are set. Hide resets the per-run animation state but keeps the doors, while Destroy
 * removes the hierarchy so the next SetDoors or SetExit rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using DamageInsight.UI;
using Level;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DamageInsight.Coop
{
    // The panel that shows the party's vote on which door to take: a picture of each door,
    // the teammates who picked it, the countdown and, on a tie, the coin flip.
    internal sealed class DoorVotePanel
    {
        /// <summary>
        /// Layout distances in canvas units, passed to Top and so measured down from the panel's
        /// top edge.
        /// </summary>
        const float PanelTop = 226f;
        const float DoorY = 170f;
        const float DoorSize = 150f;

        const float TwoDoorsX = 230f;
        const float OneDoorX = 130f;

        const float FirstRowY = 72f;
        const float RowStep = 30f;

        const float BarWidth = 150f;
        const float CoinSize = 46f;
        const float NameWidth = 190f;
        /// <summary>
        /// Animation lengths in seconds, each measured from a timestamp stored on the panel, a door
        /// view or a chip.
        /// </summary>
        const double AppearSeconds = 0.18;
        const double MoveSeconds = 0.22;
        const double BumpSeconds = 0.25;
        const double WinSeconds = 0.30;
        const double FadeSeconds = 0.3;
        const double AgreedSeconds = 1.3;
        const double AfterFlipSeconds = 1.5;

        // The target of a teammate who has not picked a door yet.
        const int Waiting = -1;

        // Nothing placed yet, so the first placement does not animate.
        const int Unset = -2;

        /// <summary>
        /// Side of the generated disc textures, whose centre sits at 32. The two sprites are
        /// static, so every panel shares them once built.
        /// </summary>
        const int Tex = 64;
        static Sprite _soft, _disc;

        static readonly Color Gold = new Color32(255, 216, 106, 255);
        static readonly Color Amber = new Color32(255, 200, 90, 255);
        static readonly Color Alarm = new Color32(255, 106, 90, 255);
        static readonly Color Calm = new Color32(156, 212, 255, 255);   // the pause badge's page
        static readonly Color Ink = new Color(0.07f, 0.05f, 0.09f, 0.92f);

        /// <summary>
        /// Only its Layer is read, as the parent of the panel's root.
        /// </summary>
        readonly TeammateTags _tags;

        /// <summary>
        /// At most two doors are shown, and _doorCount says how many of these views are live.
        /// _chips is indexed by party slot. _stack counts how many chips have been placed in each
        /// column this frame: indexes 0 and 1 are the doors, 2 is everybody not on a shown door.
        /// </summary>
        readonly DoorView[] _doors = { new DoorView(), new DoorView() };
        readonly Chip[] _chips = new Chip[PartyState.MaxPlayers];
        readonly int[] _stack = new int[3];

        RectTransform _root, _clockRect, _barFill, _coin;
        CanvasGroup _group;
        GameObject _clock;
        TextMeshProUGUI _count;
        Image _barFillImage, _coinFace;

        int _doorCount;
        bool _on, _built;

        /// <summary>
        /// _second is the whole second on the clock, and -1 forces the next text write. _clockWait
        /// tells whether the clock shows the gate's wait instead of the vote. _since is when the
        /// panel turned on. _secondAt is when the second last changed. _total is the longest
        /// countdown seen, which is the full bar.
        /// </summary>
        int _second = -1;
        bool _clockWait;
        double _since, _secondAt;
        float _total;

        /// <summary>
        /// The coin's flight time, also counted into ResultSeconds.
        /// </summary>
        public const double FlipSeconds = 1.0;

        /// <summary>
        /// For example, a coin flip stays 1.5 + 1.0 = 2.5 s and an agreed vote 1.3 s; Draw fades
        /// the panel out over the last FadeSeconds of that.
        /// </summary>
        public DoorVotePanel(TeammateTags tags) { _tags = tags; }

        // How long the established resolution stays where everybody can read it.
        public static double ResultSeconds(in DoorVoteMessage state) =>
            state.CoinFlip ? AfterFlipSeconds + FlipSeconds : AgreedSeconds;

        // Every door this floor has, sorted left to right, with its real picture.
        public void SetDoors(List<Gate> gates)
        {
            // A null or empty list leaves the current doors untouched.
            if (gates == null || gates.Count == 0) return;

            Build();

            // Sorts the caller's list in place.
            gates.Sort((a, b) => a.transform.position.x.CompareTo(b.transform.position.x));

            // Gates past the second are not shown.
            int count = Math.Min(_doors.Length, gates.Count);

            bool same = count == _doorCount;
            // When the same gates arrive in the same order, the layout is kept, so repeated calls
            // do not reset vote bumps or the countdown bar.
            for (int i = 0; i < count && same; i++)
                same = _doors[i].Node == (int)gates[i]._nodeIndex
                    && _doors[i].Source != null && _doors[i].Source.gameObject == gates[i].gameObject;
            if (same) return;

            _doorCount = count;
            // Restarts the bar's full length for the new floor's countdown.
            _total = 0f;

            for (int i = 0; i < _doors.Length; i++)
            {
                DoorView view = _doors[i];
                bool on = i < count;

                view.Root.gameObject.SetActive(on);
                view.Chance.gameObject.SetActive(on);

                view.Votes = 0;
                view.BumpAt = double.NegativeInfinity;

                // An unused view gets Unset as its node, so no vote can match it.
                if (!on) { view.Node = Unset; view.Source = null; continue; }

                Gate gate = gates[i];

                view.Node = (int)gate._nodeIndex;
                view.Source = gate.GetComponent<SpriteRenderer>();
                // Forces Fit to measure this gate's sprite afresh instead of reusing the previous
                // floor's scale.
                view.Fitted = false;

                // Falls back to the generic door icon when the gate has no renderer or no sprite.
                Fit(view, view.Source != null && view.Source.sprite != null
                    ? view.Source.sprite : PixelIcons.Get("door"));

                // A gate without a property counts as None, which BadgeOf maps to no icon.
                Gate.Type type = gate._gateProperty != null ? gate._gateProperty.type : Gate.Type.None;
                Sprite badge = PixelIcons.Get(BadgeOf(type));

                Plugin.Log.LogInfo(string.Format(
                    "[Coop] door vote: door {0} is {1}, picture x{2:0.00} of {3}",
                    view.Node, type, view.Scale, view.Picture.sprite != null ? (Vector2?)view.Picture.sprite.rect.size : null));

                // The badge is hidden when no icon exists for the type.
                view.Badge.SetActive(badge != null);
                view.BadgeIcon.sprite = badge;
            }
        }

        // The way out, when a floor has exactly one, shown by the same panel.
        public void SetExit(SpriteRenderer source, int node)
        {
            Build();

            // Returns early for the exit already shown, with the same node and renderer.
            if (_doorCount == 1 && _doors[0].Node == node
                && _doors[0].Source == source) return;

            _doorCount = 1;
            _total = 0f;

            for (int i = 0; i < _doors.Length; i++)
            {
                DoorView view = _doors[i];
                bool on = i == 0;

                view.Root.gameObject.SetActive(on);
                view.Chance.gameObject.SetActive(on);

                view.Votes = 0;
                view.BumpAt = double.NegativeInfinity;

                view.Node = on ? node : Unset;
                view.Source = on ? source : null;
            }

            // The single view is fitted and badged after the loop, always with the flag icon.
            DoorView view0 = _doors[0];
            view0.Fitted = false;
            Fit(view0, source != null && source.sprite != null ? source.sprite : PixelIcons.Get("door"));

            Sprite flag = PixelIcons.Get("flag");
            view0.Badge.SetActive(flag != null);
            view0.BadgeIcon.sprite = flag;
        }

        // Size a door's picture by the real dimensions of its sprite. The scale and the pivot
        // are taken once per fit, from the sprite's vertices, and reused for later sprites.
        static void Fit(DoorView view, Sprite sprite)
        {
            // The sprite is set even when null, so a missing sprite clears the picture.
            view.Picture.sprite = sprite;

            if (sprite == null) return;

            float pixelsPerUnit = sprite.pixelsPerUnit;

            if (!view.Fitted)
            {
                // First guess of the bounds: the whole sprite rect, relative to the pivot, in
                // world units.
                Vector2 min = -sprite.pivot / pixelsPerUnit;
                Vector2 max = (sprite.rect.size - sprite.pivot) / pixelsPerUnit;

                Vector2[] vertices = sprite.vertices;
                // A sprite with mesh vertices replaces that guess with their tight bounds,
                // trimming any transparent margin the mesh leaves out.
                if (vertices.Length > 0)
                {
                    min = max = vertices[0];
                    foreach (Vector2 point in vertices)
                    {
                        min = Vector2.Min(min, point);
                        max = Vector2.Max(max, point);
                    }
                }

                // Back to pixels, so the scale maps sprite pixels to canvas units.
                Vector2 extent = (max - min) * pixelsPerUnit;

                // The longer side becomes DoorSize. For example, a 300×200 pixel extent gives a
                // scale of 0.5. The floor of 1 avoids dividing by zero.
                view.Scale = DoorSize / Mathf.Max(1f, Mathf.Max(extent.x, extent.y));
                // Offsets the pivot so the centre of the drawn shape sits at the view's centre.
                // For example, bounds (-1,0) to (1,3) at 100 ppu and scale 0.5 give (0,-75).
                view.PivotAt = -((min + max) * 0.5f) * pixelsPerUnit * view.Scale;

                view.Fitted = true;
            }

            RectTransform rect = view.Picture.rectTransform;

            // The rect's pivot is the sprite's own pivot as a fraction of its rect, which is the
            // point PivotAt was worked out for.
            rect.pivot = new Vector2(sprite.pivot.x / sprite.rect.width,
                                     sprite.pivot.y / sprite.rect.height);

            // Bounds in units times ppu give the drawn size in pixels; an empty bounds falls back
            // to the rect size.
            Vector2 drawn = sprite.bounds.size;

            rect.sizeDelta =
                (drawn.x > 0f && drawn.y > 0f ? drawn * pixelsPerUnit : sprite.rect.size)
                * view.Scale;

            rect.anchoredPosition = view.PivotAt;
        }

        static string BadgeOf(Gate.Type type)
        {
            // Maps a gate type to a PixelIcons name. Unlisted types return null, which hides the
            // badge.
            switch (type)
            {
                case Gate.Type.COINS: return "coins";
                case Gate.Type.CURSED: return "skull";
                case Gate.Type.FIGHT: return "sword";
                case Gate.Type.ITEMS: return "star";
                case Gate.Type.EXIT: return "flag";
                case Gate.Type.MILK: return "trophy";
                case Gate.Type.DIARY: return "crown";
                default: return null;
            }
        }

        public void Hide()
        {
            // Runs only while shown, so repeated calls cost nothing.
            if (!_on) return;
            _on = false;

            if (_root != null) _root.gameObject.SetActive(false);

            // So the next run starts from everybody standing where they sit.
            foreach (Chip chip in _chips)
                if (chip != null) chip.Target = Unset;

            // Zero votes make any vote in the next run count as new and bump its door.
            foreach (DoorView view in _doors)
            {
                view.Votes = 0;
                view.BumpAt = double.NegativeInfinity;
            }

            _total = 0f;
            // -1 makes the next clock draw rewrite its text. _doorCount is kept, so the doors stay
            // set for the next Draw.
            _second = -1;
        }

        public void Destroy()
        {
            // Clearing _built and _root lets the next SetDoors or SetExit rebuild everything. A
            // zero door count makes Draw hide until then.
            _on = _built = false;
            _doorCount = 0;

            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
        }

        public void Draw(in DoorVoteMessage state, double stateAt, double now,
                         IReadOnlyList<RosterEntry> roster)
        {
            // With no doors or no hierarchy, the panel hides instead of drawing.
            if (_doorCount == 0 || _root == null || !_built) { Hide(); return; }

            // The first draw after being hidden stamps _since, which starts the appear animation.
            if (!_on)
            {
                _on = true;
                _since = now;
                _root.gameObject.SetActive(true);
            }

            // Seconds since this state arrived. The countdown, the coin's flight and the winner's
            // animation are all timed from it.
            float t = (float)(now - stateAt);

            bool resolved = state.Resolved;
            // The coin is only flown when there are two doors to choose between.
            bool flip = resolved && state.CoinFlip && _doorCount == 2;
            float flipFor = flip ? (float)FlipSeconds : 0f;
            // Without a flip, flipFor is 0, so a resolved state counts as landed at once.
            bool landed = resolved && t >= flipFor;

            // Goes from 0 to 1 over 0.18 s after the panel appears.
            float appear = Mathf.Clamp01((float)((now - _since) / AppearSeconds));
            float fade = appear;

            // For an agreed vote, the fade starts at t = 1.0 and reaches zero at t = 1.3.
            if (resolved)
                fade *= 1f - Mathf.Clamp01((t - (float)(ResultSeconds(in state) - FadeSeconds)) / (float)FadeSeconds);

            _group.alpha = fade;
            float grow = Mathf.Lerp(0.92f, 1f, EaseOut(appear));
            _root.localScale = new Vector3(grow, grow, 1f);

            // How the votes split, which is what the chances are worked out from.
            int total = 0;
            // Counts the roster members whose vote matches each shown door. Votes for other nodes
            // are left out of the total.
            for (int i = 0; i < _doorCount; i++)
            {
                DoorView view = _doors[i];

                int votes = 0;
                for (int s = 0; s < roster.Count; s++)
                    if (state.VoteOf(roster[s].Slot) == view.Node) votes++;

                // A rise in a door's count starts its bump animation.
                if (votes > view.Votes) view.BumpAt = now;

                view.Votes = votes;
                total += votes;
            }

            // With two doors, the clock and the waiting chips sit in the centre. With one door at
            // -130, they sit at +130.
            float infoX = _doorCount == 2 ? 0f : OneDoorX;

            // Passes the seconds since the coin landed, or since resolution when there is no flip.
            for (int i = 0; i < _doorCount; i++)
                DrawDoor(_doors[i], i, in state, flip, landed, landed ? t - flipFor : 0f, total, now);

            DrawChips(in state, roster, infoX, resolved, now);
            DrawClock(in state, t, infoX, resolved, now);
            DrawCoin(in state, flip, t, flipFor);
        }

        void DrawDoor(DoorView view, int index, in DoorVoteMessage state,
                      bool flip, bool decided, float since, int total, double now)
        {
            // Two doors sit at -230 and +230; a single door sits at -130.
            view.X = _doorCount == 2 ? index == 0 ? -TwoDoorsX : TwoDoorsX : -OneDoorX;

            // Refit when the gate's sprite has changed since the picture was taken.
            if (view.Source != null && view.Source.sprite != null && view.Picture.sprite != view.Source.sprite)
                Fit(view, view.Source.sprite);

            // A half sine scales the door 1 → 1.14 → 1 over 0.25 s. With BumpAt at negative
            // infinity, bumped is 1 and the door stays at 1.
            float bumped = Mathf.Clamp01((float)((now - view.BumpAt) / BumpSeconds));
            float grow = 1f + 0.14f * Mathf.Sin(Mathf.PI * bumped);
            float dim = 1f;
            Color glow = Color.clear;

            // Compares against the door the state names, which the shown code only reads once the
            // state is resolved.
            bool chosen = view.Node == state.Door;

            // Once decided, the winner swells to 1.2 with an overshoot and a pulsing gold glow,
            // and the others shrink to 0.88 and dim to 0.3 over WinSeconds.
            if (decided)
            {
                float won = Mathf.Clamp01(since / (float)WinSeconds);

                if (chosen)
                {
                    grow = Mathf.LerpUnclamped(1f, 1.2f, EaseOutBack(won));
                    glow = Gold;
                    glow.a = won * (0.5f + 0.15f * Mathf.Sin(since * 9f));
                }
                else
                {
                    grow = Mathf.Lerp(1f, 0.88f, won);
                    dim = Mathf.Lerp(1f, 0.3f, won);
                }
            }

            view.Root.anchoredPosition = new Vector2(view.X, -DoorY);
            view.Root.localScale = new Vector3(grow, grow, 1f);
            view.Group.alpha = dim;
            view.Glow.color = glow;

            // Shares are shown only during a coin flip. For example, 2 of 3 votes shows "67 %",
            // and -1 leaves the label empty.
            int percent = flip && total > 0 ? Mathf.RoundToInt(100f * view.Votes / total) : -1;

            // The text is rebuilt only when the number changes. The initial int.MinValue forces
            // the first write.
            if (percent != view.Percent)
            {
                view.Percent = percent;
                view.Chance.text = percent < 0 ? "" : percent.ToString(CultureInfo.InvariantCulture) + " %";
            }

            view.Chance.rectTransform.anchoredPosition = new Vector2(view.X, -269f);
            view.Chance.color = decided && chosen ? Gold
                : new Color(1f, 1f, 1f, decided ? 0.45f : 0.9f);
        }

        void DrawChips(in DoorVoteMessage state, IReadOnlyList<RosterEntry> roster,
                       float infoX, bool resolved, double now)
        {
            // Every column starts empty each frame, before the chips are placed.
            for (int d = 0; d < _stack.Length; d++) _stack[d] = 0;

            for (int slot = 0; slot < _chips.Length; slot++)
            {
                Chip chip = _chips[slot];

                RosterEntry entry = null;
                for (int i = 0; i < roster.Count; i++)
                    if (roster[i].Slot == slot) { entry = roster[i]; break; }

                // Chips are shown only for slots in the roster.
                if (chip.Root.gameObject.activeSelf != (entry != null))
                    chip.Root.gameObject.SetActive(entry != null);

                // Unset makes a slot that rejoins jump straight to its place.
                if (entry == null) { chip.Target = Unset; continue; }

                int vote = state.VoteOf(slot);

                // 2 is the index one past the doors, which groups everybody still walking.
                int col = 2;
                // A vote for a node that is not shown leaves the chip among the waiting ones.
                for (int d = 0; d < _doorCount; d++)
                    if (vote >= 0 && _doors[d].Node == vote) col = d;

                bool gathering = col == 2;

                float columnX = gathering ? infoX : _doors[col].X;
                float baseY = FirstRowY;
                float step = RowStep;

                // Each chip in a column sits one row higher: y is -72 for the first, then -42,
                // then -12.
                Vector2 at = new Vector2(columnX, -(baseY - step * _stack[col]++));

                // Waiting chips share one target, so shuffling among them is not counted as a
                // move.
                int target = gathering ? Waiting : vote;

                if (chip.Target != target)
                {
                    bool first = chip.Target == Unset;

                    // The first placement jumps straight there; later ones glide from where
                    // the chip stands.
                    chip.From = first ? at : chip.At;
                    // Negative infinity makes moved equal 1 at once, so the chip snaps.
                    chip.MovedAt = first ? double.NegativeInfinity : now;
                    chip.Target = target;
                }

                // When the target changes mid-glide, the new glide starts from the chip's current
                // spot.
                float moved = Mathf.Clamp01((float)((now - chip.MovedAt) / MoveSeconds));
                chip.At = Vector2.Lerp(chip.From, at, EaseOut(moved));
                chip.Root.anchoredPosition = chip.At;

                // A chip that moves to a door hops on the way.
                float lift = gathering ? 1f : 1f + 0.25f * Mathf.Sin(Mathf.PI * moved);
                // The hop peaks at 1.25 halfway through the move.
                chip.Root.localScale = new Vector3(lift, lift, 1f);

                // Waiting chips are faded, and more so once the vote is resolved.
                chip.Group.alpha = gathering ? (resolved ? 0.4f : 0.85f) : 1f;

                // A teammate who is not ready yet shows a chest instead of the skull.
                bool awaiting = gathering && !resolved && !state.IsReady(slot);

                // The sprite and tint are only written when the face changes.
                Sprite face = PixelIcons.Get(awaiting ? "chest" : "skull");
                if (chip.Skull.sprite != face)
                {
                    chip.Skull.sprite = face;
                    chip.Skull.color = awaiting ? Color.white : TeammateTags.ColorOf(slot);
                }

                // Dots mark a teammate who is ready but has not picked a door yet.
                bool dots = gathering && !resolved && !awaiting;

                // The name and the layout that hugs it are only rebuilt when they change.
                if (chip.ShownName != entry.Name || chip.Dots != dots)
                {
                    chip.ShownName = entry.Name;
                    chip.Dots = dots;
                    chip.Name.text = dots ? entry.Name + " ..." : entry.Name;
                    chip.Name.ForceMeshUpdate();

                    // The name is capped at NameWidth. The skull sits left of it and the backing
                    // spans the name plus 90.
                    float width = Mathf.Min(NameWidth, chip.Name.preferredWidth);

                    chip.Skull.rectTransform.anchoredPosition = new Vector2(14f - width / 2f - 16f, 0f);
                    chip.Back.rectTransform.anchoredPosition = new Vector2(2f, 0f);
                    chip.Back.rectTransform.sizeDelta = new Vector2(width + 90f, CoinSize);
                }
            }
        }

        void DrawClock(in DoorVoteMessage state, float t, float infoX, bool resolved, double now)
        {
            // The vote's own countdown comes first; otherwise the gate's.
            bool voting = state.SecondsLeft >= 0f;
            // A negative value means that countdown is not running.
            bool waiting = !voting && state.GateSeconds >= 0f;

            bool on = !resolved && (voting || waiting);

            if (_clock.activeSelf != on) _clock.SetActive(on);
            // While hidden, -1 makes the clock rewrite its text when it comes back.
            if (!on) { _second = -1; return; }

            // Switching between the vote and the gate countdown restarts the bar's full length.
            if (waiting != _clockWait) { _clockWait = waiting; _total = 0f; }

            float left = voting ? state.SecondsLeft : state.GateSeconds;

            // For example, a state of 10 s that arrived 4 s ago shows 6 s and a bar at 60%.
            float seconds = Mathf.Max(0f, left - t);
            // The longest value seen becomes the full bar, so the bar only shrinks within one
            // countdown.
            _total = Mathf.Max(_total, left);

            // Rounds up: 2.3 s shows "3", and 0 only shows when time is up.
            int whole = Mathf.CeilToInt(seconds);
            if (whole != _second)
            {
                _second = whole;
                _secondAt = now;
                _count.text = whole.ToString(CultureInfo.InvariantCulture);
            }

            // Each new second punches the number to 1.3 times its size, falling back to 1 over
            // 0.25 s.
            float punch = (float)(BumpSeconds - (now - _secondAt));
            if (punch < 0) punch = 0;
            float jump = 1f + 0.3f * (float)(punch / BumpSeconds);

            // Above 3 s the number is white. Below that it shifts from amber to alarm red, for
            // example halfway at 1.5 s. The gate's wait uses its own colour.
            Color color = waiting ? Calm :
                seconds > 3f ? Color.white :
                Color.Lerp(Alarm, Amber, Mathf.Clamp01(seconds / 3f));

            _clockRect.anchoredPosition = new Vector2(infoX, -DoorY);
            _count.rectTransform.localScale = new Vector3(jump, jump, 1f);
            _count.color = color;

            _barFill.sizeDelta = new Vector2(BarWidth * (_total > 0 ? Mathf.Clamp01(seconds / _total) : 0f), 7f);
            _barFillImage.color = color;
        }

        void DrawCoin(in DoorVoteMessage state, bool flip, float t, float landAt)
        {
            if (_coin.gameObject.activeSelf != flip) _coin.gameObject.SetActive(flip);
            if (!flip) return;

            // The coin heads right when the right-hand door won, and left otherwise.
            float landing = _doors[1].Node == state.Door ? 1f : -1f;
            // landAt is FlipSeconds whenever flip is true, so the division never meets zero.
            float u = Mathf.Clamp01(t / landAt);

            float arc = 1f - (1f - u) * (1f - u);
            // The angle sweeps 2.5π. The coin starts at (0, 56), bounces between 56 and 116 down
            // from the top, and lands at (±176, 116), where sin is 1 and cos is 0.
            float a0 = arc * (float)(2.5 * Math.PI);

            float x = landing * Mathf.Sin(a0) * 176f;
            float y = 116f - 60f * Mathf.Abs(Mathf.Cos(a0));

            // Six full turns of the cosine flip the coin's width.
            float spin = Mathf.Cos(arc * 12f * Mathf.PI);
            // After landing, the coin pops to 1.3 times its size and back over 0.25 s.
            float pop = u >= 1f ? 1f + 0.3f * Mathf.Sin(Mathf.PI * Mathf.Clamp01((t - landAt) / 0.25f)) : 1f;

            _coin.anchoredPosition = new Vector2(x, -y);
            // The width is kept at least 0.08 so the coin never vanishes edge-on.
            _coin.localScale = new Vector3((Mathf.Abs(spin) < 0.08f ? 0.08f : spin) * pop, pop, 1f);

            // The skull face shows only while the front side is towards the viewer.
            _coinFace.enabled = spin > 0f;
        }

        /// <summary>
        /// Cubic ease-out from 0 to 1.
        /// </summary>
        static float EaseOut(float x) => 1f - (1f - x) * (1f - x) * (1f - x);

        // The landing is the one that is allowed to overshoot, and only that one.
        static float EaseOutBack(float x)
        {
            // Back easing: it starts at 0, ends at 1, and passes above 1 on the way.
            float s = x - 1f;
            return 1f + 2.70158f * s * s * s + 1.70158f * s * s;
        }

        // ------------------------------------------------------------ construction

        void Build()
        {
            // Returns when already built. A root left over without _built is destroyed and
            // rebuilt.
            if (_root != null && _built) return;

            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            _built = false;

            // _soft falls off quadratically to zero at radius 32. _disc is opaque up to radius 30
            // and fades to zero over the next pixel.
            _soft ??= Disc(d => { float k = Mathf.Max(0f, 1f - d / 32f); return k * k; });
            _disc ??= Disc(d => 31f - d);

            // A fresh hierarchy starts hidden and with no doors.
            _on = false;
            _doorCount = 0;

            _root = UiKit.Rect("DoorVote", _tags.Layer);
            // Top centres the root; its pivot is then moved to its top edge so the panel hangs
            // from PanelTop.
            Top(_root, 0f, PanelTop, 780f, 320f);
            _root.pivot = new Vector2(0.5f, 1f);
            _root.anchoredPosition = new Vector2(0f, -PanelTop);
            _group = _root.gameObject.AddComponent<CanvasGroup>();
            _group.interactable = _group.blocksRaycasts = false;

            for (int i = 0; i < _doors.Length; i++)
            {
                // Each build replaces the views, dropping anything set on the old ones.
                DoorView view = _doors[i] = new DoorView();

                view.Root = UiKit.Rect("Door" + i, _root);
                Top(view.Root, 0f, DoorY, DoorSize, DoorSize);
                view.Group = view.Root.gameObject.AddComponent<CanvasGroup>();
                view.Group.interactable = view.Group.blocksRaycasts = false;

                // Creation order is drawing order, so the glow sits behind the shade, which sits
                // behind the picture.
                view.Glow = Part("Glow", view.Root, _soft, 285f, Color.clear);
                Part("Shade", view.Root, _soft, 255f, new Color(0f, 0f, 0f, 0.75f));

                view.Picture = Part("Picture", view.Root, PixelIcons.Get("door"), DoorSize, Color.white);
                // The Image draws the sprite's mesh, which matches the vertex bounds Fit measures.
                view.Picture.useSpriteMesh = true;

                const float badge = 54f;
                Image pill = Part("Badge", view.Root, _disc, badge, Ink);
                // The badge sits at the door's lower-right corner.
                pill.rectTransform.anchoredPosition = new Vector2(54f, -51f);

                view.Badge = pill.gameObject;
                view.BadgeIcon = Part("Icon", pill.transform, null, 34f, Color.white);
            }

            // One label per door, each showing that door's share of the votes.
            foreach (DoorView view in _doors)
            {
                view.Chance = UiKit.Text("Chance", _root, "", 22f,
                    TextAlignmentOptions.Center, null);
                view.Chance.richText = false;
                UiKit.Outline(view.Chance, 0.22f);
                view.Chance.raycastTarget = false;
                Top(view.Chance.rectTransform, 0f, 269f, 140f, RowStep);
            }

            for (int slot = 0; slot < _chips.Length; slot++)
            {
                Color tint = TeammateTags.ColorOf(slot);
                // Each chip is tinted with its slot's colour.
                Chip chip = _chips[slot] = new Chip();

                chip.Root = UiKit.Rect("Voter" + (slot + 1), _root);
                Top(chip.Root, 0f, FirstRowY, 240f, 40f);
                chip.Group = chip.Root.gameObject.AddComponent<CanvasGroup>();
                chip.Group.interactable = chip.Group.blocksRaycasts = false;

                chip.Back = Part("Back", chip.Root, _soft, CoinSize, new Color(0f, 0f, 0f, 0.55f));
                chip.Skull = Part("Skull", chip.Root, PixelIcons.Get("skull"), 24f, tint);

                chip.Name = UiKit.Text("Name", chip.Root, "", 21f, TextAlignmentOptions.Center, tint);
                chip.Name.richText = false;
                chip.Name.enableWordWrapping = false;
                chip.Name.overflowMode = TextOverflowModes.Ellipsis;
                UiKit.Outline(chip.Name, 0.28f);
                chip.Name.raycastTarget = false;
                Middle(chip.Name.rectTransform, 14f, 0f, NameWidth, 40f);

                // A chip stays hidden until DrawChips finds its slot in the roster.
                chip.Root.gameObject.SetActive(false);
            }

            // -------- the clock: the seconds and the bar.

            _clockRect = UiKit.Rect("Clock", _root);
            // Placed at door height; DrawClock then moves it to infoX.
            Top(_clockRect, 0f, DoorY, 200f, DoorSize - 30f);
            _clock = _clockRect.gameObject;

            _count = UiKit.Text("Seconds", _clockRect, "", 48f, TextAlignmentOptions.Center, null);
            _count.richText = false;
            UiKit.Outline(_count, 0.25f);
            _count.raycastTarget = false;
            Middle(_count.rectTransform, 0f, 8f, 160f, 64f);

            // The bar is placed from its centre, with the fill centred inside the trough.
            Image trough = UiKit.Image("Bar", _clockRect, new Color(0f, 0f, 0f, 0.55f), null);
            trough.raycastTarget = false;
            // The trough is 4 units wider and taller than the fill, leaving a 2-unit border around
            // it.
            Middle(trough.rectTransform, 0f, -40f, BarWidth + 4f, 11f);

            _barFillImage = UiKit.Image("Fill", trough.transform, Color.white, null);
            _barFillImage.raycastTarget = false;
            _barFill = _barFillImage.rectTransform;
            Middle(_barFill, 0f, 0f, BarWidth, 7f);

            _clock.SetActive(false);

            // -------- the coin, shown only for a coin flip.

            _coin = UiKit.Rect("Coin", _root);
            Top(_coin, 0f, DoorY, CoinSize, CoinSize);

            // A smaller gold disc over a darker one forms the rim.
            Part("Rim", _coin, _disc, CoinSize, new Color32(168, 116, 36, 255));
            Part("Gold", _coin, _disc, CoinSize - 9.2f, new Color32(255, 208, 74, 255));

            _coinFace = Part("Face", _coin, PixelIcons.Get("skull"), 23f, new Color(0.55f, 0.36f, 0.1f, 1f));

            _coin.gameObject.SetActive(false);
            // The panel stays hidden until the first Draw.
            _root.gameObject.SetActive(false);

            _built = true;
        }

        // Anchored to the top-centre of the parent, measured downwards from its top edge.
        static void Top(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            // A centred pivot means y is the distance from the parent's top edge to the element's
            // centre.
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        static void Middle(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchor and pivot are both centred, so x and y are offsets from the parent's centre.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        static Image Part(string name, Transform parent, Sprite sprite, float size, Color color)
        {
            // A square image centred on its parent that takes no pointer input.
            Image image = UiKit.Image(name, parent, color, sprite);
            image.type = Image.Type.Simple;
            image.raycastTarget = false;
            Middle(image.rectTransform, 0f, 0f, size, size);
            return image;
        }

        // A round white sprite whose alpha is a function of the distance from the centre,
        // measured at each pixel's centre, with the texture clamped at its edges.
        static Sprite Disc(Func<float, float> alphaAt)
        {
            // No mipmaps; clamping keeps edge pixels from wrapping to the far side.
            Texture2D texture = new Texture2D(Tex, Tex, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;

            Color32[] pixels = new Color32[Tex * Tex];

            for (int y = 0; y < Tex; y++)
            {
                for (int x = 0; x < Tex; x++)
                {
                    float dx = x + 0.5f - 32f;
                    float dy = y + 0.5f - 32f;

                    float alpha = Mathf.Clamp01(alphaAt(Mathf.Sqrt(dx * dx + dy * dy)));

                    pixels[y * Tex + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            texture.SetPixels32(pixels);
            // Uploads the pixels and makes the texture no longer readable from script.
            texture.Apply(false, true);

            // Centre pivot at 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0, 0, Tex, Tex), new Vector2(0.5f, 0.5f), 100f);
        }

        // ------------------------------------------------------------ inner types

        sealed class DoorView
        {
            /// <summary>
            /// Unset until a gate or exit is assigned. Percent starts at int.MinValue so the first
            /// label write always happens.
            /// </summary>
            public int Node = Unset;
            public int Votes;
            public int Percent = int.MinValue;

            public SpriteRenderer Source;

            public RectTransform Root;
            public CanvasGroup Group;
            public Image Glow, Picture, BadgeIcon;
            public GameObject Badge;
            public TextMeshProUGUI Chance;

            public float X, Scale;
            public Vector2 PivotAt;
            public bool Fitted;
            public double BumpAt = double.NegativeInfinity;
        }

        sealed class Chip
        {
            /// <summary>
            /// Unset marks a chip that has not been placed, and negative infinity marks no move in
            /// progress.
            /// </summary>
            public int Target = Unset;
            public double MovedAt = double.NegativeInfinity;

            public string ShownName;
            public bool Dots;

            public RectTransform Root;
            public CanvasGroup Group;
            public Image Skull, Back;
            public TextMeshProUGUI Name;

            public Vector2 From, At;
        }
    }
}
