using System.Collections.Generic;
using Characters;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Weapons;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// The characters standing in for the other players. They are tracked so that they, and whatever belongs to
    /// them, deal no damage, kill nothing, give no status and break nothing here.
    /// </summary>
    public static class CoopCopies
    {
        /// <summary>
        /// While empty, every check below returns at once without a lookup, which is the case
        /// outside co-op.
        /// </summary>
        static readonly HashSet<Character> Copies = new HashSet<Character>();
        // The player a character's gear belongs to, so the walk up the transform parents is not repeated for the
        // same character. Capped in size.
        static readonly Dictionary<Character, Character> GearOwners = new Dictionary<Character, Character>();
        // Characters that count as a given player's. Checked before anything else that is not a player.
        static readonly Dictionary<Character, Character> Adopted = new Dictionary<Character, Character>();
        static readonly HashSet<string> BrokenMotionsLogged = new HashSet<string>();

        /// <summary>How many of the players currently standing in for the others are registered.</summary>
        public static int Count => Copies.Count;

        /// <summary>The registered copies.</summary>
        internal static IEnumerable<Character> All => Copies;

        internal static void Register(Character copy)
        {
            if (copy != null) Copies.Add(copy);
        }

        internal static void Unregister(Character copy)
        {
            Copies.Remove(copy);
        }

        /// <summary>True when this character is one of the players standing in for the others.</summary>
        public static bool IsCopy(Character character)
        {
            return character != null && Copies.Count > 0 && Copies.Contains(character);
        }

        /// <summary>
        /// True when this character is a copy or belongs to one: its essence, its gear, or a minion it leads.
        /// </summary>
        public static bool BelongsToCopy(Character attacker)
        {
            if (attacker == null || Copies.Count == 0) return false;
            if (Copies.Contains(attacker)) return true;
            // A player that is not a copy is nobody else's, so it is never a copy's.
            if (attacker.type == Character.Type.Player) return false;
            Character leader = PlayerBehind(attacker);
            return leader != null && Copies.Contains(leader);
        }

        /// <summary>
        /// The player behind a character: itself when it is a player, the one it was adopted by, the owner of its
        /// essence or gear, or a player minion's leader (the minion itself when it has none). Null when there is none.
        /// </summary>
        public static Character PlayerBehind(Character character)
        {
            if (character == null) return null;
            if (character.type == Character.Type.Player) return character;
            Character adopted;
            // Adoption is checked before essence, minion and gear ownership, so it overrides all
            // three.
            if (Adopted.Count > 0 && Adopted.TryGetValue(character, out adopted))
            {
                // The player it was adopted by is gone, so the entry goes too.
                if (adopted != null) return adopted;
                Adopted.Remove(character);
            }
            Quintessence essence = TeammateEssences.Of(character);
            if (essence != null)
            {
                Character essenceLeader = essence.owner;
                // A character with an essence that has no player owner has no player behind it,
                // and is not also looked up by gear.
                return essenceLeader != null && essenceLeader.type == Character.Type.Player ? essenceLeader : null;
            }
            if (character.type == Character.Type.PlayerMinion)
            {
                Minion minion = character.GetComponent<Minion>();
                Character summonerPlayer = minion != null && minion.leader != null ? minion.leader.player : null;
                // A player minion with no leader counts as its own player side. It is player side,
                // but not a copy's unless it is itself a copy.
                return summonerPlayer == null ? character : summonerPlayer;
            }
            // A cached answer is trusted when it is no owner at all or an owner still alive.
            Character entry;
            // An owner since destroyed is not a null reference, but it compares equal to null.
            // That fails this test and the owner is looked up again.
            if (GearOwners.TryGetValue(character, out entry) && ((object)entry == null || entry != null))
            {
                return entry;
            }
            // Past 256 entries the whole cache is emptied, and later lookups rebuild it.
            if (GearOwners.Count > 256) GearOwners.Clear();
            Gear gear = character.GetComponentInParent<Gear>();
            Character gearOwner = gear != null ? gear.owner : null;
            // Gear held by something other than a player counts as having no owner.
            if (gearOwner != null && gearOwner.type != Character.Type.Player) gearOwner = null;
            // A gear with no player owner yet is not cached, since it may get one later.
            if (gearOwner != null || gear == null) GearOwners[character] = gearOwner;
            return gearOwner;
        }

        /// <summary>True when the character is one of the players, a copy, or something they own or summoned.</summary>
        public static bool IsPlayerSide(Character character)
        {
            return PlayerBehind(character) != null;
        }

        internal static void Forget(Character character)
        {
            if (character != null) GearOwners.Remove(character);
        }

        internal static void Adopt(Character character, Character player)
        {
            if (character == null || player == null) return;
            // Past a size, entries whose character or player is gone are dropped.
            if (Adopted.Count > 128)
            {
                List<Character> dead = new List<Character>();
                foreach (KeyValuePair<Character, Character> pair in Adopted)
                {
                    // Keys and players that have been destroyed compare equal to null.
                    if (pair.Key == null || pair.Value == null) dead.Add(pair.Key);
                }
                foreach (Character c in dead) Adopted.Remove(c);
            }
            Adopted[character] = player;
            // The cached gear owner is dropped, so after Unadopt the owner is looked up afresh.
            GearOwners.Remove(character);
        }

        internal static void Unadopt(Character character)
        {
            if (character != null) Adopted.Remove(character);
        }

        /// <summary>
        /// Take a weapon, item or essence off circulation.
        /// </summary>
        internal static void Disown(Gear gear)
        {
            if (gear == null) return;
            // Gear stops being destructible even when there is no gear manager to unregister it
            // from.
            gear.destructible = false;
            GearManager gears = Service.Instance?.gearManager;
            if (gears == null) return;
            switch (gear)
            {
                case Weapon weapon: gears.UnregisterWeaponInstance(weapon); break;
                case Item item: gears.UnregisterItemInstance(item); break;
                // Essences are unregistered here. Any other kind of gear is only made
                // non-destructible.
                default:
                    if (gear is Quintessence quintessence) gears.UnregisterEssenceInstance(quintessence);
                    break;
            }
        }

        /// <summary>The skull's idle wait, which a copy does not run.</summary>
        [HarmonyPatch(typeof(SkulWait), "CCheckWait")]
        public static class NoIdleWait
        {
            static void Postfix(SkulWait __instance, ref System.Collections.IEnumerator __result)
            {
                // The original coroutine is wrapped rather than replaced, so it still runs for
                // anything that is not a copy.
                __result = UnlessCopy(__instance, __result);
            }

            static System.Collections.IEnumerator UnlessCopy(SkulWait wait, System.Collections.IEnumerator original)
            {
                // The check waits one frame, so the original starts a frame later for every
                // character.
                yield return null;
                if (wait == null) yield break;
                // A copy is caught by its weapon's owner or by the character above the wait.
                if (IsCopy(wait._weapon != null ? wait._weapon.owner : null) || IsCopy(wait.GetComponentInParent<Character>()))
                {
                    yield break;
                }
                while (original.MoveNext())
                {
                    yield return original.Current;
                }
            }
        }

        /// <summary>
        /// An action without an input never passes its precondition.
        /// </summary>
        [HarmonyPatch(typeof(Characters.Actions.Action), "PassPrecondition")]
        public static class NoButtonWithoutInput
        {
            static bool Prefix(Characters.Actions.Action __instance, ref bool __result)
            {
                // This applies to every character, not only copies.
                if (__instance._input != null) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Level.Traps.EmperorFall), "OnTriggerEnter2D")]
        public static class NoPitForCopies
        {
            static bool Prefix(Collider2D collision)
            {
                Character dropped = collision != null ? collision.GetComponent<Character>() : null;
                // A copy, or a character without health, skips the trap entirely.
                return dropped == null || (!IsCopy(dropped) && dropped.health != null);
            }
        }

        /// <summary>
        /// Stopping a move's operations while co-op runs, skipping any operation that is missing instead of failing on it.
        /// </summary>
        [HarmonyPatch(typeof(Characters.Actions.Motion), "StopAllOperations")]
        public static class SafeStopAllOperations
        {
            static bool Prefix(Characters.Actions.Motion __instance)
            {
                // Outside co-op the original runs untouched.
                if (CoopRuntime.Instance == null) return true;
                var infos = __instance._operationInfos;
                bool broken = infos == null;
                if (infos != null)
                {
                    foreach (var info in infos)
                    {
                        if (info == null || info.operation == null)
                        {
                            broken = true;
                            continue;
                        }
                        // Operations marked stay are left running.
                        if (!info.stay) info.operation.Stop();
                    }
                }
                if (broken)
                {
                    string owner = __instance.action != null && __instance.action.owner != null ? CoopTrace.NameOf(__instance.action.owner) : "?";
                    string key = owner + ": " + (__instance.action != null ? __instance.action.name : "?") + "/" + __instance.name + (infos == null ? " (destroyed)" : "");
                    // Once each: this is a state that stays broken, so a line per frame would be the whole trace.
                    if (BrokenMotionsLogged.Add(key))
                    {
                        Plugin.Log.LogInfo("[Coop] a move with a missing operation was stopped: " + key);
                        CoopTrace.Write("motion-broken", CoopWorld.CurrentRoom(), -1, owner, key, double.NaN, double.NaN, double.NaN, -1);
                    }
                }
                // While co-op runs, the original is always skipped.
                return false;
            }
        }

        /// <summary>
        /// A direct attack, aimed at one target.
        /// </summary>
        [HarmonyPatch(typeof(Characters.Character), nameof(Characters.Character.TryAttackCharacter),
            new[] { typeof(Characters.ITarget), typeof(Characters.Damage) }, new[] { ArgumentType.Normal, ArgumentType.Ref })]
        public static class NoAttack
        {
            static bool Prefix(Characters.Character __instance, ref bool __result)
            {
                // The caller is told the attack did not land.
                if (!BelongsToCopy(__instance)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Damage dealt to anything damageable.
        /// </summary>
        [HarmonyPatch(typeof(Characters.Character), "AttackDamageable", new[] { typeof(Characters.ITarget), typeof(Characters.Damage) },
            new[] { ArgumentType.Normal, ArgumentType.Ref })]
        public static class NoDamageable
        {
            static bool Prefix(Characters.Character __instance)
            {
                // False skips the original, so a copy's damage never reaches the target.
                return !BelongsToCopy(__instance);
            }
        }

        /// <summary>
        /// Killing someone is not damage, and goes through these.
        /// </summary>
        [HarmonyPatch(typeof(Characters.Character), nameof(Characters.Character.TryKillCharacter),
            new[] { typeof(Characters.Character), typeof(Characters.Operations.HitInfo) })]
        public static class NoKillCharacter
        {
            static bool Prefix(Characters.Character __instance) => !BelongsToCopy(__instance);
        }

        /// <summary>
        /// Each overload is patched on its own, because a patch targets one signature.
        /// </summary>
        [HarmonyPatch(typeof(Characters.Character), nameof(Characters.Character.TryKillTarget), new[] { typeof(Characters.ITarget) })]
        public static class NoKillTarget
        {
            static bool Prefix(Characters.Character __instance) => !BelongsToCopy(__instance);
        }

        [HarmonyPatch(typeof(Characters.Character), nameof(Characters.Character.TryKillTarget),
            new[] { typeof(Characters.ITarget), typeof(Characters.Damage) }, new[] { ArgumentType.Normal, ArgumentType.Ref })]
        public static class NoKillTargetWithDamage
        {
            static bool Prefix(Characters.Character __instance) => !BelongsToCopy(__instance);
        }

        /// <summary>Statuses are how ailments get applied; one given by a copy is stopped.</summary>
        [HarmonyPatch(typeof(Characters.Character), nameof(Characters.Character.GiveStatus))]
        public static class NoStatus
        {
            static bool Prefix(Characters.Character __instance, ref bool __result)
            {
                if (!BelongsToCopy(__instance)) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// Hitting a crate or a barrel, which is not damage either.
        /// </summary>
        [HarmonyPatch(typeof(Level.DestructibleObject), nameof(Level.DestructibleObject.Hit),
            new[] { typeof(Characters.Character), typeof(Characters.Damage) }, new[] { ArgumentType.Normal, ArgumentType.Ref })]
        public static class NoPropHit
        {
            // The parameter is bound by its name, "from", so a crate hit by a copy or by anything
            // a copy owns is left untouched.
            static bool Prefix(Characters.Character from) => !BelongsToCopy(from);
        }
    }
}
