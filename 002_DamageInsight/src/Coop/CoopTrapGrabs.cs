using System;
using Characters;
using HarmonyLib;
using UnityEngine;

namespace DamageInsight.Coop
{
    // A player's copy is not added to a grab board, unless the board belongs
    // to a character that is not a trap.
    [HarmonyPatch(typeof(Utils.GrabBoard), nameof(Utils.GrabBoard.Add))]
    internal static class CoopTrapGrabs
    {
        private static int _refused;
        private static bool Prefix(Utils.GrabBoard __instance, Target target)
        {
            // Quick return when there are no copies at all.
            if (target == null || CoopCopies.Count == 0 || !CoopCopies.IsCopy(target.character)) return true;
            Character owner = __instance.GetComponentInParent<Character>();
            // A board with no character above it is treated like a trap's and refused.
            if (owner != null && owner.type != Character.Type.Trap) return true;
            _refused++;
            // Logs the first 20 refusals and then every hundredth, so repeated grabs don't flood
            // the trace.
            if (_refused <= 20 || _refused % 100 == 0)
                CoopTrace.Write("grab-refused", CoopWorld.CurrentRoom(),
                    name: CoopTrace.NameOf(target.character),
                    what: owner != null ? CoopTrace.NameOf(owner) : __instance.name,
                    amount: _refused);
            // Returning false skips Add, so the copy is never put on the board.
            return false;
        }
    }
}
