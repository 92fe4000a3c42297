using System;
using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Gear;
using DamageInsight.Describe;
using DamageInsight.Lang;
using UnityEngine;

namespace DamageInsight.Recording
{
    /// <summary>
    /// The combat log: every hit the player (or a minion) deals and every hit the player takes,
    /// filed under the room it happened in. The damage hook adds to it; the combat log window,
    /// the run history and the co-op board read it.
    /// </summary>
    public static class DamageLog
    {
        /// <summary>Hits kept; past this the oldest half goes.</summary>
        public const int Keep = 20000;

        private static readonly List<DamageRecord> _records = new List<DamageRecord>();
        private static readonly List<RoomInfo> _rooms = new List<RoomInfo>();

        /// <summary>Raised for every hit recorded, after it is kept.</summary>
        public static event Action<DamageRecord> Recorded;

        public static IReadOnlyList<DamageRecord> Records => _records;
        public static IReadOnlyList<RoomInfo> Rooms => _rooms;

        /// <summary>The index of the current room; -1 before the first map change.</summary>
        public static int Room => _rooms.Count - 1;

        /// <summary>Counts the changes (a hit, a room), so the window redraws only after one.</summary>
        public static int Version { get; private set; }

        /// <summary>Starts a new room at a map change; the room is named by its map.</summary>
        public static void StartRoom()
        {
            string map = "";
            try { map = CleanName(Level.Map.Instance != null ? Level.Map.Instance.name : ""); }
            catch (Exception) { }
            int index = _rooms.Count;
            string label = map.Length > 0 ? Loc.F("Room {0}: {1}", index + 1, map) : Loc.F("Room {0}", index + 1);
            _rooms.Add(new RoomInfo(index, label, Time.time));
            Version++;
        }

        /// <summary>
        /// Files one hit that took health. Hits between other characters (enemies hurting
        /// each other, minions taking damage) are not the player's and are left out.
        /// </summary>
        public static void Add(Character target, in Damage damage, double dealt)
        {
            if (target == null || dealt <= 0) return;
            Character attacker = damage.attacker.character;
            bool byPlayer = attacker != null && (attacker.type == Character.Type.Player || attacker.type == Character.Type.PlayerMinion);
            bool toPlayer = target.type == Character.Type.Player;
            if (!byPlayer && !toPlayer) return;
            // Hits before the first map change still need a room to belong to.
            if (_rooms.Count == 0) StartRoom();

            DamageSource source = DamageSources.Of(in damage);
            var record = new DamageRecord
            {
                Time = Time.time,
                Room = Room,
                Amount = dealt,
                Critical = damage.critical,
                ByPlayer = byPlayer,
                ToPlayer = toPlayer,
                Source = source,
                AttackerKind = KindOf(attacker, damage.attacker.trap != null),
                Attacker = attacker != null ? NameOf(attacker) : damage.attacker.trap != null ? Loc.T("Trap") : "",
                Target = NameOf(target),
                Trace = byPlayer ? TraceOf(attacker, in damage, source) : null,
            };
            if (_records.Count >= Keep) _records.RemoveRange(0, Keep / 2);
            _records.Add(record);
            Version++;
            Recorded?.Invoke(record);
        }

        /// <summary>
        /// The name a character is filed under: "You" for the player, a summon's readable
        /// name, else its object name without Unity's "(Clone)".
        /// </summary>
        public static string NameOf(Character c)
        {
            if (c == null) return "";
            if (c.type == Character.Type.Player) return Loc.T("You");
            string name = CleanName(c.name);
            if (c.type == Character.Type.PlayerMinion)
            {
                string summon = SummonNames.For(name);
                if (summon.Length > 0) return summon;
            }
            return name;
        }

        private static string CleanName(string name) => (name ?? "").Replace("(Clone)", "").Trim();

        private static EntityKind KindOf(Character attacker, bool trap)
        {
            if (attacker == null) return trap ? EntityKind.Trap : EntityKind.Other;
            switch (attacker.type)
            {
                case Character.Type.Player: return EntityKind.Player;
                case Character.Type.PlayerMinion: return EntityKind.PlayerMinion;
                case Character.Type.Boss: return EntityKind.Boss;
                case Character.Type.Adventurer: return EntityKind.Adventurer;
                case Character.Type.Trap: return EntityKind.Trap;
                default: return EntityKind.Enemy;
            }
        }

        /// <summary>
        /// The gear a player's hit is credited to when the source tells it: the skull in hand for
        /// its own attacks, the quintessence for a quintessence hit. Other hits keep the damage's
        /// own key, which GearTable has resolved to the gear it names (an item's hit). Statuses
        /// and minions are named by the source and the attacker already.
        /// </summary>
        private static DamageTrace TraceOf(Character attacker, in Damage damage, DamageSource source)
        {
            if (attacker.type != Character.Type.Player || DamageSources.CurrentStatus.HasValue) return null;
            var inventory = attacker.playerComponents?.inventory;
            if (inventory == null) return null;
            string key = damage.key;
            switch (source)
            {
                case DamageSource.Basic:
                case DamageSource.Skill:
                case DamageSource.Dash:
                case DamageSource.Swap:
                    Gear skull = inventory.weapon?.current;
                    return skull != null ? new DamageTrace { Origin = CleanName(skull.name), OriginKind = "Skull" } : null;
                case DamageSource.Quintessence:
                    Gear essence = inventory.quintessence?.items?.FirstOrDefault(e => e != null);
                    return essence != null ? new DamageTrace { Origin = CleanName(essence.name), OriginKind = "Quintessence" } : null;
                default:
                    return string.IsNullOrEmpty(key) ? null : new DamageTrace { Origin = key, OriginKind = "" };
            }
        }
    }
}
