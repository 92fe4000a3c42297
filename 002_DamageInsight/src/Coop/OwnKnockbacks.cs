using System;
using System.Collections.Generic;
using Characters;
using CutScenes;
using CutScenes.Shots.Events;
using DamageInsight.Patches;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Coop
{
    /// <summary>
    /// A cut scene's knockback of this game's player is skipped when the giver is an ordinary character that is not near him, so a scene
    /// set off elsewhere does not throw him. Knockbacks from the player's side, adventurers and bosses run as the game has them.
    /// </summary>
    [HarmonyPatch(typeof(Knockback), "Run")]
    internal static class OwnKnockbacks
    {
        private const float Reach = 1.5f;

        /// <summary>Givers traced once each.</summary>
        private static readonly HashSet<string> Traced = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Runs the knockback unless it is on this game's player from a giver that is neither of the player's side, an adventurer or a boss,
        /// and whose bounds, grown by three units, don't hold the player.</summary>
        private static bool Prefix(Knockback __instance)
        {
            try
            {
                // With no copies there is no teammate's scene to guard against, so the game's
                // behaviour is kept.
                if (CoopCopies.Count == 0 || CoopWorld.Current?.Active != true)
                {
                    return true;
                }

                var taken = __instance._taker?.character;
                var given = __instance._giver?.character;
                var player = Service.Instance?.levelManager?.player;

                // Only knockbacks that land on this game's player and come from an ordinary giver
                // are considered for skipping.
                if (taken == null || given == null || taken != player || CoopCopies.IsPlayerSide(given)
                    || given.type == Character.Type.Adventurer || given.type == Character.Type.Boss
                    || given.type == Character.Type.Player || given.type == Character.Type.PlayerMinion)
                {
                    return true;
                }

                // A giver without a collider is given a 2×2 box around its position.
                var near = given.collider != null ? given.collider.bounds : new Bounds(given.transform.position, Vector3.one * 2f);
                // Expand grows the size, so each side moves out 1.5: a 2×2 box becomes 5×5,
                // reaching 2.5 from its centre.
                near.Expand(new Vector3(3f, 3f, 0f));
                var at = player.transform.position;
                // The z is taken from the box's centre, so depth never keeps the player out.
                if (near.Contains(new Vector3(at.x, at.y, near.center.z)))
                {
                    return true;
                }

                var name = CoopTrace.NameOf(given);
                // At most 100 giver names are traced, each of them once.
                if (Traced.Count < 100 && Traced.Add(name))
                {
                    CoopTrace.Write("knockback-skipped", CoopWorld.CurrentRoom(), -1, name, "this game's player is not at it");
                }

                return false;
            }
            catch (Exception e)
            {
                // On any error the knockback runs as the game has it.
                Guard.Report("Co-op cut scene knockback", e);
                return true;
            }
        }
    }
}
