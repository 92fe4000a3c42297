using System.Collections.Generic;
using System.Linq;
using Characters;
using Characters.Operations;
using FX;
using HarmonyLib;

namespace DamageInsight.Codex
{
    /// <summary>
    /// What clutters a fight: the effects the player's side plays. The character whose operations
    /// are running is the <see cref="Actor"/>; an effect played meanwhile is that character's. The
    /// player's side's effects are kept (and whether a teammate played them) until they are gone.
    /// </summary>
    public static class FilmClutter
    {
        /// <summary>The character whose operations are running now; null between them.</summary>
        public static Character Actor { get; private set; }

        /// <summary>Each effect of the player's side, with whether a teammate's copy played it.</summary>
        private static readonly Dictionary<EffectPoolInstance, bool> Effects = new Dictionary<EffectPoolInstance, bool>();

        /// <summary>The effects the player's side has played (some may be over: check their state).</summary>
        public static IEnumerable<EffectPoolInstance> PlayerEffects => Effects.Keys;

        /// <summary>A player, a teammate, or something one of them owns or summoned.</summary>
        public static bool IsPlayerSide(Character character) => character != null && Coop.CoopCopies.IsPlayerSide(character);

        /// <summary>Whether a teammate's copy played the effect.</summary>
        public static bool IsTeammates(EffectPoolInstance effect) => effect != null && Effects.TryGetValue(effect, out bool teammate) && teammate;

        /// <summary>Forgets the effects that no longer exist.</summary>
        public static void PruneDestroyed()
        {
            foreach (EffectPoolInstance gone in Effects.Keys.Where(e => e == null).ToList()) Effects.Remove(gone);
        }

        /// <summary>The owner of a list of operations is the actor while they start.</summary>
        [HarmonyPatch(typeof(OperationInfos), "Run", new[] { typeof(Character), typeof(float) })]
        public static class OperationsRun
        {
            private static void Prefix(Character owner, out Character __state)
            {
                __state = Actor;
                Actor = owner;
            }

            private static System.Exception Finalizer(System.Exception __exception, Character __state)
            {
                Actor = __state;
                return __exception;
            }
        }

        /// <summary>An effect played while an actor of the player's side runs is theirs.</summary>
        [HarmonyPatch(typeof(EffectPool), "Play")]
        public static class EffectPlayed
        {
            private static void Postfix(EffectPoolInstance __result)
            {
                if (__result == null || !IsPlayerSide(Actor)) return;
                Effects[__result] = Coop.CoopCopies.BelongsToCopy(Actor);
            }
        }
    }
}
