using System;
using System.Collections.Generic;
using Characters;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The host picks the targets of the enemies it simulates under the rules of
    /// <see cref="TargetingSettings"/>, choosing among the players by distance, health and stealth.
    /// Bosses keep the game's own choice, except that they are taken off a downed player.
    /// </summary>
    internal sealed class HostTargeting
    {
        /// <summary>The game's aggro range.</summary>
        public const float NoticeRange = 12f;
        /// <summary>
        /// The range within which a player counts as reachable for the enemy.
        /// </summary>
        public const float ReachRange = 40f;
        /// <summary>
        /// The regular pass runs at most four times a second.
        /// </summary>
        private const double Interval = 0.25d;

        private readonly Func<int, global::Characters.Character> _playerOf;
        private readonly Func<global::Characters.Character, int> _slotOf;

        private readonly TargetingSettings _settings = new TargetingSettings();
        /// <summary>
        /// Each enemy keeps its rule state across passes until Clear.
        /// </summary>
        private readonly Dictionary<global::Characters.Character, EnemyTargeting> _rules =
            new Dictionary<global::Characters.Character, EnemyTargeting>();
        private readonly List<TargetCandidate> _candidates = new List<TargetCandidate>(4);
        private double _next;

        public HostTargeting(
            Func<int, global::Characters.Character> playerOf,
            Func<global::Characters.Character, int> slotOf)
        {
            _playerOf = playerOf;
            _slotOf = slotOf;
        }

        public void Clear()
        {
            _rules.Clear();
            // Resetting _next makes the first Tick after Clear run at once.
            _next = 0d;
        }

        /// <summary>
        /// Called from the damage hook. A minion's hit hands its leader the aggro, which is how the
        /// game reads it.
        /// </summary>
        public void OnDamaged(global::Characters.Character enemy, global::Characters.Character attacker, double now)
        {
            EnemyTargeting rule = RuleOf(enemy);
            if (rule == null || attacker == null)
            {
                return;
            }

            int slot = _slotOf(attacker);
            // A non-player attacker is credited to its minion leader's slot if there is one.
            // Otherwise the hit is ignored.
            if (slot < 0)
            {
                global::Characters.Character leader = attacker.GetComponent<Minion>()?.leader?.player;
                slot = leader != null ? _slotOf(leader) : -1;
            }

            if (slot < 0)
            {
                return;
            }

            rule.OnDamagedBy(slot, now);
            Apply(enemy, rule, now);
        }

        /// <summary>
        /// Runs from the host's own frame, after the game's enemy updates.
        /// <paramref name="includeSummons"/> is the second pass over the summons, which is not held to the interval.
        /// </summary>
        /// <returns>True when the switches were reported.</returns>
        public bool Tick(IReadOnlyList<global::Characters.Character> enemies, double now, bool includeSummons = false)
        {
            if (!includeSummons)
            {
                if (now < _next)
                {
                    return false;
                }

                // _next is set from now, not from the old _next, so a late frame does not cause
                // catch-up passes.
                _next = now + Interval;
            }

            for (int i = 0; i < enemies.Count; i++)
            {
                EnemyTargeting rule = RuleOf(enemies[i]);
                if (rule != null)
                {
                    Apply(enemies[i], rule, now);
                }
                else if (enemies[i] != null && enemies[i].type == global::Characters.Character.Type.Boss)
                {
                    OffTheDowned(enemies[i]);
                }
            }

            // True whenever a pass ran, even if no enemy switched.
            return true;
        }

        private void Apply(global::Characters.Character enemy, EnemyTargeting rule, double now)
        {
            Health health = enemy.health;
            if (health == null || health.dead || !enemy.gameObject.activeInHierarchy)
            {
                return;
            }

            global::Characters.Character current = CoopTargeting.TargetOf(enemy);
            // An enemy with no current target and no rule target is left untouched.
            if (current == null && rule.Target < 0)
            {
                return;
            }

            Vector2 position = enemy.transform.position;
            _candidates.Clear();
            // Empty slots are skipped, so a candidate's list position is not its slot, and the
            // slot travels inside the candidate.
            for (int i = 0; i < Protocol.MaxPlayers; i++)
            {
                global::Characters.Character player = _playerOf(i);
                if (player == null)
                {
                    continue;
                }

                float distance = Vector2.Distance(position, player.transform.position);
                // Dead and downed players both count as not alive.
                bool alive = player.health != null && !player.health.dead && !CoopTargeting.IsDown(player);
                _candidates.Add(new TargetCandidate(
                    i,
                    alive,
                    distance,
                    distance <= NoticeRange || player == current,
                    distance <= ReachRange,
                    player.stealth != null && player.stealth.value));
            }

            int choice = rule.Update(now, _candidates);
            // A target that is down hands the aggro on instead of holding it.
            if (choice < 0 && current != null && !CoopTargeting.Up(current))
            {
                choice = rule.TakeOverFromDown(now, _candidates);
            }

            if (choice < 0)
            {
                return;
            }

            global::Characters.Character selected = _playerOf(choice);
            // Re-setting the same target is skipped, so the trace logs real switches only.
            if (selected == null || selected == current)
            {
                return;
            }

            CoopTargeting.SetTarget(enemy, selected);
            // One line per switch is the whole story of an enemy/target/balance complaint.
            CoopTrace.Write("retarget", EnemySync.TraceRoom, EnemySync.TraceIdOf(enemy), CoopTrace.NameOf(enemy),
                current != null ? "from slot " + _slotOf(current) : "first", to: choice);
        }

        /// <summary>
        /// The game never takes a boss's target away from a downed player, so the nearest player
        /// who is up and within reach takes over.
        /// </summary>
        private void OffTheDowned(global::Characters.Character boss)
        {
            if (boss.health == null || boss.health.dead || !boss.gameObject.activeInHierarchy)
            {
                return;
            }

            global::Characters.Character current = CoopTargeting.RawTargetOf(boss);
            if (current == null || CoopTargeting.Up(current))
            {
                return;
            }

            Vector2 position = boss.transform.position;
            int choice = -1;
            // Starting at ReachRange means only players closer than 40 qualify. With none, the
            // boss keeps its downed target.
            float best = ReachRange;
            for (int i = 0; i < Protocol.MaxPlayers; i++)
            {
                global::Characters.Character player = _playerOf(i);
                if (player == null || !CoopTargeting.Up(player))
                {
                    continue;
                }

                float distance = Vector2.Distance(position, player.transform.position);
                if (distance < best)
                {
                    best = distance;
                    choice = i;
                }
            }

            if (choice < 0)
            {
                return;
            }

            CoopTargeting.SetTarget(boss, _playerOf(choice));
            CoopTrace.Write("retarget", EnemySync.TraceRoom, EnemySync.TraceIdOf(boss), CoopTrace.NameOf(boss),
                "boss: slot " + _slotOf(current) + " is down", to: choice);
        }

        private EnemyTargeting RuleOf(global::Characters.Character enemy)
        {
            // These types get no rule and are never retargeted by Apply.
            if (enemy == null
                || enemy.type == global::Characters.Character.Type.Boss
                || enemy.type == global::Characters.Character.Type.Trap
                || enemy.type == global::Characters.Character.Type.Player
                || enemy.type == global::Characters.Character.Type.Dummy
                || enemy.type == global::Characters.Character.Type.PlayerMinion)
            {
                return null;
            }

            if (!_rules.TryGetValue(enemy, out EnemyTargeting rule))
            {
                // Named and Adventurer enemies are treated as Elite, and every other type as
                // Normal.
                bool elite = enemy.type == global::Characters.Character.Type.Named
                    || enemy.type == global::Characters.Character.Type.Adventurer;
                // All rules share the one _settings instance.
                _rules[enemy] = rule = new EnemyTargeting(
                    elite ? EnemyCategory.Elite : EnemyCategory.Normal,
                    _settings);
            }

            return rule;
        }
    }
}
