using DamageInsight.Describe;
using HarmonyLib;
using UI.GearPopup;

namespace DamageInsight.Patches;

/// <summary>
/// While the popup is set to an item that is not in the player's inventory, marks it as a pickup preview.
/// </summary>
[HarmonyPatch(typeof(GearPopup), nameof(GearPopup.Set), new[] { typeof(Characters.Gear.Items.Item) })]
public static class PickupPreviewPatch
{
    static void Prefix(Characters.Gear.Items.Item item)
    {
        Guard.Run("Pickup preview", () =>
        {
            var inventory = Singletons.Singleton<Services.Service>.Instance?.levelManager?.player?.playerComponents?.inventory?.item?.items;
            // Items already in the inventory get no preview and show their normal description.
            if (item != null && inventory != null && !inventory.Contains(item)) PickupPreview.Begin(item);
        });
    }

    // As a finalizer, this runs after Set whether or not it threw. It also runs when no preview
    // was begun.
    static void Finalizer() => PickupPreview.End();
}
