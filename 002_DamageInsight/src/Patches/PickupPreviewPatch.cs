using System.Collections.Generic;
using System.Linq;
using Characters.Gear.Items;
using DamageInsight.Describe;
using HarmonyLib;
using Services;
using Singletons;
using UnityEngine;

namespace DamageInsight.Patches
{
    // "If I take this, what do I become?" — the popup of a gear standing on the
    // ground is written as if the gear were already taken.
    [HarmonyPatch(typeof(global::UI.GearPopup.GearPopup), "Set", new[] { typeof(Item) })]
    public static class PickupPreviewPatch
    {
        static void Prefix(Item item)
        {
            Guard.Run("Pickup preview", () =>
            {
                List<Item> items = Singleton<Service>.Instance?.levelManager?.player?.playerComponents?.inventory?.item?.items;
                // Items already carried are shown as they are; only a ground item is previewed.
                if (item != null && items != null && !items.Contains(item))
                    PickupPreview.Begin(item, null); // a pick-up: nothing is replaced
            });
        }

        // A finalizer runs whether or not Set throws, so the preview begun above never outlasts
        // this call.
        static void Finalizer() => PickupPreview.End();
    }
}
