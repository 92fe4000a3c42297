/*
 * Harmony patches that keep enemy summons, enemy AI and iron doors in step between a host and its
 * clients. On a client, summon operations for characters the host runs are skipped and their spawn
 * prefabs noted. On a bound host, the set of characters is captured before a summon and compared
 * afterwards, and each new non-player character goes to OnHostSummon. Wave attachments are
 * reported the same way, using a summoner hint that is set only while Sacrifice summons its
 * tentacle. Clients also swap some summon coroutines for harmless ones, keep puppet behaviour
 * trees from starting, and skip their own door changes, while the host reports real door changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Characters;
using Characters.Operations;
using Characters.Operations.Summon;
using HarmonyLib;
using Level.Traps;
using UnityEngine;

namespace DamageInsight.Coop
{
    internal sealed partial class EnemySync
    {
        [HarmonyPatch]
        public static class Summons
        {
            /// <summary>
            /// Each type here is watched only through a Run method it declares itself.
            /// </summary>
            internal static readonly System.Type[] Types =
            {
                typeof(SpawnCharacter),
                typeof(SpawnRandomCharacter),
                typeof(Characters.Operations.Summon.SummonCharacter),
                typeof(SummonCharacterInPool),
                typeof(SummonCharactersInRange),
                typeof(SummonBDCharacter),
                typeof(SummonBDRandomCharacter),
                typeof(SummonMonster),
            };

            /// <summary>
            /// Prefers Run(Character) and falls back to a parameterless Run, returning null when
            /// the type declares neither, because DeclaredMethod ignores inherited methods.
            /// </summary>
            internal static System.Reflection.MethodInfo RunOf(System.Type type)
            {
                return AccessTools.DeclaredMethod(type, "Run", new[] { typeof(Character) })
                    ?? AccessTools.DeclaredMethod(type, "Run", System.Type.EmptyTypes);
            }

            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (var type in Types)
                {
                    var run = RunOf(type);
                    // A type without its own Run is logged and left unpatched, so its summons are
                    // not announced.
                    if (run != null) yield return run; else
                        Plugin.Log.LogWarning("[Coop] summon operation " + type.Name + ": no Run of its own (not watched)");
                }
            }

            /// <summary>
            /// __state passes the pre-summon snapshot to Postfix, and staying null tells Postfix to
            /// do nothing.
            /// </summary>
            static bool Prefix(Component __instance, object[] __args, out System.Collections.Generic.HashSet<Character> __state)
            {
                __state = null;
                var eSync = EnemySync.Current; if (eSync == null) return true;

                // The argument is what was asked for; otherwise the operation's own character.
                var target = __args != null && __args.Length > 0 ? __args[0] as Character : null;
                // The object cast makes this a plain reference test, so only a missing or
                // non-Character argument falls back to the operation's own character.
                if ((object)target == null) target = CoopTargeting.CharacterOf(__instance);
                var character = target;
                if (eSync.IsClient)
                {
                    // Returning false skips the original Run, so a client never spawns its own
                    // copy of a summon the host owns.
                    if (IsRunByHost(character) || eSync.LeavesSummonToHost(character, __instance))
                    { eSync.NoteSpawnPrefabs(__instance); return false; }
                }
                // Only a bound host takes a snapshot, so clients and unbound hosts get no
                // announcements.
                if (eSync.IsHost && eSync.Bound) __state = new HashSet<Character>(UnityEngine.Object.FindObjectsOfType<Character>());
                return true;
            }

            static void Postfix(Component __instance, object[] __args, HashSet<Character> __state)
            {
                var eSync = EnemySync.Current;
                if (__state == null || eSync == null) return;
                var target = __args != null && __args.Length > 0 ? __args[0] as Character : null;
                if ((object)target == null) target = CoopTargeting.CharacterOf(__instance);
                var summoner = target;
                // Example: with 10 characters in the snapshot and 12 found now, and one of the 2
                // new ones a player minion, OnHostSummon is called once.
                foreach (var character in UnityEngine.Object.FindObjectsOfType<Character>())
                {
                    // Unity's null check drops destroyed objects. Players and their minions are never
                    // announced, and neither is anything already in the snapshot.
                    if ((UnityEngine.Object)character != (UnityEngine.Object)null && !__state.Contains(character) && character.type != Character.Type.Player && character.type != Character.Type.PlayerMinion) eSync.OnHostSummon(summoner, character);
                }
            }
        }

        [HarmonyPatch(typeof(Level.EnemyWaveContainer), "Attach")]
        public static class AttachedOnHost
        {
            /// <summary>
            /// Characters attached to an enemy wave container are reported with HostDarkSummoner as
            /// their summoner.
            /// </summary>
            static void Postfix(Character character)
            {
                var eSync = EnemySync.Current;
                if (eSync != null && eSync.IsHost && eSync.Bound && (UnityEngine.Object)character != (UnityEngine.Object)null && character.type != Character.Type.Player && character.type != Character.Type.PlayerMinion) eSync.OnHostSummon(HostDarkSummoner, character);
            }
        }

        [HarmonyPatch(typeof(SummonWave), "Attach")]
        public static class AttachedToSummonWaveOnHost
        {
            static void Postfix(Character character)
            {
                var eSync = Current;
                // Player-side copies are excluded as well, and the Sacrifice hint is used as the
                // summoner when one is set.
                if (eSync != null && eSync.IsHost && eSync.Bound && (UnityEngine.Object)character != (UnityEngine.Object)null && character.type != Character.Type.Player && character.type != Character.Type.PlayerMinion && !CoopCopies.IsPlayerSide(character)) eSync.OnHostSummon(SummonerHint ?? HostDarkSummoner, character);
            }
        }

        [HarmonyPatch(typeof(Characters.AI.Behaviours.Sacrifice), "SummonTentacle")]
        public static class SacrificeSummoner
        {
            /// <summary>
            /// Sets the hint so a summon wave attachment during SummonTentacle names the owner as
            /// its summoner.
            /// </summary>
            static void Prefix(Character owner) { EnemySync.SummonerHint = owner; }
            /// <summary>
            /// A finalizer runs even when the original throws, so the hint never outlives the call.
            /// </summary>
            static void Finalizer() { EnemySync.SummonerHint = null; }
        }

        [HarmonyPatch(typeof(Level.Chapter4.Platform), "CRunPurifiy")]
        public static class NoPlatformTentacleOnClients
        {
            /// <summary>
            /// Bound clients that are not applying host data get LookOnly instead of the purify
            /// coroutine, so no tentacle of their own appears.
            /// </summary>
            static bool Prefix(Level.Chapter4.Platform __instance, Character owner, ref IEnumerator __result)
            {
                var eSync = EnemySync.Current;
                if (eSync == null || !eSync.IsClient || !eSync.Bound || ApplyingHost) return true;
                __result = LookOnly(__instance, owner);
                return false;
            }

            /// <summary>
            /// Runs the platform's operations for the owner, writes a trace, and waits the
            /// platform's duration on the owner's chronometer.
            /// </summary>
            static IEnumerator LookOnly(Level.Chapter4.Platform platform, Character owner)
            {
                platform._operations.gameObject.SetActive(true);
                platform._operations.Run(owner);
                CoopTrace.Write("summon-left", (Current?._room ?? 0), -1, "Tentacle", "Platform",
                    double.NaN, double.NaN, double.NaN, -1);
                yield return owner.chronometer.master.WaitForSeconds(platform._duration);
            }
        }

        [HarmonyPatch(typeof(Characters.AI.Pope.FanaticFactory), "CSummon")]
        public static class NoFanaticsOnClients
        {
            static bool Prefix(ref IEnumerator __result)
            {
                // The != true test also lets the original run when there is no current sync.
                if (Current?.IsClient != true) return true;
                __result = Nothing();
                return false;
            }

            /// <summary>
            /// Ends at once, so FanaticFactory's summon coroutine does nothing on a client.
            /// </summary>
            static IEnumerator Nothing() { yield break; }
        }

        [HarmonyPatch(typeof(EnemyCharacterBehaviorOption), "SetTargetToPlayer")]
        public static class NoPuppetPlayerTarget
        {
            static bool Prefix(EnemyCharacterBehaviorOption __instance)
            {
                var eSync = Current; if (eSync == null) return true;
                var character = CoopTargeting.CharacterOf(__instance);
                eSync.NoteUnsynced(character);
                // The character is noted every time, but the player target is skipped only while
                // puppets exist and the host runs that character.
                return eSync._puppets.Count == 0 || !IsRunByHost(character);
            }
        }

        [HarmonyPatch(typeof(BehaviorDesigner.Runtime.Behavior), "EnableBehavior")]
        public static class NoPuppetBehaviour
        {
            static bool Prefix(BehaviorDesigner.Runtime.Behavior __instance)
            {
                var eSync = EnemySync.Current; if (eSync == null || eSync._puppets.Count == 0) return true;
                // A tree registered as a puppet tree never starts, and other trees start unless
                // their parent character is run by the host.
                if (eSync._puppetTrees.Contains(__instance)) return false;
                return !IsRunByHost(__instance.GetComponentInParent<Character>());
            }
        }

        [HarmonyPatch]
        public static class DoorPatches
        {
            /// <summary>
            /// Activate is traced as a close and Deactivate as an open.
            /// </summary>
            [HarmonyPatch(typeof(Level.Traps.IronDoor), "Activate"), HarmonyPrefix]
            static bool BeforeActivate(IronDoor __instance, out bool __state) { return Before(__instance, out __state, "close"); }
            [HarmonyPatch(typeof(Level.Traps.IronDoor), "Activate"), HarmonyPostfix]
            static void AfterActivate(IronDoor __instance, bool __state) { After(__instance, __state); }
            [HarmonyPatch(typeof(Level.Traps.IronDoor), "Deactivate"), HarmonyPrefix]
            static bool BeforeDeactivate(IronDoor __instance, out bool __state) { return Before(__instance, out __state, "open"); }
            [HarmonyPatch(typeof(Level.Traps.IronDoor), "Deactivate"), HarmonyPostfix]
            static void AfterDeactivate(IronDoor __instance, bool __state) { After(__instance, __state); }

            /// <summary>
            /// Holds doors already traced, so each skipped door is written to the trace once until
            /// Forget.
            /// </summary>
            static readonly System.Collections.Generic.HashSet<IronDoor> SkipTraced = new System.Collections.Generic.HashSet<IronDoor>();

            static bool Before(IronDoor door, out bool wasOn, string what)
            {
                // The prior state is recorded before any early return so After can tell whether
                // the door really changed.
                wasOn = door != null && door.activated;
                // The doors run on the host; a client skips its own.
                var eSync = Current; if (eSync == null || !eSync.IsClient || _applyingTrap || Plugin.CoopEnabled?.Value == false) return true;
                if (SkipTraced.Add(door)) CoopTrace.Write("trap-own-skipped", CoopWorld.CurrentRoom(), -1, door != null ? door.name : "?",
                    "this game's own " + what + ": the host's game decides the doors", double.NaN, double.NaN, double.NaN, -1);
                return false;
            }

            static void After(IronDoor door, bool wasOn)
            {
                try
                {
                    var eSync = Current;
                    // Only a real change is sent, for example wasOn false and activated now true
                    // calls OnHostDoor(door, true).
                    if (eSync != null && eSync.IsHost && door != null && door.activated != wasOn) eSync.OnHostDoor(door, door.activated);
                }
                catch (Exception e) { Plugin.Log.LogWarning("[Coop] iron door (host): " + e.Message); }
            }

            /// <summary>
            /// Clears the traced doors so each skipped door is traced again.
            /// </summary>
            internal static void Forget() { SkipTraced.Clear(); }
        }
    }
}
