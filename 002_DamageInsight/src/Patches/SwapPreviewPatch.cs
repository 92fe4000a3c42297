using System;
using Characters.Gear.Items;
using DamageInsight.Describe;
using HarmonyLib;

namespace DamageInsight.Patches
{
    // Selecting one of the carried items while a ground item waits redraws the
    // ground item's popup as if it took that slot.
    [HarmonyPatch(typeof(global::UI.GearPopup.ItemSelect), "OnItemSelected")]
    public static class SwapPreviewPatch
    {
        static void Postfix(global::UI.GearPopup.ItemSelect __instance, int index)
        {
            if (!Plugin.PickupPreview.Value || __instance._fieldItem == null || __instance._itemInventory == null)
                return;
            try
            {
                // An index outside the carried list previews a plain pick-up with nothing
                // replaced.
                Item replaced = index >= 0 && index < __instance._itemInventory.items.Count
                    ? __instance._itemInventory.items[index]
                    : null;
                PickupPreview.Begin(__instance._fieldItem, replaced);
                __instance._fieldGearPopup.Set(__instance._fieldItem);
            }
            catch (Exception e)
            {
                // A failed preview is only logged; the selection itself has already been handled.
                Plugin.Log.LogWarning("Swap preview failed: " + e.Message);
            }
            finally
            {
                // This runs even when Begin or Set throws, so no preview outlasts this redraw.
                PickupPreview.End();
            }
        }
    }
}
