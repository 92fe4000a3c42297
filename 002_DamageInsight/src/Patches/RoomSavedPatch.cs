/*
 * After each map change, calls RoomRestart.OnRoomSaved through Guard.Run, labelled for the
 * restart-room feature.
 */
using DamageInsight.SaveSlots;
using HarmonyLib;

namespace DamageInsight.Patches
{
    // Runs after every map change.
    [HarmonyPatch(typeof(global::Level.LevelManager), "InvokeOnMapChanged")]
    public static class RoomSavedPatch
    {
        static void Postfix()
        {
            Guard.Run("Restart room (room saved)", RoomRestart.OnRoomSaved);
        }
    }
}
