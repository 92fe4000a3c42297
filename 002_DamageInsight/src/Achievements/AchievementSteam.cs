using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;

namespace DamageInsight.Achievements
{
    /// <summary>
    /// The Steam side of the list: whether the account holds an achievement and since when, how common each one is,
    /// and the achievement icons, which are cached on disk once fetched.
    /// </summary>
    public static class AchievementSteam
    {
        /// <summary>
        /// Each id keeps both sprites, so toggling between earned and locked never rebuilds a
        /// texture.
        /// </summary>
        private static readonly Dictionary<string, (Sprite Normal, Sprite Locked)> Icons = new Dictionary<string, (Sprite, Sprite)>();
        /// <summary>
        /// Ids whose icon Steam has not delivered yet; only these are held to the half-second retry
        /// pace.
        /// </summary>
        private static readonly HashSet<string> Waiting = new HashSet<string>();
        /// <summary>
        /// Failed icon fetches per id; past MaxTries an id is never asked of Steam again, so an
        /// icon Steam never has stops costing calls.
        /// </summary>
        private static readonly Dictionary<string, int> Tries = new Dictionary<string, int>();
        /// <summary>
        /// Set once on the first Steam exception and never cleared, so a missing Steam is not
        /// probed again for the rest of the session.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// The global percentages are requested at most once per session, even if that first
        /// request yields nothing.
        /// </summary>
        private static bool _percentsRequested;
        private static float _nextIconTry;
        private const int MaxTries = 40;

        private static string IconFolder => Path.Combine(BepInEx.Paths.BepInExRootPath, "DamageInsight", "AchievementIcons");

        private static bool Ready
        {
            get
            {
                // Once Steam has thrown, every caller gets false without touching SteamAPI again.
                if (_broken)
                    return false;
                try { return SteamAPI.IsSteamRunning(); }
                catch (Exception e)
                {
                    _broken = true;
                    Plugin.Log.LogInfo($"Achievements: Steam is not there ({e.GetType().Name}); Steam's state, percentages and icons are left out");
                    return false;
                }
            }
        }

        /// <summary>Steam's word on one achievement: whether the account holds it, and when it was unlocked. False when there is no Steam to ask.</summary>
        public static bool TryState(string id, out bool achieved, out DateTime? atUtc)
        {
            achieved = false;
            atUtc = null;
            if (!Ready)
                return false;
            uint unix;
            try
            {
                // A false here means Steam has no such achievement or no stats loaded yet;
                // achieved may then be left as Steam set it.
                if (!SteamUserStats.GetAchievementAndUnlockTime(id, out achieved, out unix))
                    return false;
                // Steam reports 0 for an unknown unlock time, which stays null instead of becoming
                // 1970.
                if (achieved && unix > 0)
                    atUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unix);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// How many players hold the achievement, 0..100, asking Steam for the figures the first time. Steam answers
        /// that request later; until then there is no value.
        /// </summary>
        public static double? Percent(string id)
        {
            if (!Ready)
                return null;
            try
            {
                if (!_percentsRequested)
                {
                    // Set before the call, so a request that throws is still not repeated.
                    _percentsRequested = true;
                    SteamUserStats.RequestGlobalAchievementPercentages();
                }
                // Returns no value until Steam's answer to the request has arrived.
                return SteamUserStats.GetAchievementAchievedPercent(id, out float percent)
                    ? percent
                    : (double?)null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The icon of an achievement, in colour or greyed out. Null while no icon is to be had, from disk or from Steam.
        /// </summary>
        public static Sprite Icon(string id, bool grey)
        {
            if (string.IsNullOrEmpty(id))
                return null;
            if (Icons.TryGetValue(id, out var pair))
                return grey ? pair.Locked : pair.Normal;

            // The disk cache comes first; Steam is asked only for icons never saved before.
            Texture2D tex = FromDisk(id) ?? FromSteam(id);
            if (tex == null)
                return null;
            // Both sprites are built together, so the grey copy always matches the colour icon.
            pair = (MakeSprite(tex), MakeSprite(Greyed(tex)));
            Icons[id] = pair;
            return grey ? pair.Locked : pair.Normal;
        }

        /// <summary>Whether some icon is still awaited from Steam.</summary>
        public static bool AnyWaiting => Waiting.Count > 0;

        private static Texture2D FromDisk(string id)
        {
            try
            {
                string path = Path.Combine(IconFolder, id + ".png");
                if (!File.Exists(path))
                    return null;
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's
                // dimensions.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                return tex.LoadImage(File.ReadAllBytes(path)) ? tex : null;
            }
            catch (Exception) { return null; }
        }

        private static Texture2D FromSteam(string id)
        {
            // A waiting id is retried at most every half second, and not at all once it has failed
            // more than MaxTries times; an id seen for the first time passes straight through.
            if (!Ready || (Time.unscaledTime < _nextIconTry && Waiting.Contains(id)) || (Tries.TryGetValue(id, out int tries) && tries > MaxTries))
                return null;
            try
            {
                int handle = SteamUserStats.GetAchievementIcon(id);
                // A zero handle or zero size means Steam is still loading the image, so the
                // attempt counts as a try, not a failure of Steam.
                if (handle == 0 || !SteamUtils.GetImageSize(handle, out uint w, out uint h) || w == 0 || h == 0)
                {
                    Tries[id] = (Tries.TryGetValue(id, out int n) ? n : 0) + 1;
                    // With MaxTries at 40 and 0.5 s between tries, an icon is awaited for roughly
                    // 20 seconds before giving up.
                    if (Tries[id] > MaxTries)
                    {
                        Waiting.Remove(id);
                        return null;
                    }
                    Waiting.Add(id);
                    // One shared timestamp, so all waiting icons are retried in the same frame
                    // rather than staggered.
                    _nextIconTry = Time.unscaledTime + 0.5f;
                    return null;
                }

                // RGBA, four bytes per pixel: a 64x64 icon needs 16384 bytes.
                var raw = new byte[w * h * 4];
                if (!SteamUtils.GetImageRGBA(handle, raw, raw.Length))
                    return null;

                // Steam's rows run top-down, Unity's textures bottom-up, so the rows are flipped.
                var flipped = new byte[raw.Length];
                // Bytes in one row; with w = 64 that is 256.
                int row = (int)w * 4;
                for (int y = 0; y < h; y++)
                    Buffer.BlockCopy(raw, y * row, flipped, ((int)h - 1 - y) * row, row);
                var tex = new Texture2D((int)w, (int)h, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(flipped);
                tex.Apply();

                // Removed before the disk write, so a failed write still leaves the icon shown and
                // not awaited.
                Waiting.Remove(id);
                try
                {
                    Directory.CreateDirectory(IconFolder);
                    File.WriteAllBytes(Path.Combine(IconFolder, id + ".png"), tex.EncodeToPNG());
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Achievements: icon {id} not cached: {e.Message}");
                }
                return tex;
            }
            catch (Exception) { Waiting.Remove(id); return null; }
        }

        /// <summary>A dimmed, slightly warm grey copy of the icon, for achievements not yet earned.</summary>
        private static Texture2D Greyed(Texture2D source)
        {
            Color32[] pixels = source.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // Luminance weights 0.30/0.59/0.11, squeezed into 0.08..0.83 so black stays
                // faintly visible and white is dimmed.
                float lift = ((p.r * 0.30f + p.g * 0.59f + p.b * 0.11f) / 255f) * 0.75f + 0.08f;
                // Red raised and blue lowered by a few percent give the warm tint; alpha is kept
                // as is.
                pixels[i] = new Color(lift * 1.06f, lift, lift * 0.9f, p.a / 255f);
            }
            var tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }

        private static Sprite MakeSprite(Texture2D texture)
        {
            // Clamp stops the bilinear filter from bleeding opposite edges into each other at the
            // icon borders.
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Pivot centred at 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
