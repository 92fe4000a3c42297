using HarmonyLib;
using UI.GearPopup;

namespace DamageInsight.Patches;

/// <summary>
/// When an inventory item is selected while a field item is offered, shows the field item's popup again
/// as a preview of swapping it for the selected one.
/// </summary>
[HarmonyPatch(typeof(ItemSelect), nameof(ItemSelect.OnItemSelected))]
public static class SwapPreviewPatch
{
    static void Postfix(ItemSelect __instance, int index)
    {
        // This returns before Begin, so there is nothing to end.
        if (!Plugin.PickupPreview.Value || __instance._fieldItem == null || __instance._itemInventory == null) return;
        try
        {
            // An index outside the inventory, such as -1, gives a null hovered item.
            Characters.Gear.Items.Item hovered = (index >= 0 && index < __instance._itemInventory.items.Count)
                ? __instance._itemInventory.items[index] : null;
            // The preview must be active while Set builds the popup text. The finally block ends
            // it even when Set fails.
            Describe.PickupPreview.Begin(__instance._fieldItem, hovered);
            __instance._fieldGearPopup.Set(__instance._fieldItem);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Swap preview failed: {e.Message}"); }
        finally { Describe.PickupPreview.End(); }
    }
}
