using BepInEx.Configuration;
using Characters.Gear;
using DamageInsight.Patches;
using HarmonyLib;
using UI;
using UI.GearPopup;
using UI.Inventory;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DamageInsight.Describe
{
    public static class ExtraInfo
    {
        public static bool Forced;
        /// <summary>
        /// A missing hold-to-show setting counts as off, so the numbers are then always shown.
        /// </summary>
        public static bool Shown => Forced || !(Plugin.DescriptionsHoldToShow?.Value ?? false) || KeyHeld() || GameDetailsHeld();

        // Holding the game's own details control also shows the numbers.
        private static bool GameDetailsHeld()
        {
            try
            {
                global::UserInput.KeyMap map = global::UserInput.KeyMapper.Map;
                // The down axis counts as held only past half its range, so light stick drift does
                // not show the numbers.
                return map != null && (map.UiInteraction3.IsPressed || map.Down.Value > 0.5f);
            }
            catch (System.Exception) { return false; }
        }

        // Keyboard only.
        public static bool HoldKeyDown() => KeyHeld();

        private static bool KeyHeld()
        {
            KeyboardShortcut shortcut = Plugin.DescriptionsHoldKey.Value;
            // IsPressed also checks the shortcut's modifiers; the right-hand fallback below checks
            // only the main key.
            if (shortcut.IsPressed()) return true;
            // A left shift, ctrl or alt as the key also counts its right-hand twin.
            switch (shortcut.MainKey)
            {
                case KeyCode.LeftShift:
                    return Input.GetKey(KeyCode.RightShift);
                case KeyCode.LeftControl:
                    return Input.GetKey(KeyCode.RightControl);
                case KeyCode.LeftAlt:
                    return Input.GetKey(KeyCode.RightAlt);
                default: return false;
            }
        }

        // Redraws the open panels whenever the numbers go from hidden to shown or back.
        private static bool _shownBefore = true;
        public static void Tick()
        {
            bool shown = Shown;
            if (shown == _shownBefore) { return; }
            _shownBefore = shown;
            Guard.Run("Hold to show: refresh", Refresh);
        }

        // The name of the key the hint tells you to hold, with left and right modifiers
        // folded into one name.
        public static string KeyName()
        {
            KeyCode key = Plugin.DescriptionsHoldKey.Value.MainKey;
            switch (key)
            {
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                default: return key.ToString();
            }
        }

        // The hint under a description whose numbers are currently hidden.
        public static string Hint(Gear gear)
            => Patches.DescriptionPatches.Plain || Shown || !Plugin.DescriptionNumbers.Value
                   || gear == null || !GearDescriptions.HasNumbers(gear)
                ? "" : "\n\n<color=#9A8F84>" + Lang.Loc.F("Hold {0} for damage numbers", KeyName()) + "</color>";

        // The same hint for a description without gear; the caller says whether it has numbers.
        public static string HintIf(bool hasNumbers)
            => !hasNumbers || Patches.DescriptionPatches.Plain || Shown || !Plugin.DescriptionNumbers.Value
                ? "" : "\n\n<color=#9A8F84>" + Lang.Loc.F("Hold {0} for damage numbers", KeyName()) + "</color>";

        // Redraws the panels that already hold a description.
        public static void Refresh()
        {
            UIManager ui = Scenes.Scene<Scenes.GameBase>.instance?.uiManager;
            if (ui == null) { return; }

            Panel inv = ui.inventory;
            if (inv != null && inv.gameObject.activeInHierarchy)
            {
                inv.UpdateGearInfo();
                // Re-run the selected element's onSelected so the text framing the
                // description is rebuilt as well.
                var held = EventSystem.current?.currentSelectedGameObject;
                if (held != null
                    && held.TryGetComponent(out GearElement element))
                { element.onSelected?.Invoke(); }
            }
            GearPopup popup = ui.gearPopupCanvas?.gearPopup;
            if (popup != null && popup.gameObject.activeInHierarchy && PopupGear.Last != null)
            {
                // Set rewrites the interaction text and guide, so both are saved first and put
                // back afterwards; a redraw must not change them.
                string d = popup._interactionDescription != null ? popup._interactionDescription.text : null;
                bool g = popup._interactionGuide != null && popup._interactionGuide.activeSelf;
                popup.Set(PopupGear.Last);
                if (d != null) { popup._interactionDescription.text = d; }
                if (popup._interactionGuide != null) { popup._interactionGuide.SetActive(g); }
            }

            // Swap menu: rebuild the item's text, then re-select the last selected entry.
            ItemSelect select = ui.itemSelect;
            if (select != null && select.gameObject.activeInHierarchy && select._fieldItem != null)
            {
                select._fieldGearPopup.Set(select._fieldItem);
                // The index is kept between menu openings, so it may point at an entry from an
                // earlier visit.
                if (SwapMenuSelection.Last >= 0) { select.OnItemSelected(SwapMenuSelection.Last); }
            }
        }

        // Remembers the gear the popup was last set to.
        [HarmonyPatch(typeof(GearPopup), nameof(GearPopup.Set), typeof(Gear))]
        public static class PopupGear
        {
            public static Gear Last;
            /// <summary>
            /// This also runs when Refresh calls Set again, which leaves Last on the same gear.
            /// </summary>
            static void Postfix(Gear gear) => Last = gear;
        }

        // Remembers the last entry selected in the swap menu.
        [HarmonyPatch(typeof(ItemSelect), nameof(ItemSelect.OnItemSelected))]
        public static class SwapMenuSelection
        {
            /// <summary>
            /// -1 means nothing has been selected yet, and Refresh then skips re-selecting.
            /// </summary>
            public static int Last = -1;
            static void Postfix(int index) => Last = index;
        }
    }
}
