/*
 * Aims an enemy's projectile attacks at a chosen target. Before looks up that enemy's circular and
 * horizontal projectile behaviours, aims each one that belongs to the given action, and queues
 * continuous-looking circular ones in Following. Update is meant to run each frame and re-aims
 * those until their action stops running or the enemy dies. Behaviour lookups are cached per enemy
 * until Clear empties both the cache and Following.
 */
using System.Collections.Generic;
using Characters;
using Characters.AI.Behaviours.Attacks;
using UnityEngine;
using Action = Characters.Actions.Action;

namespace DamageInsight.Coop
{
    /// <summary>
    /// Points a puppet's projectile attacks at a chosen target before its action runs, and keeps aiming the
    /// attacks that look at the target while the action runs.
    /// </summary>
    internal static class PuppetAim
    {
        // The projectile behaviours of each enemy.
        private static readonly Dictionary<Character, ActionAttack[]> Behaviours = new Dictionary<Character, ActionAttack[]>();

        public static void Before(Character enemy, Action action, Character target)
        {
            // Any missing argument makes the call do nothing, so no behaviour is aimed or
            // followed.
            if (enemy == null || action == null || target == null) { return; }

            foreach (var attack in BehavioursOf(enemy))
            {
                // An enemy can own several behaviours, and only those wrapping this exact action
                // are aimed.
                if (attack == null || attack.attack != action) { continue; }
                switch (attack)
                {
                    case CircularProjectileAttack circular:
                        Aim(circular, enemy, target);
                        // Some patterns keep looking at the target while they fire, so the angle has to follow
                        // the target until the action ends.
                        if (circular._continuousLooking) { Following.Add((enemy, circular, target)); }
                        break;
                    case HorizontalProjectileAttack streamer:
                        Aim(streamer, enemy, target);
                        break;
                }
            }
        }

        /// <summary>Reaims the attacks that look at the target while they run.</summary>
        public static void Update()
        {
            // The loop walks backwards so RemoveAt does not shift an entry that has not been
            // visited yet.
            for (int i = Following.Count - 1; i >= 0; i--)
            {
                var (enemy, attack, target) = Following[i];
                // An entry stays in the list only while the enemy, attack, target and action all
                // exist, the action is still running, and the enemy is alive.
                if (enemy == null || attack == null || target == null || attack.attack == null || !attack.attack.running || enemy.health == null || enemy.health.dead)
                {
                    Following.RemoveAt(i);
                    continue;
                }
                Aim(attack, enemy, target);
            }
        }

        public static void Clear() { Behaviours.Clear(); Following.Clear(); }

        private static ActionAttack[] BehavioursOf(Character enemy)
        {
            // Every result is cached, an empty array included, so each enemy is searched only once
            // until Clear.
            if (Behaviours.TryGetValue(enemy, out var cached)) { return cached; }
            // Inactive children are searched too. The parent is checked only when no child
            // controller is found.
            var controller = enemy.GetComponentInChildren<Characters.AI.AIController>(true);
            if (controller == null) { controller = enemy.GetComponentInParent<Characters.AI.AIController>(); }
            var list = new List<ActionAttack>();
            if (controller != null)
            {
                foreach (var attack in controller.GetComponentsInChildren<ActionAttack>(true))
                {
                    if (attack is CircularProjectileAttack || attack is HorizontalProjectileAttack) { list.Add(attack); }
                }
            }
            return Behaviours[enemy] = list.ToArray();
        }

        private static readonly List<(Character enemy, CircularProjectileAttack attack, Character target)> Following = new List<(Character, CircularProjectileAttack, Character)>();

        private static void Aim(CircularProjectileAttack attack, Character enemy, Character target)
        {
            // The cast to UnityEngine.Object makes a destroyed transform count as null.
            if ((Object)attack._weaponAxisPosition == null || (Object)attack._centerAxisPosition == null) { return; }
            Vector3 toward = target.transform.position - enemy.transform.position;
            enemy.lookingDirection = toward.x > 0f ? Character.LookingDirection.Right : Character.LookingDirection.Left;
            // Atan2 returns degrees in [-180, 180], so the test below mirrors for angles above 90
            // or below -90. Toward (-1, 1) gives 135 and is mirrored, while (1, 1) gives 45 and
            // keeps the original scale.
            float angle = Mathf.Atan2(toward.y, toward.x) * Mathf.Rad2Deg;
            Vector3 weapon = attack._originalScale, center = attack._originalScale;
            if ((angle > 90f && angle < 270f) || angle < -90f)
            {
                weapon.x *= -1f;
                center.y *= -1f;
                center.x *= -1f;
            }
            attack._weaponAxisPosition.localScale = weapon;
            attack._centerAxisPosition.localScale = center;
        }

        private static void Aim(HorizontalProjectileAttack attack, Character enemy, Character target)
        {
            if ((Object)attack._weapon == null) { return; }
            // A target at exactly the enemy's x counts as the right side.
            if (target.transform.position.x - enemy.transform.position.x < 0f)
            {
                enemy.lookingDirection = Character.LookingDirection.Left;
                var flip = attack._originalScale;
                flip.y *= -1f;
                // With an original scale of (1, 1, 1), flip becomes (1, -1, 1) and the weapon ends
                // at (-1, 1, -1).
                attack._weapon.localScale = flip * -1f;
            }
            else
            {
                enemy.lookingDirection = Character.LookingDirection.Right;
                attack._weapon.localScale = attack._originalScale;
            }
        }
    }
}
