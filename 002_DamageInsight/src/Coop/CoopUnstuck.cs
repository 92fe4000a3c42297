/*
 * Moves the local player onto the nearest active teammate copy during a co-op session. This
 * happens when the unstuck key is pressed, or automatically when the player stays inside terrain.
 * Tick runs the terrain watch every call and then handles the key. Go first restores visibility
 * and lets go of destroyed control holders. If the controls are still blocked, it asks for a
 * second press within three seconds before freeing every holder; otherwise it teleports, subject
 * to a ten-second cooldown that both paths set. A Harmony prefix stops copies from changing camera
 * zones.
 */
using Characters;
using Characters.Controllers;
using Characters.Movements;
using DamageInsight.Lang;
using HarmonyLib;
using Level;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    internal static class CoopUnstuck
    {
        /// <summary>
        /// Both the key path and the automatic path set _next, but only Go checks it, so an
        /// automatic move also delays the next key move.
        /// </summary>
        private const float CooldownSeconds = 10f;
        private static float _next;

        /// <summary>
        /// A second press before _freeArmedUntil frees the holders; zero means disarmed.
        /// </summary>
        private const float FreeConfirmSeconds = 3f;
        private static float _freeArmedUntil;

        /// <summary>
        /// A stay inside terrain counts as an episode after 0.8 s. Two episodes whose counts fall
        /// within 15 s of each other, or one stay of 5 s, trigger a move. _insideSince is -1 while
        /// not inside. _lastTime starts at -100 so the first episode always counts as 1.
        /// </summary>
        private const float EpisodeSeconds = 0.8f;
        private const float LongSeconds = 5f;
        private const float AgainSeconds = 15f;
        private static float _insideSince = -1f;
        private static bool _counted;
        private static int _times;
        private static float _lastTime = -100f;

        public static void Tick()
        {
            WatchTerrain();

            if (Plugin.CoopUnstuckKey == null || !Plugin.CoopUnstuckKey.Value.IsDown()) return;
            // Ignore the key while text is being typed or a window is open.
            if (UI.TextInput.IsTyping() || UI.SettingsPage.IsOpen || Codex.CodexWindow.IsOpen
                || UI.CombatLogWindow.IsOpen)
                return;
            CoopWorld world = CoopWorld.Current;
            if (world?.Active != true) return;

            // Go returns a message to show, or null when nothing should be shown.
            string reason = Go(world, true);
            if (reason != null) UI.Notice.Show("unstuck", reason, 4f);
        }

        /// <summary>
        /// Runs Go with key false, so blocked controls return null and are never freed by the
        /// two-press path.
        /// </summary>
        internal static string ForTest()
        {
            CoopWorld world = CoopWorld.Current;
            if (world == null || !world.Active) return "no session";
            return Go(world, false);
        }

        private static string Go(CoopWorld world, bool key)
        {
            Character player = Service.Instance?.levelManager?.player;
            CoopRevive revive = CoopRevive.Current;
            // The down check comes first so a downed player gets that message rather than the
            // loading one. An open dialogue returns silently.
            if (player != null && revive != null && revive.IsDown(player))
                return Loc.T("Not while you are down.");
            if (player == null || player.health == null || player.health.dead
                || world.Busy || !world.RoomLoaded || Map.Instance == null)
                return Loc.T("Please wait until the room has loaded.");
            if (global::UI.Dialogue.anyDialogueOpened) return null;

            uint room = CoopWorld.CurrentRoom();

            // A non-null result names what Repair fixed. It then suppresses the cooldown and
            // no-teammate messages below, since the visibility notice was already shown.
            string repaired = PlayerWatch.Repair(player);
            if (repaired != null)
            {
                CoopTrace.Write("unstuck-repair", room, -1, null, repaired);
                Plugin.Log.LogWarning("[Coop] unstuck: the player was hidden, fixed: " + repaired);
                UI.Notice.Show("unstuck-repair", Loc.T("You are visible again."), 4f);
            }

            if (PlayerInput.blocked.value)
            {
                int released = PlayerWatch.FreeDestroyedHolders();
                if (released > 0)
                {
                    CoopTrace.Write("unstuck-free", room, -1, null, "destroyed holders", released);
                    Plugin.Log.LogWarning("[Coop] unstuck: let go of " + released + " destroyed control holder(s)");
                }
            }

            // Blocked is read again because letting go of destroyed holders may have unblocked the
            // controls.
            if (PlayerInput.blocked.value)
            {
                if (!key) return null;

                float pressedAt = Time.unscaledTime;
                string holders = PlayerWatch.HolderNames();
                // Example: a press at 10 s arms until 13 s; a press at 12 s frees all holders and
                // disarms; a press at 14 s instead re-arms until 17 s.
                if (pressedAt < _freeArmedUntil)
                {
                    _freeArmedUntil = 0f;
                    PlayerWatch.FreeAllHolders();
                    CoopTrace.Write("unstuck-free", room, -1, null, holders);
                    Plugin.Log.LogWarning("[Coop] unstuck: the controls were held by " + holders
                        + " (for " + PlayerWatchLogic.Span(PlayerWatch.BlockedFor) + "); let go");
                    return Loc.T("The controls are free again.");
                }
                _freeArmedUntil = pressedAt + FreeConfirmSeconds;
                CoopTrace.Write("unstuck-blocked", room, -1, null, holders);
                return Loc.T("Something holds the controls (a scene?). Press the key again within 3 s to free them.");
            }

            float now = Time.unscaledTime;
            // Example: _next 25 and now 21.3 give CeilToInt(3.7) = 4 s.
            if (now < _next)
                return repaired == null ? Loc.F("You can go to a teammate again in {0} s.", Mathf.CeilToInt(_next - now)) : null;

            // The wall is read before ToTeammate moves the player, so it describes where the
            // player was.
            string wall = CoopTrace.WallNear(player);
            Character friend = ToTeammate(player);
            if (friend == null) return repaired == null ? Loc.T("No teammate in this room.") : null;

            // The cooldown starts only when a teammate was actually reached.
            _next = now + CooldownSeconds;
            CoopTrace.Write("unstuck", CoopWorld.CurrentRoom(), -1, null,
                CoopTrace.NameOf(friend) + ", wall: " + wall);
            return null;
        }

        /// <summary>
        /// Picks the active copy with the smallest squared 2D distance; on a tie the first one
        /// wins. With no active copy it returns null and leaves the player in place. The z is kept
        /// from the player, and SyncTransforms lets physics queries see the new position right
        /// away.
        /// </summary>
        private static Character ToTeammate(Character player)
        {
            Character best = null;
            float bestDistance = float.MaxValue;
            foreach (Character copy in CoopCopies.All)
            {
                if (copy == null || !copy.gameObject.activeInHierarchy) continue;
                float d = ((Vector2)(copy.transform.position - player.transform.position)).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = copy;
                }
            }
            if (best == null) return null;

            Vector3 at = best.transform.position;
            player.transform.position = new Vector3(at.x, at.y, player.transform.position.z);
            Physics2D.SyncTransforms();
            FollowCamera(at);
            return best;
        }

        private static void WatchTerrain()
        {
            // Does nothing unless auto unstuck is on and at least one copy exists.
            if (Plugin.CoopAutoUnstuck?.Value != true || CoopCopies.Count == 0) return;

            CoopWorld world = CoopWorld.Current;
            Character me = Service.Instance?.levelManager?.player;
            CharacterController2D controller = me != null && me.movement != null ? me.movement.controller : null;
            CoopRevive revive = CoopRevive.Current;

            // Any of these resets the timer, so an episode must be one unbroken stay inside
            // terrain.
            bool busy = world?.Active != true || controller == null || world.Busy || !world.RoomLoaded
                || me.health == null || me.health.dead
                || (revive != null && revive.IsDown(me))
                || PlayerInput.blocked.value || global::UI.Dialogue.anyDialogueOpened
                || me.collider == null || !me.collider.enabled
                || ResolverStopped(me)
                || !controller.IsInTerrain();
            if (busy)
            {
                _insideSince = -1f;
                return;
            }

            float now = Time.unscaledTime;
            // The first frame inside only records the start time.
            if (_insideSince < 0f)
            {
                _insideSince = now;
                _counted = false;
                return;
            }
            float insideFor = now - _insideSince;
            // Each stay is counted at most once. A gap over 15 s since the last count restarts the
            // tally at 1.
            if (!_counted && insideFor >= EpisodeSeconds)
            {
                _counted = true;
                _times = now - _lastTime <= AgainSeconds ? _times + 1 : 1;
                _lastTime = now;
            }

            // A trigger clears the tally and the stay, even when no teammate is found.
            if (_times < 2 && insideFor < LongSeconds) return;
            _times = 0;
            _insideSince = -1f;

            string wall = CoopTrace.WallNear(me);
            Character friend = ToTeammate(me);
            if (friend == null) return;
            _next = now + CooldownSeconds;
            CoopTrace.Write("unstuck-auto", CoopWorld.CurrentRoom(), -1, null,
                CoopTrace.NameOf(friend) + ", wall: " + wall, insideFor);
            Plugin.Log.LogWarning("[Coop] unstuck: stuck inside the terrain (" + insideFor.ToString("0.0")
                + " s, the game's fix didn't help): moved to the teammate");
            UI.Notice.Show("unstuck", Loc.T("You were stuck inside a wall: you are with your teammate now."), 4f);
        }

        /// <summary>
        /// The StuckResolver is looked up again only when the player object changes.
        /// </summary>
        private static Character _resolverOf;
        private static StuckResolver _resolver;

        private static bool ResolverStopped(Character player)
        {
            if (_resolverOf != player)
            {
                _resolverOf = player;
                _resolver = player.GetComponent<StuckResolver>();
            }
            // When the resolver's stop flag is set, the automatic watch counts as busy.
            return _resolver != null && _resolver.stop.value;
        }

        private static void FollowCamera(Vector3 at)
        {
            Map map = Map.Instance;
            // The first enabled zone whose collider contains the target point becomes the map's
            // zone. If none matches, the current zone is kept before SetCameraZoneOrDefault
            // applies it.
            foreach (CameraZoneChanger zone in map.GetComponentsInChildren<CameraZoneChanger>())
            {
                Collider2D col = zone.GetComponent<Collider2D>();
                if (col != null && col.enabled && zone._cameraZone != null && col.OverlapPoint(at))
                {
                    map.cameraZone = zone._cameraZone;
                    break;
                }
            }
            map.SetCameraZoneOrDefault();

            Scenes.GameBase scene = Scenes.GameBase.instance;
            if (scene == null) return;
            scene.cameraController?.Move(at);
            scene.minimapCameraController?.Move(at);
        }

        [HarmonyPatch(typeof(CameraZoneChanger), "OnTriggerEnter2D")]
        internal static class OwnCameraZone
        {
            /// <summary>
            /// Returning false skips the game's OnTriggerEnter2D, so a teammate copy entering a
            /// zone does not switch the local camera.
            /// </summary>
            private static bool Prefix(Collider2D collision)
            {
                return collision == null || !CoopCopies.IsCopy(collision.GetComponent<Character>());
            }
        }
    }
}
