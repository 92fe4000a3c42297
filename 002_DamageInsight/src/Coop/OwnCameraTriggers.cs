using System;
using System.Diagnostics;
using System.Reflection;
using Characters;
using Characters.Controllers;
using Characters.Player;
using DamageInsight.Coop.Sync;
using DamageInsight.Patches;
using HarmonyLib;
using Level;
using Level.Adventurer;
using Scenes;
using Runnables;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Keeps the camera this game's own: a teammate's copy stepping into an adventurer arena's camera zone or a camera target's box is refused,
    /// and while this game's player stands in an arena whose fight is on, the arena's camera zone is switched back on if the camera left it.
    /// </summary>
    internal static class OwnCameraTriggers
    {
        /// <summary>
        /// The pace uses unscaled time, so the 0.25 s spacing does not depend on Time.timeScale.
        /// </summary>
        private static float _nextCheck;
        private static Map _zonesOf;
        private static int _repins;
        private static int _traced;

        /// <summary>The arena camera zones of the current map.</summary>
        private static AdventurerCameraZone[] _zones = new AdventurerCameraZone[0];

        /// <summary>Whether the collider belongs to a teammate's copy.</summary>
        private static bool IsCopy(Collider2D collision) => collision != null && CoopCopies.Count > 0 && CoopCopies.IsCopy(collision.GetComponent<Character>());

        /// <summary>Every 0.25 s: when this game's player is inside the start box of an arena whose fight is on and the camera tracks something else,
        /// the zone's camera is switched back on. Only the first 20 repins of a map are traced.</summary>
        internal static void Tick()
        {
            if (CoopWorld.Current?.Active != true)
            {
                return;
            }

            var now = Time.unscaledTime;
            if (now < _nextCheck)
            {
                return;
            }

            _nextCheck = now + 0.25f;
            var level = Map.Instance;
            if (level == null)
            {
                return;
            }

            // The zone list is rebuilt only when the map object changes. Inactive children are
            // included, and each one's isActiveAndEnabled is checked on every tick.
            if (level != _zonesOf)
            {
                _zonesOf = level;
                _zones = level.GetComponentsInChildren<AdventurerCameraZone>(true);
                // The repin limit counts per map.
                _repins = 0;
            }

            if (_zones.Length == 0)
            {
                return;
            }

            var player = Singleton<Service>.Instance?.levelManager?.player;
            // Nothing is repinned while player input is blocked, or while this game's player is
            // not up for targeting.
            if (player == null || !CoopTargeting.Up(player) || PlayerInput.blocked.value)
            {
                return;
            }

            var camera = Scene<GameBase>.instance?.cameraController;
            if (camera == null)
            {
                return;
            }

            foreach (var zone in _zones)
            {
                // A zone is repinned only if its fight is in the Spawned state, the camera is on
                // something other than the zone's target, and this game's player stands in the
                // zone's start box.
                if (zone == null || zone._cameraTarget == null || zone._enemyWave == null || zone._startTrigger == null
                    || zone._enemyWave.state != Wave.State.Spawned || camera._targetToTrack == zone._cameraTarget
                    || !zone.isActiveAndEnabled || !Inside(zone._startTrigger, player.transform.position))
                {
                    continue;
                }

                // The name is read before the zone is switched on, so the trace names the earlier
                // target.
                var was = camera._targetToTrack != null ? camera._targetToTrack.name : "nothing";
                zone.EnableCameraZone();
                // From the 21st repin of a map on, the zone is still switched on, but the repin is
                // not traced.
                if (_repins++ >= 20)
                {
                    break;
                }

                CoopTrace.Write("camera-pinned", CoopWorld.CurrentRoom(), -1, zone.name, "this player in the arena, the camera was on " + was);
                // At most one zone is repinned per tick.
                return;
            }
        }

        /// <summary>Whether the point lies in the box, with its offset and scale.</summary>
        private static bool Inside(BoxCollider2D box, Vector2 point)
        {
            var transform = box.transform;
            // Size scales with lossyScale, and Abs keeps flipped axes working. A 4×2 box at scale
            // (2, -1) gives half-width 4 and half-height 1.
            Vector2 center = transform.TransformPoint(box.offset);
            Vector2 scale = transform.lossyScale;
            var halfWidth = Mathf.Abs(box.size.x * scale.x) * 0.5f;
            var halfHeight = Mathf.Abs(box.size.y * scale.y) * 0.5f;
            return Mathf.Abs(point.x - center.x) <= halfWidth && Mathf.Abs(point.y - center.y) <= halfHeight;
        }

        /// <summary>Traces a refusal, the first 40 only.</summary>
        private static void Trace(Component trigger, string why)
        {
            // _traced is never reset here, so 40 refusals are traced in all.
            if (_traced++ >= 40)
            {
                return;
            }

            CoopTrace.Write("camera-refused", CoopWorld.CurrentRoom(), -1, trigger != null ? trigger.name : "?", why);
        }

        /// <summary>The arena's camera zone: a copy stepping in is refused, and so is a player once the arena's wave is cleared.</summary>
        [HarmonyPatch(typeof(AdventurerCameraZone), "OnTriggerEnter2D")]
        internal static class AdventurerArena
        {
            private static bool Prefix(AdventurerCameraZone __instance, Collider2D collision)
            {
                if (CoopWorld.Current?.Active != true)
                {
                    return true;
                }

                if (IsCopy(collision))
                {
                    // Returning false from a Harmony prefix skips the game's OnTriggerEnter2D.
                    Trace(__instance, "copy");
                    return false;
                }

                var wave = __instance._enemyWave;
                // Once the wave is cleared, any player entering is refused, this game's player
                // included, so walking back into a finished arena does not take the camera.
                if (wave != null && wave.state == Wave.State.Cleared && collision != null)
                {
                    var one = collision.GetComponent<Character>();
                    if (one?.type == Character.Type.Player)
                    {
                        Trace(__instance, "fight over");
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>A camera target's box: a copy stepping in is refused.</summary>
        [HarmonyPatch(typeof(CameraTargetChanger), "OnTriggerEnter2D")]
        internal static class TargetEnter
        {
            private static bool Prefix(CameraTargetChanger __instance, Collider2D collision)
            {
                if (CoopWorld.Current?.Active != true || !IsCopy(collision))
                {
                    return true;
                }

                Trace(__instance, "copy in");
                return false;
            }
        }

        /// <summary>A camera target's box: a copy stepping out is refused.</summary>
        [HarmonyPatch(typeof(CameraTargetChanger), "OnTriggerExit2D")]
        internal static class TargetExit
        {
            private static bool Prefix(Collider2D collision)
            {
                // A copy's exit is refused as well, so a copy leaving the box cannot undo the
                // target this player set.
                return CoopWorld.Current?.Active != true || !IsCopy(collision);
            }
        }

        /// <summary>Traces what the game's camera starts tracking and who asked, up to 40 rows per room.</summary>
        [HarmonyPatch(typeof(CameraController), "StartTrack")]
        internal static class TrackTrace
        {
            private static uint _room;
            private static int _rows;

            private static void Prefix(CameraController __instance, Transform target)
            {
                try
                {
                    // Only real target changes on the scene's own camera controller are traced.
                    if (CoopWorld.Current?.Active != true || target == null || __instance._targetToTrack == target
                        || __instance != Scene<GameBase>.instance?.cameraController)
                    {
                        return;
                    }

                    var room = CoopWorld.CurrentRoom();
                    if (room != _room)
                    {
                        _room = room;
                        _rows = 0;
                    }

                    // The row count restarts whenever the room changes.
                    if (_rows++ < 40)
                    {
                        CoopTrace.Write("camera-track", room, -1, target.name, Caller());
                    }
                }
                catch (Exception)
                {
                }
            }

            /// <summary>The nearest caller outside the camera, this patch and Harmony, within ten frames.</summary>
            private static string Caller()
            {
                // Skipping 2 frames leaves out Caller and Prefix themselves.
                var frames = new StackTrace(2, false).GetFrames();
                if (frames == null)
                {
                    return "?";
                }

                // At most ten frames are looked at, so a deep stack costs no more than that.
                for (var i = 0; i < frames.Length && i < 10; i++)
                {
                    var method = frames[i].GetMethod();
                    var type = method?.DeclaringType;
                    if (type == null || type == typeof(CameraController) || type == typeof(TrackTrace))
                    {
                        continue;
                    }

                    if ((type.Namespace ?? "").StartsWith("HarmonyLib", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    return (type.DeclaringType != null ? type.DeclaringType.Name + "/" : "") + type.Name + "." + method.Name;
                }

                return "?";
            }
        }
    }
}
