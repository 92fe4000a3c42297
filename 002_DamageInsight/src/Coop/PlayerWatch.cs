using System;
using System.Collections.Generic;
using System.Text;
using Characters;
using Characters.Controllers;
using Level;
using Services;
using Singletons;
using UI;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Samples the local player once per tick and hands the three texts to PlayerWatchLogic, which
    /// decides what is a change and what is an anomaly.
    /// </summary>
    internal static class PlayerWatch
    {
        private static PlayerWatchLogic _logic;

        // Remembered per frame.
        private static int   _hiddenMask = 0;
        private static string _hiddenText = "";
        private static readonly List<object> LastHolders = new List<object>();
        private static string _controlsText = "";
        private static Transform _lastParent;
        private static string _parentText = "";

        public static void Tick()
        {
            var world = CoopWorld.Current;
            if (world?.Active != true) { return; }

            var player = Singleton<Service>.Instance?.levelManager?.player;

            // The flag is set before subscribing, so the log handler is added only once however
            // often Tick runs.
            if (!_stuckListened)
            {
                _stuckListened = true;
                Application.logMessageReceived += OnUnityLog;
            }
            if (player != null && world.RoomLoaded && !world.Busy) { SamplePositions(player, Time.unscaledTimeAsDouble); }

            // Created on the first active tick. Changes go to the journal only, while anomalies
            // also go to the BepInEx log as warnings.
            if (_logic == null)
            {
                _logic = new PlayerWatchLogic((part, text) =>
                    {
                        CoopTrace.Write("player-state", CoopWorld.CurrentRoom(), -1, part.ToString().ToLowerInvariant(), text);
                    },
                    anomaly =>
                    {
                        CoopTrace.Write("anomaly", CoopWorld.CurrentRoom(), -1, null, anomaly);
                        Plugin.Log.LogWarning("[Coop] anomaly: " + anomaly);
                    });
            }

            // Menu, dialogue or a revive animation: nothing is blocked and no one is hidden. An empty sample
            // restarts the timer, so a member still counts for as long as the game keeps him away.
            bool menu = player == null || world.Busy || !world.RoomLoaded || player.health == null || player.health.dead || CoopRevive.Current?.IsDown(player) == true;
            double now = Time.unscaledTimeAsDouble;
            // Sending empty texts ends every open track, so a menu or a revive never counts toward
            // the hidden or blocked limits.
            if (menu) { _logic.Sample(now, "", "", ""); return; }

            _logic.Sample(now, HiddenText(player), ControlsText(), ParentText(player));
        }

        /// <summary>
        /// Seconds the controls have been blocked. This is zero before the first tick and whenever
        /// nothing blocks them.
        /// </summary>
        public static double BlockedFor => _logic?.For(PlayerWatchLogic.Part.Controls, Time.unscaledTimeAsDouble) ?? 0d;

        /// <summary>Why the local player cannot be seen or attacked, or empty.</summary>
        internal static string HiddenText(Character player)
        {
            // The text is rebuilt only when the mask changes. The starting mask 0 already matches
            // the starting empty text.
            int mask = HiddenMask(player);
            if (mask == _hiddenMask) { return _hiddenText; }
            _hiddenMask = mask;
            var text = new StringBuilder();
            void Add(int bit, string what)
            {
                if ((mask & bit) == 0) { return; }
                if (text.Length > 0) { text.Append(", "); }
                text.Append(what);
            }
            // The bits are the same ones HiddenMask sets. For example, mask 9 gives "collider off,
            // out of view (Visibility)".
            Add(1, "collider off");
            Add(2, "renderer off");
            Add(4, "attach off");
            Add(8, "out of view (Visibility)");
            Add(16, "object off");
            return _hiddenText = text.ToString();
        }

        /// <summary>Turns back on what hides the local player, returning what it turned back on or null. A member is hidden by the switches below, and a stranger cannot attack one that is hidden.</summary>
        public static string Repair(Character player)
        {
            // Each switch is turned on only if it is off, so the returned list names only what
            // actually changed.
            if (player == null) { return null; }
            var what = new List<string>();

            // The collider.
            if (player.collider != null && !player.collider.enabled) { player.collider.enabled = true; what.Add("collider"); }

            // The body's renderer, then the renderer of each equipped weapon, which keeps its own flag.
            var body  = player.spriteEffectStack?.mainRenderer;
            var weapons = player.playerComponents?.inventory?.weapon?.weapons;
            if (body != null && !body.enabled) { body.enabled = true; what.Add("renderer"); }
            if (weapons != null)
            {
                foreach (var weapon in weapons)
                {
                    var part = weapon != null && weapon.equipped != null ? weapon.equipped.GetComponent<SpriteRenderer>() : null;
                    // The body renderer is skipped here so it is neither counted nor reported
                    // twice.
                    if (part != null && part != body && !part.enabled) { part.enabled = true; what.Add("renderer of " + weapon.name); }
                }
            }
            if (player.attach != null && !player.attach.activeSelf) { player.attach.SetActive(true); what.Add("attach"); }
            var seen = player.playerComponents?.visibility;
            if (seen != null && !seen.visible) { seen.SetVisible(true); what.Add("Visibility"); }
            return what.Count == 0 ? null : string.Join(", ", what);
        }

        /// <summary>What holds the player still: dialogues, fades, boss intros and the like, or empty. Some of those turn attacking off too.</summary>
        private static string ControlsText()
        {
            var holders = PlayerInput.blocked._list;
            // An open dialogue counts as not blocked, so only blocking without a dialogue can grow
            // into an anomaly. Clearing LastHolders forces a rebuild on the next blocked frame.
            if (holders == null || holders.Count == 0 || Dialogue.anyDialogueOpened) { LastHolders.Clear(); return _controlsText = ""; }
            bool same = holders.Count == LastHolders.Count;
            // Holders are compared by reference and in order. The same holders in a different
            // order rebuild the text.
            for (int i = 0; same && i < holders.Count; i++) { same = holders[i] == LastHolders[i]; }
            if (same) { return _controlsText; }
            LastHolders.Clear(); LastHolders.AddRange(holders);
            return _controlsText = HolderNames();
        }

        public static string HolderNames()
        {
            var holders = PlayerInput.blocked._list;
            if (holders == null || holders.Count == 0) { return ""; }
            var text = new StringBuilder();
            foreach (var holder in holders)
            {
                if (text.Length > 0) { text.Append(", "); }
                text.Append(NameOf(holder));
            }
            return text.ToString();
        }

        private static string NameOf(object holder)
        {
            switch (holder)
            {
                case null: return "null";
                case UnityEngine.Object unity:
                    // Unity's == reports a destroyed object as null while the reference is still
                    // set. Its name can no longer be read, so only the type is shown.
                    return unity == null ? "destroyed " + holder.GetType().Name : unity.name + " (" + holder.GetType().FullName + ")";
                default: return holder.GetType().FullName;
            }
        }

        /// <summary>Lets the game forget holders whose object was removed without releases. Returns how many.</summary>
        public static int FreeDestroyedHolders()
        {
            var list = PlayerInput.blocked._list;
            // The same Unity null test, so only destroyed objects are removed. Live holders and
            // plain C# holders stay.
            return list == null ? 0 : list.RemoveAll(holder => holder is UnityEngine.Object unity && unity == null);
        }

        /// <summary>Forgets every holder, returning their names.</summary>
        public static string FreeAllHolders()
        {
            // Names are read before the list is cleared so the caller learns what was dropped.
            string names = HolderNames();
            var list = PlayerInput.blocked._list;
            list?.Clear();
            return names;
        }

        private static string ParentText(Character player)
        {
            var parent = player.transform.parent;
            if (parent == _lastParent) { return _parentText; }
            _lastParent = parent;
            // No parent and "GameBase" both count as normal and give an empty text. Other parents
            // are compared by reference, not by name.
            return _parentText = parent == null || parent.name == "GameBase" ? "" : parent.name;
        }

        // Where each character was when last written, to keep the journals short.
        private static readonly Dictionary<Character, (Vector2 spot, bool grounded, double at)> LastWritten = new Dictionary<Character, (Vector2, bool, double)>();
        private static double _nextPositions;

        // The game can leave a character inside its terrain, and logs when it moves one out of there.
        private static bool _stuckListened;

        /// <summary>Writes to the journal when the game moved a character out of its terrain.</summary>
        private static void OnUnityLog(string message, string stackTrace, LogType type)
        {
            // Only the game's own message is matched, by its exact ending, with an ordinal
            // comparison.
            if (message == null || !message.EndsWith("is stucked in the terrain. It was moved to last valid position.", StringComparison.Ordinal)) { return; }
            try
            {
                var world = CoopWorld.Current;
                var player = Singleton<Service>.Instance?.levelManager?.player;
                var map = Map.Instance;
                if (world?.Active != true || player == null || map == null) { return; }
                // Each instance names itself: "The character MikorAggro is stucked...".
                int cut = message.IndexOf(" is stucked", StringComparison.Ordinal);
                // The name is the text between the prefix and " is stucked". It becomes "?" when
                // the prefix is missing or the name would be empty.
                string who = message.StartsWith("The character ", StringComparison.Ordinal) && cut > "The character ".Length
                    ? message.Substring("The character ".Length, cut - "The character ".Length) : "?";
                // Other characters are logged by name only, without a position.
                if (who != player.name)
                {
                    CoopTrace.Write("stuck-moved", CoopWorld.CurrentRoom(), -1, who, "the game moved it out of the terrain");
                    return;
                }
                // Positions are taken relative to the map origin, the same frame SamplePositions
                // uses.
                Vector2 spot = (Vector2)player.transform.position - (Vector2)map.transform.position;
                CoopTrace.Write("stuck-moved", CoopWorld.CurrentRoom(), -1, "this player",
                    "the game moved it out of the terrain from " + CoopTrace.Spot(spot) + ", wall: " + CoopTrace.WallNear(player),
                    slot: EnemySync.TraceSlotOf(player));
            }
            catch (Exception) { /* a log line must never cost a frame */ }
        }

        /// <summary>Where each character of the room is, against where it last was. Only on change, so a character asleep writes nothing.</summary>
        private static void SamplePositions(Character player, double now)
        {
            if (now < _nextPositions) { return; }
            // Positions are sampled at most once a second of unscaled time.
            _nextPositions = now + 1.0;
            var map = Map.Instance;
            if (map == null) { return; }
            // Past 16 entries the whole table is dropped rather than pruned. Every character is
            // then written again on the next sample.
            if (LastWritten.Count > 16) { LastWritten.Clear(); }
            Vector2 origin = map.transform.position;
            WritePosition(player, origin, now, own: true);
            foreach (var copy in CoopCopies.All)
            {
                if (copy != null && copy.gameObject.activeInHierarchy) { WritePosition(copy, origin, now, own: false); }
            }
        }

        private static void WritePosition(Character c, Vector2 origin, double now, bool own)
        {
            Vector2 spot = (Vector2)c.transform.position - origin;
            bool grounded = c.movement != null && c.movement.isGrounded;
            // A write is skipped while under 10 s have passed, the move is under 0.5 units
            // (squared 0.25) and grounding is unchanged. A move of 0.4 gives 0.16 and is skipped.
            if (LastWritten.TryGetValue(c, out var last) && now - last.at < 10.0 && (spot - last.spot).sqrMagnitude < 0.25f && last.grounded == grounded) { return; }
            LastWritten[c] = (spot, grounded, now);
            // The terrain test is made only for the local player.
            bool inTerrain = own && c.movement?.controller != null && c.movement.controller.IsInTerrain();
            CoopTrace.Write("pos", CoopWorld.CurrentRoom(), -1, own ? "this player" : "copy",
                CoopTrace.Spot(spot) + (grounded ? " ground" : " air") + (inTerrain ? " IN THE TERRAIN" : ""),
                slot: EnemySync.TraceSlotOf(c));
        }

        private static int HiddenMask(Character player)
        {
            int mask = 0;
            if (player.collider != null && !player.collider.enabled) { mask |= 1; }
            var body = player.spriteEffectStack?.mainRenderer;
            if (body != null && !body.enabled) { mask |= 2; }
            if (player.attach != null && !player.attach.activeSelf) { mask |= 4; }
            // The game's own visibility flag.
            var seen = player.playerComponents?.visibility;
            if (seen != null && !seen.visible) { mask |= 8; }
            // An object that is off in the hierarchy sets bit 16 on top of whatever the other
            // switches show.
            if (!player.gameObject.activeInHierarchy) { mask |= 16; }
            return mask;
        }
    }
}
