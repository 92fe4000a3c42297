/*
 * Gives each enemy a health multiplier from the party's balance settings, and on the host settles
 * those settings and sends them to the guests. CoopHealthScaling.Scale is called per enemy. It
 * categorises the enemy, picks a value for the party size and chapter, and attaches it as a
 * percent health stat. It also remembers which enemies it has handled on the current map.
 * CoopHostRules loads the host's config, settles the run's balance mode from the seed and sends
 * the rules. On a guest it applies the received rules. After any change, both sides call
 * CoopHealthScaling.Current.Rescale so enemies already alive pick up the new value.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Characters;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using Level;
using Services;
using Singletons;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Gives every enemy the party's enemy-health multiplier as a health-percent stat, once per
    /// enemy on each map, and applies changed values to the enemies already scaled.
    /// </summary>
    internal sealed class CoopHealthScaling
    {
        private readonly CoopSession _session;
        private readonly BalanceSettings _settings;
        /// <summary>
        /// Static, so it outlives any one instance. It holds every enemy handled on this map,
        /// including those left at x1 that got no stat value.
        /// </summary>
        private static readonly HashSet<Character> _scaled = new HashSet<Character>();

        /// <summary>
        /// Keeps the exact Stat.Values object attached to each enemy, so Rescale can detach that
        /// same object before attaching a new one.
        /// </summary>
        private static readonly Dictionary<Character, (Stat.Values Values, EnemyCategory Category)> _attached =
            new Dictionary<Character, (Stat.Values, EnemyCategory)>();

        /// <summary>
        /// The map the two collections belong to; reaching a different map clears them.
        /// </summary>
        private static Map _map;
        private int _count;
        /// <summary>
        /// The latest multiplier handed out, reported in the per-map trace.
        /// </summary>
        private float _last = 1f;

        /// <summary>
        /// Set by the most recent constructor; CoopHostRules reaches the live instance through it.
        /// </summary>
        public static CoopHealthScaling Current { get; private set; }

        public CoopHealthScaling(CoopSession session, BalanceSettings settings)
        {
            _session = session;
            _settings = settings;
            Current = this;
        }

        public void Dispose()
        {
            if (Current == this) Current = null;
        }

        public void Scale(Character enemy)
        {
            if (enemy == null || enemy.health == null || enemy.stat == null) return;
            // The first enemy seen on a new map first traces the previous map's tally and then
            // empties the tracking.
            if (Map.Instance != _map) Log();
            var category = Categorise(enemy);
            // Uncategorised types and enemies already handled are left alone, so a repeated call
            // never stacks a second multiplier.
            if (category == null || _scaled.Contains(enemy)) return;

            int chapter = RunChapter();
            // If the host's balance was only chosen now, rescale whatever was already attached.
            if (CoopHostRules.Current?.FixRunMode(chapter, Data.GameData.Save.instance.randomSeed) == true)
                Rescale();

            _scaled.Add(enemy);
            float value = _settings.Get(_session.Roster.Count, category.Value, chapter, RunChapters());
            _count++;
            _last = value;
            // A value within 0.001 of 1, such as 1.0004, attaches nothing, but the enemy stays
            // marked so it is not retried.
            if (Math.Abs(value - 1f) < 0.001f) return;
            Attach(enemy, value, category.Value);
        }

        private static int RunChapter()
        {
            var chapter = Singleton<Service>.Instance?.levelManager?.currentChapter;
            // No current chapter counts as chapter 0, which FixRunMode treats as being outside a
            // settled run.
            return chapter == null ? 0 : BalanceModes.ChapterOf((int)chapter.type);
        }

        private static int RunChapters()
        {
            var chapter = Singleton<Service>.Instance?.levelManager?.currentChapter;
            // With no current chapter, six chapters are assumed.
            return chapter == null ? 6 : BalanceModes.ChaptersOf((int)chapter.type);
        }

        private static EnemyCategory? Categorise(Character enemy)
        {
            // Only these five types are scaled; any other type gets null and is skipped by Scale
            // and Rescale.
            switch (enemy.type)
            {
                case Character.Type.TrashMob:
                case Character.Type.Summoned:
                    return EnemyCategory.Normal;
                case Character.Type.Named:
                case Character.Type.Adventurer:
                    return EnemyCategory.Elite;
                case Character.Type.Boss:
                    return EnemyCategory.Boss;
                default:
                    return null;
            }
        }

        private static void Attach(Character enemy, float multiplier, EnemyCategory category)
        {
            // One percent-kind Health entry carrying the multiplier.
            var values = new Stat.Values(new[]
            {
                new Stat.Value(Stat.Category.Percent, Stat.Kind.Health, multiplier)
            });
            enemy.stat.AttachValues(values);
            // Flags the stat to recompute so the new health percent takes effect.
            enemy.stat.SetNeedUpdate();
            _attached[enemy] = (values, category);
        }

        private void Log()
        {
            // The trace is written only if enemies were scaled on the map being left.
            if (_count > 0)
                CoopTrace.Write("balance", 0, -1, null, $"{_count} enemies", _last);
            _map = Map.Instance;
            _scaled.Clear();
            _attached.Clear();
            _count = 0;
        }

        /// <summary>Applies a changed value to every enemy already scaled in this room.</summary>
        public void Rescale()
        {
            if (_attached.Count == 0 && _scaled.Count == 0) return;
            int count = 0;
            float last = 1f;
            // Iterates a copy because Attach and Remove touch the collections during the loop.
            foreach (var enemy in new List<Character>(_scaled))
            {
                // Dead or broken enemies keep whatever they had and are not counted.
                if (enemy == null || enemy.stat == null || enemy.health == null || enemy.health.dead) continue;
                var category = Categorise(enemy);
                if (category == null) continue;
                float value = _settings.Get(_session.Roster.Count, category.Value, RunChapter(), RunChapters());
                if (_attached.TryGetValue(enemy, out var old))
                {
                    enemy.stat.DetachValues(old.Values);
                    _attached.Remove(enemy);
                }
                if (Math.Abs(value - 1f) >= 0.001f) Attach(enemy, value, category.Value);
                else enemy.stat.SetNeedUpdate();
                count++;
                last = value;
            }
            // Trace and log run even when every tracked enemy was skipped, reporting 0 enemies and
            // x1.
            CoopTrace.Write("balance-live", 0, -1, null, $"{count} enemies", last);
            Plugin.Log.LogInfo($"[Coop] enemy health now x{last:0.###} (party of {_session.Roster.Count}): {count} " +
                               "enemies changed");
        }
    }

    /// <summary>
    /// Holds whatever the host set on its own settings screen: its enemy health, its balance
    /// mode and its revive rules. The host sends them to every guest, which applies them.
    /// </summary>
    internal sealed class CoopHostRules
    {
        private readonly CoopSession _session;
        public BalanceSettings Balance { get; } = new BalanceSettings();
        public ReviveSettings Revive { get; } = new ReviveSettings();
        /// <summary>The balance mode the host wants for its runs.</summary>
        public string Choice { get; private set; } = "flat";

        public static CoopHostRules Current { get; private set; }

        /// <summary>
        /// One buffer reused for every send; Send resets it first.
        /// </summary>
        private readonly NetWriter _writer = new NetWriter(96);

        public CoopHostRules(CoopSession session)
        {
            _session = session;
            Current = this;
            session.RegisterHandler(MessageType.HostRules, OnMessage);
            // Uniform x2 is the starting value until the host's own config or a host message
            // replaces it.
            Balance.SetUniform(2f);

            // Guests stop here: they never read the config and only take rules from OnMessage.
            if (!session.IsHost) return;
            LoadOwn();
            SyncMode();
            session.PlayerJoined += OnJoined;
            session.PlayerLeft += OnLeft;
            Watch(true);
        }

        public void Dispose()
        {
            _session.PlayerJoined -= OnJoined;
            _session.PlayerLeft -= OnLeft;
            Watch(false);
            if (Current == this) Current = null;
        }

        private void Watch(bool on)
        {
            Toggle(Plugin.CoopBalanceText, on);
            Toggle(Plugin.CoopEnemyHealth, on);
            Toggle(Plugin.CoopEnemyHealthAuto, on);
            Toggle(Plugin.CoopBalanceMode, on);
            Toggle(Plugin.CoopReviveHoldSeconds, on);
            Toggle(Plugin.CoopRevivesPerRoom, on);
            Toggle(Plugin.CoopReviveHealth, on);
            Toggle(Plugin.CoopRoomClearHealth, on);
        }

        private void Toggle<T>(BepInEx.Configuration.ConfigEntry<T> entry, bool on)
        {
            if (entry == null) return;
            // Removing before adding keeps a repeated Watch(true) from subscribing twice.
            entry.SettingChanged -= OnSettingChanged;
            if (on) entry.SettingChanged += OnSettingChanged;
        }

        private void LoadOwn()
        {
            // With auto on, the party size chooses the value; otherwise the typed config value is
            // used, or 2 if none.
            Balance.SetUniform(Plugin.CoopEnemyHealthAuto?.Value ?? true
                ? BalanceSettings.AutoValue(_session.Roster.Count)
                : Plugin.CoopEnemyHealth?.Value ?? 2f);
            // A typed table that reads stands over the single value; an empty or bad one leaves it.
            Balance.TryParse(Plugin.CoopBalanceText?.Value);
            Choice = BalanceModes.Choice(Plugin.CoopBalanceMode?.Value);
            Revive.HoldSeconds = Plugin.CoopReviveHoldSeconds?.Value ?? 3f;
            Revive.RevivesPerRoom = Plugin.CoopRevivesPerRoom?.Value ?? 1;
            Revive.ReviveHealth = Plugin.CoopReviveHealth?.Value ?? 0.3f;
            Revive.RoomClearHealth = Plugin.CoopRoomClearHealth?.Value ?? 0.1f;
            // Pulls the revive numbers into their allowed ranges after the config is read.
            Revive.Clamp();
        }

        /// <summary>
        /// Settles the balance mode for the current run from the host's choice and the run's seed
        /// and sends it to the guests. Returns whether the mode changed.
        /// </summary>
        public bool FixRunMode(int chapter, int seed)
        {
            // Only the host settles the mode; a guest always gets false.
            if (!_session.IsHost) return false;

            string mode;
            // A "random" choice is played blind.
            bool hidden = Choice == "random";
            // Outside a run the stored seed resets, and a blind choice keeps the current mode
            // instead of picking one.
            if (chapter == 0)
            {
                _modeSeed = 0;
                mode = hidden ? Balance.Mode : Choice;
            }
            else if (seed != _modeSeed)
            {
                _modeSeed = seed;
                mode = BalanceModes.ForRun(Choice, seed);
            }
            else return false;

            // Nothing is sent when neither the mode nor the blind flag changed.
            if (mode == Balance.Mode && hidden == Balance.Blind) return false;
            Balance.Mode = mode;
            Balance.Blind = hidden;
            CoopTrace.Write("balance-mode", 0, -1, null, mode + (hidden ? " (blind)" : ""));
            Plugin.Log.LogInfo($"[Coop] balance mode for this run: {mode}{(hidden ? " (random, blind)" : "")}");
            SendAll();
            return true;
        }

        /// <summary>
        /// Seed of the run whose mode is already settled, or 0 outside a run.
        /// </summary>
        private int _modeSeed;

        private void SyncMode()
        {
            try
            {
                var chapter = Singleton<Service>.Instance?.levelManager?.currentChapter;
                int index = chapter == null ? 0 : BalanceModes.ChapterOf((int)chapter.type);
                // Outside a run, seed 0 is passed instead of reading the save.
                FixRunMode(index, index == 0 ? 0 : Data.GameData.Save.instance.randomSeed);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Coop] balance mode: {e.Message}"); }
        }

        private void OnJoined(RosterEntry player)
        {
            // Under auto, a joiner changes the party size and so the value, so everything is
            // reloaded and sent to all. Otherwise only the newcomer needs the rules.
            if (Plugin.CoopEnemyHealthAuto?.Value ?? true) OnSettingChanged(null, EventArgs.Empty);
            else Send(player.Slot);
        }

        private void OnLeft(RosterEntry player, LeaveReason why)
        {
            // A leaver only matters under auto, where the party size sets the value.
            if (Plugin.CoopEnemyHealthAuto?.Value ?? true) OnSettingChanged(null, EventArgs.Empty);
        }

        private void OnSettingChanged(object sender, EventArgs e)
        {
            // Order matters: settings load first, then the mode is settled, then local enemies are
            // rescaled, then the guests get the result.
            LoadOwn();
            SyncMode();
            CoopHealthScaling.Current?.Rescale();
            SendAll();
        }

        private void SendAll()
        {
            // The host does not send to its own slot.
            foreach (var player in _session.Roster)
                if (player.Slot != _session.LocalSlot) Send(player.Slot);
        }

        private void Send(int slot)
        {
            _writer.Reset();
            HostRulesMessages.Write(_writer, HostRules.From(Balance, Revive));
            _session.Send(slot, MessageType.HostRules, _writer, Delivery.Reliable);
        }

        private void OnMessage(GameMessage message, NetReader payload)
        {
            // Only guests apply rules, and only from slot 0, the host.
            if (_session.IsHost || message.FromSlot != 0) return;
            if (!HostRulesMessages.TryRead(payload, out var host)) return;
            // A bad balance entry is logged, but enemies are still rescaled and the revive rules
            // are still traced.
            if (!host.ApplyTo(Balance, Revive))
                Plugin.Log.LogWarning($"[Coop] the host's balance numbers could not be read: {host.Balance}");
            CoopHealthScaling.Current?.Rescale();
            CoopTrace.Write("host-rules", 0, -1, null,
                $"{host.Balance} | hold {Revive.HoldSeconds:0.0} s, {Revive.RevivesPerRoom} per room");
        }
    }
}
