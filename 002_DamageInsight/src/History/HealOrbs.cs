using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Characters;
using Characters.Abilities.Savable;
using Characters.Abilities.Upgrades;
using Singletons;
using DamageInsight.Codex;
using DamageInsight.Lang;

namespace DamageInsight.History
{
    /// <summary>What the healing orbs left on the floor were worth: how many
    /// of them, biggest first, it would have taken to fill the missing hp, and
    /// how much they would have healed.</summary>
    public static class HealOrbMath
    {
        /// <summary>The answer for one close. leftHeals = effective heals of the
        /// orbs left; hp = hp at the close (0 for a death); max.</summary>
        public static (int orbs, double worth) Missed(IEnumerable<double> leftHeals, double hp, double max)
        {
            // Negative hp counts as 0. With max 100 and hp 62, need is 38.
            double need = Math.Max(0, max - Math.Max(0, hp));
            // Less than half a point missing counts as full.
            if (need < 0.5) return (0, 0);
            int n = 0;
            double got = 0;
            // Orbs with no positive heal never count.
            foreach (double heal in leftHeals.Where(h => h > 0).OrderByDescending(h => h))
            {
                if (got >= need) break;
                n++;
                // The total is capped at need. With need 38 and heals 30, 20 and 10, the result is
                // (2, 38).
                got = Math.Min(need, got + heal);
            }
            return (n, got);
        }
    }

    /// <summary>Tracks the healing potions dropped on a map, which of them were
    /// taken, and logs the heal left behind when the map closes.</summary>
    public static class HealOrbs
    {
        /// <summary>size: 0/1/2 by the container prefab's name (small, medium,
        /// large); heal: the potion's heal amount when dropped.</summary>
        private sealed class Orb
        {
            public Level.Potion Potion;
            public int Size;
            public int Heal;
            /// <summary>Touched while the heal had somewhere to go.</summary>
            public bool Taken;
        }

        private static readonly List<Orb> Orbs = new List<Orb>();
        private static Level.Map _map;
        /// <summary>
        /// _max of -1 means no hp has been seen yet, and Close logs nothing then.
        /// </summary>
        private static double _hp, _max = -1, _healFactor = 1;
        private static bool _reminded;
        private static float _clearedAt = -1;
        private static string[] _sizeNames;

        /// <summary>Every potion dropped. The size is looked up from the
        /// container prefab's name.</summary>
        public static void Dropped(Level.Potion potion)
        {
            if (potion == null || CodexTracker.Paused) return;
            int size = SizeOf(potion);
            // The heal is taken at drop time, and the heal factor is applied only at close.
            Orbs.Add(new Orb { Potion = potion, Size = size, Heal = potion._healAmount });
            UI.HealOrbLook.Attach(potion, size);
        }

        /// <summary>A potion touched: taken when the character was below full
        /// hp, or holds LifeChange or Glutton.</summary>
        public static void Touched(Level.Potion potion, Character character)
        {
            if (potion == null || character == null) return;
            var orb = Orbs.FirstOrDefault(o => o.Potion == potion);
            if (orb == null) return;
            // An orb touched at exactly full hp without LifeChange or Glutton stays counted as
            // left behind.
            if (character.health.percent != 1d
                || character.ability.GetInstance<LifeChange>() != null
                || character.ability.GetInstance<Glutton>() != null)
                orb.Taken = true;
        }

        /// <summary>Per frame: closes the previous map when the map changes,
        /// tracks the player's live hp and heal factor, and reminds about orbs
        /// left on the floor.</summary>
        public static void Tick(Character player)
        {
            var map = Level.Map.Instance;
            // The previous map is closed with the hp seen on the last tick, then the reminder and
            // its timer restart for the new map.
            if (map != _map) { Close(false); _map = map; _reminded = false; _clearedAt = -1; }
            // While dead, hp and the heal factor keep their last living values.
            if (player == null || player.health == null || player.health.dead) return;
            _hp = player.health.currentHealth;
            _max = player.health.maximumHealth;
            _healFactor = player.stat.GetFinal(Stat.Kind.TakingHealAmount);
            Remind(player);
        }

        /// <summary>Closes the map: the small orbs not taken are weighed against
        /// the missing hp (all of it on a death) and logged as missed heals.</summary>
        public static void Close(bool died)
        {
            if (Orbs.Count == 0) return;
            // Only size 0 orbs are weighed, and an unknown prefab name also gives size 0. The list
            // is cleared before any early return, so the next map starts empty.
            var left = Orbs.Where(o => !o.Taken && o.Size == 0).Select(o => o.Heal * _healFactor).ToList();
            Orbs.Clear();
            if (_max <= 0 || left.Count == 0) return;
            var (orbs, worth) = HealOrbMath.Missed(left, died ? 0 : _hp, _max);
            if (orbs > 0) RunJournal.AddHealsMissed(orbs, worth);
        }

        /// <summary>Drops every tracked orb without logging.</summary>
        public static void Forget()
        {
            Orbs.Clear();
        }

        /// <summary>Once per map: when the wave container is done and orbs are
        /// still on the floor for 1.5s while the player is hurt, says so.</summary>
        private static void Remind(Character player)
        {
            // A missing config entry counts as enabled. Being within half a point of max counts as
            // full.
            if (_reminded || Plugin.HealOrbReminder?.Value == false || _hp >= _max - 0.5) return;
            var wc = _map != null ? _map.waveContainer : null;
            // Only a cleared container passes. Any other state resets the 1.5s wait.
            if (wc == null || wc.enemyWaves == null || wc.enemyWaves.Length == 0
                    || wc.state != Level.EnemyWaveContainer.State.Cleared)
            {
                _clearedAt = -1;
                return;
            }
            // Every size counts here, unlike in Close. Destroyed potions compare equal to null in
            // Unity and drop out.
            int left = Orbs.Count(o => !o.Taken && o.Potion != null);
            if (left == 0) return; // took them all
            if (_clearedAt < 0) _clearedAt = Time.time;
            if (Time.time - _clearedAt < 1.5f) return;
            // Reminds at most once per map.
            _reminded = true;
            Singleton<Services.Service>.Instance?.floatingTextSpawner?.SpawnBuff(
                    Loc.P("{0} healing orb left!", "{0} healing orbs left!", left),
                    player.transform.position + Vector3.up * 2.4f, "#7CF59A");
        }

        /// <summary>Orb size from the container prefab's name: small, medium or
        /// large; 0 when unknown.</summary>
        private static int SizeOf(Level.Potion potion)
        {
            if (_sizeNames == null)
            {
                GameResources.CommonResource common = GameResources.CommonResource.instance;
                // The names are cached on the first call. If the resource is missing then, the
                // array stays empty and every orb is size 0 from then on.
                _sizeNames = common == null ? new string[0]
                    : new[] { common.smallPotion?.name ?? "", common.mediumPotion?.name ?? "", common.largePotion?.name ?? "" };
            }
            int i = Array.IndexOf(_sizeNames, potion.name);
            return i >= 0 ? i : 0;
        }
    }
}
