/*
 * Writes a JSON-lines trace of a co-op session to a file next to the CoopTrace base path. Tick
 * drives everything: it writes one snapshot line when the displayed moment enters a new
 * 0.25-second grid cell, writes a census line of effect and projectile counts every two seconds,
 * and flushes once a second. Each snapshot records players, bound enemies, other live map
 * characters, gates, UI state and the camera, with positions relative to the map origin. Two
 * Harmony patches feed the census dictionaries between census lines. All output goes through the
 * shared Line builder, which each record clears before use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BehaviorDesigner.Runtime;
using Characters;
using Characters.Controllers;
using Characters.Projectiles;
using DamageInsight.Patches;
using FX;
using HarmonyLib;
using InControl;
using Level;
using Scenes;
using Services;
using TMPro;
using UI;
using UI.Hud;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Motion = Characters.Actions.Motion;

namespace DamageInsight.Coop.Testing
{
    internal static class CoopProbe
    {
        /// <summary>
        /// The probe counts as running exactly while a writer is open; Stop clears it, so the
        /// Harmony patches below stay installed but do nothing.
        /// </summary>
        public static bool On => _file != null;
        public const double Interval = 0.25;

        private static StreamWriter _file;
        /// <summary>
        /// Identity until Start supplies the conversion from local time to session time.
        /// </summary>
        private static Func<double, double> _toSession = t => t;
        private static double _nextFlush;
        private static double _nextCensus;
        private static uint _room;
        private static bool _patched;
        private static int _failures;

        #region 計測

        public static void Start(Func<double, double> toSession)
        {
            // Starts only once per open file, and only when a trace base path exists and the
            // session came from the launcher; otherwise returns silently.
            if (_file != null || CoopTrace.BasePath == null || !CoopLaunch.Current.FromLauncher) return;
            try
            {
                // Truncates any earlier probe file and writes UTF-8 without a byte order mark, so
                // each line is plain JSON.
                _file = new StreamWriter(CoopTrace.BasePath + ".probe.jsonl", false, new UTF8Encoding(false));
                _toSession = toSession;
                // Patches are applied once per process, so a Stop followed by a Start does not
                // patch the same methods twice.
                if (!_patched)
                {
                    _patched = true;
                    var harmony = new Harmony(MyPluginInfo.PLUGIN_GUID + ".coop.probe");
                    foreach (var type in new[] { typeof(EffectCensus), typeof(ProjectileCensus) })
                    {
                        var applied = PatchRegistry.Apply(harmony, type);
                        if (!applied.Ok)
                            Plugin.Log.LogWarning($"[CoopTest] probe: {type.Name} not applied: {applied.Error?.Message ?? "no method"}");
                    }
                }
                Plugin.Log.LogInfo($"[CoopTest] probe: {CoopTrace.BasePath}.probe.jsonl");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[CoopTest] probe not started: {e.Message}"); }
        }

        public static void Stop()
        {
            // Errors while closing are ignored so Stop can always reset the state.
            try { _file?.Flush(); _file?.Dispose(); } catch (Exception) { }
            _file = null;
        }

        public static void Tick(double now, CoopRuntime runtime)
        {
            if (_file == null) return;
            try
            {
                double session = _toSession(now);
                var enemies = EnemySync.Current;
                double shown = ShownMoment(now);
                // The grid index comes from the displayed moment, not local time; for example
                // shown = 10.3 gives floor(10.3 / 0.25) = 41. A new line is written only when this
                // index changes, so at most one sample per cell, and a jump backwards also
                // triggers one.
                long bucket = (long)Math.Floor(shown / Interval);
                if (bucket != _lastGrid)
                {
                    _lastGrid = bucket;
                    Sample(now, session, shown, bucket, runtime, enemies);
                }
                // _nextCensus starts at 0, so the first Tick writes a census at once if any counts
                // are pending.
                if (now >= _nextCensus) { _nextCensus = now + CensusSeconds; Census(session); }
                if (now >= _nextFlush) { _nextFlush = now + 1.0; _file.Flush(); }
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>画面に映っている瞬間。敵の描画時刻があればそれを使い、無ければクライアントでは補間の遅れぶんだけ戻す。</summary>
        public static double ShownMoment(double now)
        {
            double session = _toSession(now);
            var enemies = EnemySync.Current;
            // A NaN render time means the enemy sync has no drawn time to report.
            double drawn = enemies != null ? enemies.RenderTime : double.NaN;
            if (!double.IsNaN(drawn)) return drawn;
            // The ?? binds before ?:, so a client with no world info counts as not a client and
            // gets no 0.15-second shift.
            return session - (CoopWorld.Current?.IsClient ?? false ? 0.15 : 0);
        }

        /// <summary>
        /// Only the first three failures are logged (counter values 0, 1, 2); later ones are
        /// counted silently to keep the log small.
        /// </summary>
        private static void Fail(Exception e) { if (_failures++ < 3) Plugin.Log.LogWarning($"[CoopTest] probe: {e}"); }

        /// <summary>座標はマップの位置を原点にした相対値で出す。</summary>
        private static void Sample(double now, double session, double shown, long grid, CoopRuntime runtime, EnemySync enemies)
        {
            var map = Map.Instance;
            var levels = Service.Instance?.levelManager;
            uint room = CoopWorld.CurrentRoom();
            // Motion names and renderer fingerprints are keyed by objects and ids that only make
            // sense within one room, so both caches are dropped when the room changes.
            if (room != _room) { _room = room; MotionNames.Clear(); Fingerprints.Clear(); }
            Line.Clear();
            Line.Append("{\"k\":").Append(grid);
            Num(",\"t\":", session, "0.000");
            Num(",\"lt\":", now, "0.000");
            Num(",\"rt\":", shown, "0.000");
            // The room id is written as eight lowercase hex digits.
            Line.Append(",\"room\":\"").Append(room.ToString("x8")).Append('"');
            if (CoopWorld.Current?.RoomLoaded != true) Line.Append(",\"loading\":1");
            var origin = map != null ? (Vector2)map.transform.position : Vector2.zero;
            Line.Append(",\"pl\":[");
            bool first = true;
            var local = levels?.player;
            if (local != null && map != null)
            {
                // The local player gets NaN for its drawn time, so its record has no trailing time
                // field; copies from ForProbe carry their own.
                PlayerRecord(runtime.LocalSlot, local, origin, Double.NaN, ref first);
                runtime.ForProbe((slot, copy, drawn) => PlayerRecord(slot, copy, origin, drawn, ref first));
            }
            Line.Append(']');
            Bound.Clear();
            enemies?.ForProbe(Bound);
            Line.Append(",\"en\":[");
            first = true;
            // Bound is filled by the enemy sync with id, character and whether the enemy only
            // receives life state.
            foreach (var (id, character, lifeOnly) in Bound)
            {
                // Dead, health-less or inactive bound enemies are left out of the snapshot.
                if (character == null || character.health == null || character.health.dead || !character.gameObject.activeInHierarchy) continue;
                if (!first) Line.Append(','); first = false;
                EnemyRecord(id, character, lifeOnly, origin);
            }
            Line.Append(']');
            if (map != null)
            {
                int gates = 0;
                // A gate counts only while its component is active and its collider exists and is
                // enabled.
                foreach (var gate in map.GetComponentsInChildren<Gate>()) if (gate.isActiveAndEnabled && gate._collider != null && gate._collider.enabled) gates++;
                Line.Append(",\"gates\":").Append(gates);
                if (map.waveContainer != null) Line.Append(",\"waves\":\"").Append(map.waveContainer.state).Append('"');
                Names.Clear();
                foreach (var character in map.GetComponentsInChildren<Character>())
                {
                    // Characters the enemy sync already reports are skipped, so this block lists
                    // only the unbound ones, grouped by gear name and capped at 40 names.
                    if (character == null || character.health == null || character.health.dead || enemies != null && enemies.IsBound(character)) continue;
                    if (character.type is Character.Type.TrashMob or Character.Type.Named or Character.Type.Adventurer or Character.Type.Summoned or Character.Type.Trap or Character.Type.Dummy) Count(Names, Loadout.GearName(character.name));
                }
                if (Names.Count > 0) { Line.Append(",\"unbound\":"); WriteCounts(Names, 40); }
            }
            Line.Append(",\"ui\":\"");
            Ui();
            Line.Append('"');
            var camera = GameBase.instance?.cameraController;
            if (camera != null && map != null)
            {
                Vector2 offset = (Vector2)camera.transform.position - origin;
                // Camera offset is relative to the map origin, like every other position in the
                // line.
                Num(",\"cam\":[", offset.x, "0.##"); Num(",", offset.y, "0.##"); Line.Append(']');
            }
            Line.Append('}');
            _file.WriteLine(Line.ToString());
        }

        private static void PlayerRecord(int slot, Character c, Vector2 origin, double drawn, ref bool first)
        {
            if (c == null) return;
            // The shared first flag lets the local player and every remote copy join one
            // comma-separated array.
            if (!first) Line.Append(','); first = false;
            Vector2 offset = (Vector2)c.transform.position - origin;
            Line.Append('[').Append(slot);
            Num(",", offset.x, "0.##"); Num(",", offset.y, "0.##");
            // Facing is encoded as 1 for right, 0 otherwise.
            Line.Append(',').Append(c.lookingDirection == Character.LookingDirection.Right ? 1 : 0);
            // Health is rounded to a whole number; a character without health reports 0.
            Num(",", c.health != null ? c.health.currentHealth : 0, "0");
            Line.Append(",\"").Append(MotionOf(c)).Append('"');
            if (!Double.IsNaN(drawn)) Num(",", drawn, "0.000");
            Line.Append(']');
        }

        /// <summary>敵ひとり分のレコード。状態フラグ（生死だけを受け取る敵は LifeOnly・0x400）、
        /// 動き、狙っている相手、表示中の描画部品の数と名前の指紋を出す。</summary>
        private static void EnemyRecord(ushort id, Character c, bool lifeOnly, Vector2 origin)
        {
            Vector2 offset = (Vector2)c.transform.position - origin;
            // Flags start with LifeOnly when the enemy only receives life state; for example a
            // grounded walking enemy with nothing else set writes 3.
            F flags = lifeOnly ? F.LifeOnly : 0;
            var parameter = c.animationController != null ? c.animationController.parameter : null;
            if (parameter != null && parameter.grounded) flags |= F.Grounded;
            if (parameter != null && parameter.walk) flags |= F.Walk;
            var status = c.status;
            if (status != null)
            {
                if (status.stuned) flags |= F.Stunned;
                if (status.freezed) flags |= F.Frozen;
                if (status.burning) flags |= F.Burning;
                if (status.poisoned) flags |= F.Poisoned;
                if (status.wounded) flags |= F.Wounded;
            }
            if (c.invulnerable.value) flags |= F.Invulnerable;
            if (c.cinematic.value) flags |= F.Cinematic;
            // BodyShown is set when there is no base object to hide, or when it is active.
            if (c.@base == null || c.@base.gameObject.activeInHierarchy) flags |= F.BodyShown;
            var motion = c.runningMotion;
            // Targets are not looked up for life-only enemies; -1 is written when there is no
            // target.
            var target = lifeOnly ? null : CoopTargeting.TargetOf(c);
            Line.Append('[').Append(id);
            Num(",", offset.x, "0.##"); Num(",", offset.y, "0.##");
            Line.Append(',').Append(c.lookingDirection == Character.LookingDirection.Right ? 1 : 0);
            Num(",", c.health.currentHealth, "0");
            Line.Append(',').Append((int)flags);
            Line.Append(",\"").Append(MotionOf(c)).Append('"');
            // Running motion time with two decimals, or 0 when nothing is running.
            Num(",", motion != null ? motion.time : 0f, "0.##");
            Line.Append(',').Append(target != null ? EnemySync.TraceSlotOf(target) : -1);
            // Renderers are gathered from the owning Enemy object when there is one, so parts
            // outside the character transform are included; only active ones are collected.
            var unit = c.GetComponentInParent<Enemy>();
            var root = unit != null ? unit.gameObject : c.gameObject;
            Renderers.Clear();
            root.GetComponentsInChildren(false, Renderers);
            int layers = 0; uint hash = 0;
            foreach (var renderer in Renderers)
            {
                if (renderer == null || !renderer.enabled) continue;
                if (renderer is SpriteRenderer sprite && sprite.sprite == null) continue;
                // Summing per-name hashes makes the fingerprint independent of renderer order, and
                // disabled renderers and empty sprites are skipped so hidden parts do not count.
                layers++; hash += Fnv(renderer.gameObject.name);
            }
            Line.Append(',').Append(layers).Append(',').Append(hash);
            // The names of visible parts, capped at 60, are written only when the layer count or
            // hash differs from the last record for this id, so unchanged enemies keep their lines
            // short.
            if (!Fingerprints.TryGetValue(id, out var previous) || previous.layers != layers || previous.hash != hash)
            {
                Fingerprints[id] = (layers, hash);
                Names.Clear();
                foreach (var renderer in Renderers)
                {
                    if (renderer == null || !renderer.enabled) continue;
                    if (renderer is SpriteRenderer sprite && sprite.sprite == null) continue;
                    Count(Names, Loadout.GearName(renderer.gameObject.name));
                }
                Line.Append(','); WriteCounts(Names, 60);
            }
            Line.Append(']');
        }

        /// <summary>実行中のモーションを、アクションのパスとその中の番号で表す。名前は部屋ごとにキャッシュする。</summary>
        private static string MotionOf(Character c)
        {
            var motion = c.runningMotion;
            if (motion == null) return "";
            if (MotionNames.TryGetValue(motion, out var cached)) return cached;
            // When over 4000 motions are cached, the cache is emptied rather than trimmed.
            if (MotionNames.Count > 4000) MotionNames.Clear();
            string named = motion.action == null
                ? "(no action) " + motion.name
                : RemoteAvatar.PathOf(motion.action.transform, c.transform) + "#" + Array.IndexOf(motion.action.motions, motion);
            // The escaped name is cached, so callers can append it inside quotes directly.
            return MotionNames[motion] = Escape(named);
        }

        #endregion

        #region 画面

        /// <summary>
        /// Writes a comma-terminated list of visible UI states inside the quoted "ui" field; each
        /// check runs in its own try so a missing or broken element drops only its own entry.
        /// </summary>
        private static void Ui()
        {
            var ui = GameBase.instance?.uiManager;
            if (ui == null) { Line.Append("no-ui"); return; }
            var hud = ui.headupDisplay;
            Flag(() => hud != null && hud.visible, "hud");
            Flag(() => ui.letterBox != null && ui.letterBox.visible, "letterbox");
            if (PlayerInput.blocked.value) Line.Append("input-blocked,");
            float scale = Chronometer.global.timeScale;
            // The time scale is written only when it differs from 1 by more than 0.01; for example
            // 0.5 adds "time:0.5,".
            if (Math.Abs(scale - 1) > 0.01f) Num("time:", scale, "0.##").Append(',');
            Flag(() => ui.npcConversation != null && ui.npcConversation.gameObject.activeInHierarchy && ui.npcConversation.visible, "talk");
            Flag(() => ui.narration != null && ui.narration.gameObject.activeInHierarchy && ui.narration.textVisible, "narration");
            Flag(() => ui.narration != null && ui.narration.gameObject.activeInHierarchy && ui.narration.sceneVisible, "narration-scene");
            Shown(ui.systemDialogue, "dialogue");
            Shown(ui.gameResult, "result");
            Shown(ui.inventory, "inventory");
            Shown(ui.itemSelect, "item-select");
            Shown(ui.upgradeShop, "upgrades");
            Shown(ui.unlockNotice, "unlock");
            Shown(ui.endingCredit, "credits");
            Shown(ui.confirm, "confirm");
            try
            {
                var boss = hud != null ? hud.bossHealthBar : null;
                // Each active boss bar is named by casting its array index to the bar type enum.
                if (boss != null && boss._healthbars != null) foreach (var bar in boss._healthbars.Array) if (bar != null && bar.gameObject.activeInHierarchy) Line.Append("boss:").Append(((BossHealthbarController.Type)System.Array.IndexOf(boss._healthbars.Array, bar)).ToString()).Append(',');
                var dark = hud != null ? hud.darkEnemyHealthBar : null;
                if (dark != null && dark.attached != null && dark.attached.Count > 0) Line.Append("dark:").Append(dark.attached.Count).Append(',');
            }
            catch (Exception) { }
            Flag(() =>
            {
                var fade = Service.Instance?.fadeInOut;
                // The screen counts as faded when the fade background is active and more than half
                // opaque.
                return fade != null && fade._fadeBackground != null && fade._fadeBackground.isActiveAndEnabled && fade._fadeBackground.color.a > .5f;
            }, "faded");
        }

        private static void Shown(Component c, string name)
        {
            try { if (c == null) return; var go = c.gameObject; if (go != null && go.activeInHierarchy) Line.Append(name).Append(','); }
            catch (Exception) { }
        }

        private static void Flag(Func<bool> shown, string name)
        {
            try { if (shown()) Line.Append(name).Append(','); }
            catch (Exception) { }
        }

        /// <summary>エフェクトと弾の種類別カウント。2 秒ごとに空なら書かない。</summary>
        private static void Census(double session)
        {
            // Nothing is written when all five tallies are empty, but Tick has already moved the
            // next census time forward.
            if (Effects.Count == 0 && Projectiles.Count == 0 && TeammateProjectiles.Sent.Count == 0 && TeammateProjectiles.ShownFromCopy.Count == 0 && TeammateProjectiles.Lost.Count == 0) return;
            Line.Clear();
            Line.Append("{\"census\":1"); Num(",\"t\":", session, "0.000");
            Line.Append(",\"room\":\"").Append(_room.ToString("x8")).Append('"');
            // Counts are copied into the sorted Names dictionary so keys come out in ordinal
            // order, capped at 400.
            Line.Append(",\"fx\":"); Names.Clear(); foreach (var kv in Effects) Names[kv.Key] = kv.Value; WriteCounts(Names, 400);
            Line.Append(",\"shots\":"); Names.Clear(); foreach (var kv in Projectiles) Names[kv.Key] = kv.Value; WriteCounts(Names, 400);
            Tallies(",\"sent\":", TeammateProjectiles.Sent);
            Tallies(",\"shown\":", TeammateProjectiles.ShownFromCopy);
            Tallies(",\"lost\":", TeammateProjectiles.Lost);
            Line.Append('}');
            // Counters restart after each census line, so each line covers only the interval since
            // the last one.
            Effects.Clear(); Projectiles.Clear();
            _file.WriteLine(Line.ToString());
        }

        private static void Tallies(string key, Dictionary<string, int> counts)
        {
            // An empty tally leaves its key out of the line entirely.
            if (counts.Count == 0) return;
            Line.Append(key);
            Names.Clear();
            foreach (var kv in counts) Names[kv.Key] = kv.Value;
            WriteCounts(Names, 400);
            // The teammate tally is emptied after being written, like the effect and projectile
            // counts.
            counts.Clear();
        }

        #endregion

        #region 出力

        private static void Count<TDictionary>(TDictionary counts, string name) where TDictionary : IDictionary<string, int>
        {
            // A missing name leaves value at 0, so its first Count stores 1.
            counts.TryGetValue(name, out int value);
            counts[name] = value + 1;
        }

        private static void WriteCounts(SortedDictionary<string, int> counts, int most = 40)
        {
            Line.Append('{');
            int written = 0;
            foreach (var kv in counts)
            {
                // Stops after most entries; with most = 2 and three keys, the first two in sorted
                // order are written and the third is dropped.
                if (written++ >= most) break;
                if (written > 1) Line.Append(',');
                Line.Append('"').Append(Escape(kv.Key)).Append("\":").Append(kv.Value);
            }
            Line.Append('}');
        }

        private static StringBuilder Num(string prefix, double value, string format)
        {
            Line.Append(prefix);
            // NaN and infinity become JSON null because JSON has no literal for them.
            if (Double.IsNaN(value) || Double.IsInfinity(value)) return Line.Append("null");
            // Invariant culture keeps the decimal point as '.'; "0.##" turns 3.456 into 3.46 and
            // 2.0 into 2.
            return Line.Append(value.ToString(format, CultureInfo.InvariantCulture));
        }

        private static string Escape(string text)
        {
            // Returns the input unchanged when it has no control characters, quotes or
            // backslashes, to skip building a copy.
            if (text.All(c => c >= ' ' && c != '"' && c != '\\')) return text;
            var buffer = new StringBuilder(text.Length);
            // Such characters are dropped instead of escaped, so the result can be placed between
            // quotes as it is.
            foreach (char c in text) if (c >= ' ' && c != '"' && c != '\\') buffer.Append(c);
            return buffer.ToString();
        }

        private static uint Fnv(string text)
        {
            unchecked
            {
                // Mixes each UTF-16 char into the hash with xor then multiply; unchecked lets the
                // multiply wrap modulo 2^32.
                uint hash = 2166136261; foreach (char c in text) { hash ^= c; hash *= 16777619; }
                return hash;
            }
        }

        #endregion

        #region 状態と受け皿

        /// <summary>
        /// Starting at the minimum value guarantees the first Tick writes a sample.
        /// </summary>
        private static long _lastGrid = Int64.MinValue;
        /// <summary>
        /// Reused by every record; Sample and Census each clear it before building a line.
        /// </summary>
        private static readonly StringBuilder Line = new StringBuilder(4096);
        private static readonly List<(ushort id, Character character, bool lifeOnly)> Bound = new List<(ushort, Character, bool)>();
        private static readonly List<Renderer> Renderers = new List<Renderer>();
        /// <summary>
        /// Caches motion names by motion object; cleared on room change or when it grows past 4000
        /// entries.
        /// </summary>
        private static readonly Dictionary<Motion, string> MotionNames = new Dictionary<Motion, string>();
        /// <summary>
        /// Last written layer count and name hash per enemy id, used to decide when to repeat part
        /// names.
        /// </summary>
        private static readonly Dictionary<ushort, (int layers, uint hash)> Fingerprints = new Dictionary<ushort, (int, uint)>();
        private static readonly Dictionary<string, int> Effects = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> Projectiles = new Dictionary<string, int>();
        /// <summary>
        /// Shared scratch dictionary for sorted, ordinal-ordered output; each user clears it before
        /// filling.
        /// </summary>
        private static readonly SortedDictionary<string, int> Names = new SortedDictionary<string, int>(StringComparer.Ordinal);

        [HarmonyPatch(typeof(EffectPool), "Play")]
        public static class EffectCensus
        {
            private static void Postfix(RuntimeAnimatorController animation)
            {
                if (_file == null) return;
                // Distinct effect names are capped at 2000 so a long gap between census lines
                // cannot grow the dictionary without limit.
                if (animation == null || Effects.Count >= 2000) return;
                Count(Effects, animation.name);
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Fire))]
        public static class ProjectileCensus
        {
            /// <summary>Fire を通った弾を、撃った側（p・e・o）と種類ごとに数える。</summary>
            private static void Prefix(Projectile __instance, Character owner)
            {
                // Counts only projectiles that TeammateProjectiles.Shown accepts for this owner,
                // with the same 2000-name cap as effects.
                if (_file == null || __instance == null || Projectiles.Count >= 2000 || !TeammateProjectiles.Shown(owner)) return;
                // Player and player minion shots are 'p', bosses and ownerless shots are 'o', and
                // every other owner is 'e'.
                char side = owner == null ? 'o'
                    : owner.type is Character.Type.Player or Character.Type.PlayerMinion ? 'p'
                    : owner.type == Character.Type.Boss ? 'o'
                    : 'e';
                Count(Projectiles, side + ":" + Loadout.GearName(__instance.name));
            }
        }

        /// <summary>種類別カウントを書き出す間隔（秒）。</summary>
        public const double CensusSeconds = 2.0;

        [System.Flags]
        private enum F
        {
            /// <summary>
            /// Bit values are written as one integer in each enemy record; for example Stunned plus
            /// Invulnerable gives 4 + 128 = 132.
            /// </summary>
            Grounded = 1 << 0, Walk = 1 << 1,
            Stunned = 1 << 2, Frozen = 1 << 3, Burning = 1 << 4, Poisoned = 1 << 5, Wounded = 1 << 6,
            Invulnerable = 1 << 7, Cinematic = 1 << 8, BodyShown = 1 << 9, LifeOnly = 1 << 10,
        }

        #endregion
    }
}
