/*
 * Takes screenshots for launcher test copies, on a timer and on request, and can make every copy
 * frame the host's player. Start stores the coroutine runner and the interval, and when the launch
 * asks for a shared camera it applies two Harmony patches once: one moves the camera onto the
 * host's player, the other fixes the background's random seed. Tick, fed a running time, starts at
 * most one timed capture per interval cell while a room is loaded, and Extra starts tagged
 * captures. Both share _busy, so only one capture runs at a time, and _failed, which an error in
 * Tick or in a capture sets to stop later pictures.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using DamageInsight.Patches;

namespace DamageInsight.Coop.Testing
{
    internal static class CoopShots
    {
        /// <summary>
        /// Seconds between timed pictures, taken from the launch options; zero or less turns off
        /// both Tick and Extra.
        /// </summary>
        private static double _interval;
        /// <summary>
        /// Starts at long.MinValue so the first computed cell always differs and the first Tick can
        /// take a picture.
        /// </summary>
        private static long _lastGrid = long.MinValue;
        /// <summary>
        /// True from the moment a capture coroutine is queued until its finally block runs.
        /// </summary>
        private static bool _busy;
        private static bool _failed;
        private static MonoBehaviour _runner;
        private static string _folder;

        /// <summary>
        /// Once set it stays true; the camera Postfix reads it every frame and does nothing while
        /// it is false.
        /// </summary>
        public static bool SharedCamera { get; private set; }

        public static void Start(MonoBehaviour runner, CoopLaunch launch)
        {
            _runner = runner;
            _interval = launch.ShotSeconds;
            // The SharedCamera check keeps a second Start from patching again. The flag is set
            // even if the patches then fail to apply.
            if (launch.CameraOnHost && !SharedCamera)
            {
                SharedCamera = true;
                var harmony = new Harmony(MyPluginInfo.PLUGIN_GUID + ".coop.shots");
                var cam = PatchRegistry.Apply(harmony, typeof(CameraOnHost));
                Plugin.Log.LogInfo(cam.Ok
                    ? "[CoopTest] camera: on the host's player in every copy"
                    : "[CoopTest] camera patch not applied: " + (cam.Error?.Message ?? "no method"));
                var back = PatchRegistry.Apply(harmony, typeof(SameBackground));
                if (!back.Ok)
                {
                    Plugin.Log.LogWarning("[CoopTest] background patch not applied: " + (back.Error?.Message ?? "no method"));
                }
            }
        }

        public static void Tick(double shown)
        {
            if (_interval <= 0 || _runner == null || CoopTrace.BasePath == null || _busy || _failed)
            {
                return;
            }
            // The time is cut into cells of _interval seconds; with an interval of 5, a time of
            // 12.3 gives cell 2, and no more pictures come until 15.0 gives cell 3.
            long grid = (long)Math.Floor(shown / _interval);
            if (grid == _lastGrid)
            {
                return;
            }
            // The cell is recorded before the room check, so a cell that falls on a loading screen
            // is skipped rather than retried later in the same cell.
            _lastGrid = grid;
            if (!(CoopWorld.Current?.RoomLoaded ?? false))
            {
                return; // loading screens are identical — no point
            }
            try
            {
                if (_folder == null)
                {
                    _folder = CoopTrace.BasePath + ".shots";
                    Directory.CreateDirectory(_folder);
                }
                // Six-digit cell number, then the room as eight hex digits, e.g. cell 2 gives
                // "000002_" followed by the room and ".jpg".
                string name = grid.ToString("000000", CultureInfo.InvariantCulture) + "_" + CoopWorld.CurrentRoom().ToString("x8") + ".jpg";
                // Set before StartCoroutine so no other Tick or Extra queues a second capture
                // meanwhile.
                _busy = true;
                _runner.StartCoroutine(Capture(Path.Combine(_folder, name)));
            }
            catch (Exception e)
            {
                _busy = false;
                _failed = true;
                Plugin.Log.LogWarning("[CoopTest] pictures off: " + e.Message);
            }
        }

        /// <summary>
        /// An extra picture with a tag, numbered in a folder of its own.
        /// </summary>
        public static void Extra(string tag)
        {
            // Stops after 400 extra pictures; a picture asked for while another is still being
            // written is dropped without a log line.
            if (_interval <= 0 || _runner == null || CoopTrace.BasePath == null || _busy || _failed || _extras >= 400)
            {
                return;
            }
            try
            {
                string folder = CoopTrace.BasePath + ".extra";
                Directory.CreateDirectory(folder);
                // _extras is incremented before formatting, so the first extra picture is numbered
                // 0001.
                string name = (++_extras).ToString("0000", CultureInfo.InvariantCulture) + "_" + tag + ".jpg";
                _busy = true;
                _runner.StartCoroutine(Capture(Path.Combine(folder, name)));
            }
            catch (Exception e)
            {
                _busy = false;
                // Unlike Tick, a failure here does not set _failed, so timed pictures carry on.
                Plugin.Log.LogWarning("[CoopTest] no extra picture: " + e.Message);
            }
        }

        private static int _extras;

        private static IEnumerator Capture(string path)
        {
            // Waiting for the end of the frame lets ReadPixels read the finished, rendered frame.
            yield return new WaitForEndOfFrame();
            Texture2D shot = null;
            try
            {
                int w = Screen.width, h = Screen.height;
                shot = new Texture2D(w, h, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                // JPEG quality 80. An error here sets _failed, which ends all later pictures.
                File.WriteAllBytes(path, shot.EncodeToJPG(80));
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("[CoopTest] pictures off: " + e.Message);
            }
            finally
            {
                if (shot != null)
                {
                    UnityEngine.Object.Destroy(shot);
                }
                // In finally, so the texture is destroyed and _busy is cleared even when the read
                // or the write throws.
                _busy = false;
            }
        }

        /// <summary>
        /// On the host this is the local player. On a client it is the copy kept for slot 0, and
        /// only while its object is active. Outside an active session it is null.
        /// </summary>
        private static Characters.Character HostPlayer()
        {
            var world = CoopWorld.Current;
            if (world == null || !world.Active)
            {
                return null;
            }
            if (world.IsHost)
            {
                return Singletons.Singleton<Services.Service>.Instance?.levelManager?.player;
            }
            var copy = CoopRuntime.Instance != null ? CoopRuntime.Instance.CopyOf(0) : null;
            return copy != null && copy.gameObject.activeInHierarchy ? copy : null;
        }

        /// <summary>
        /// While the camera tracks the local player, it is moved after
        /// CameraController.Update onto the host's player (or the copy of it),
        /// clamped to the camera zone like the original position.
        /// </summary>
        [HarmonyPatch(typeof(CameraController), "Update")]
        public static class CameraOnHost
        {
            private static void Prefix(CameraController __instance, out Vector3 __state)
            {
                // Records the camera position before Update runs, so the Postfix can measure the
                // whole move of this frame.
                __state = __instance._position;
            }

            private static void Postfix(CameraController __instance, Vector3 __state)
            {
                try
                {
                    if (!SharedCamera || __instance.pause)
                    {
                        return;
                    }
                    var real = Singletons.Singleton<Services.Service>.Instance?.levelManager?.player;
                    // Applies only while the camera follows the local player, so other targets are
                    // left alone.
                    if (real == null || __instance._targetToTrack != real.transform)
                    {
                        return;
                    }
                    var host = HostPlayer();
                    if (host == null)
                    {
                        return;
                    }
                    var desired = host.transform.position + __instance._offset;
                    // Keeps the camera's own depth; only x and y follow the host.
                    desired.z = __instance._position.z;
                    var clamped = __instance.zone != null ? __instance.zone.GetClampedPosition(__instance._camera, desired) : desired;
                    __instance._position = clamped;
                    // _delta is measured from the position before Update, so it covers both the
                    // controller's own step and this redirect.
                    __instance._delta = clamped - __state;
                    __instance.transform.position = clamped;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The parallax background is seeded with a fixed number while it wakes,
        /// so every copy shows the same one; the previous random state is put
        /// back afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Level.ParallaxBackground), "Awake")]
        public static class SameBackground
        {
            /// <summary>
            /// Harmony hands this saved state from the Prefix to the Postfix of the same call.
            /// </summary>
            private static void Prefix(out UnityEngine.Random.State __state)
            {
                __state = UnityEngine.Random.state;
                UnityEngine.Random.InitState(20261110); // the same backgrounds in every copy
            }

            private static void Postfix(UnityEngine.Random.State __state)
            {
                UnityEngine.Random.state = __state;
            }
        }
    }
}
