/*
 * Appends extra text to the game's gear, quintessence, inscription and skill descriptions through
 * Harmony postfixes on their description getters and methods. Each addition runs through
 * Guard.Text, which times it under its own site name and turns a failure into an empty string, so
 * the game's own description still shows. The inscription postfixes also check the shared Plain
 * flag, which PlainText sets while a caller reads a text, so that text comes back without the
 * added numbers.
 */
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using DamageInsight.Describe;
using HarmonyLib;
using Services;
using Singletons;

namespace DamageInsight.Patches
{
    public static class DescriptionPatches
    {
        // While Plain is set, inscription descriptions get no numbers added. PlainText reads a text with
        // Plain set and restores the previous value afterwards.
        public static bool Plain;

        public static string PlainText(System.Func<string> read)
        {
            // Saving the old value instead of resetting to false lets calls nest: an inner
            // PlainText leaves Plain set until the outer read finishes.
            bool was = Plain;
            Plain = true;
            try
            {
                return read();
            }
            finally
            {
                // Because this sits in finally, an exception inside read cannot leave Plain stuck
                // on and strip the numbers from every later inscription text.
                Plain = was;
            }
        }

        [HarmonyPatch(typeof(Gear), nameof(Gear.description), MethodType.Getter)]
        public static class GearDescription
        {
            private static void Postfix(Gear __instance, ref string __result)
            {
                // Weapons are tested before items; any other gear adds no numbers but still gets
                // the hint. The two parts are guarded separately, so a failing number block does
                // not stop the hint.
                __result += Guard.Text("Gear description numbers", () =>
                    __instance is Weapon weapon ? GearDescriptions.ForWeapon(weapon)
                    : __instance is Item item ? GearDescriptions.ForItem(item)
                    : "")
                    + Guard.Text("Hold to show hint", () => ExtraInfo.Hint(__instance));
            }
        }

        [HarmonyPatch(typeof(Weapon), nameof(Weapon.activeDescription), MethodType.Getter)]
        public static class SwapDescription
        {
            private static void Postfix(Weapon __instance, ref string __result)
            {
                // The hint is added only when the swap text actually got numbers, through the flag
                // given to HintIf.
                __result += Guard.Text("Swap description numbers", () => GearDescriptions.ForSwap(__instance))
                    + Guard.Text("Swap hint", () => ExtraInfo.HintIf(GearDescriptions.HasSwapNumbers(__instance)));
            }
        }

        [HarmonyPatch(typeof(Quintessence), nameof(Quintessence.activeDescription), MethodType.Getter)]
        public static class QuintessenceDescription
        {
            private static void Postfix(Quintessence __instance, ref string __result)
            {
                __result += Guard.Text("Essence description numbers", () => GearDescriptions.ForQuintessence(__instance));
            }
        }

        [HarmonyPatch(typeof(Inscription), nameof(Inscription.GetDescription), new System.Type[] { typeof(int) })]
        public static class InscriptionDescription
        {
            private static void Postfix(Inscription __instance, int step, ref string __result)
            {
                // The conditional binds looser than +, so while Plain is set both the numbers and
                // the hint are dropped. The hint is tied to the step equal to FirstNumberStep, so
                // it shows under that one step's text and not under each step.
                __result += Plain ? "" : Guard.Text("Inscription description numbers", () => GearDescriptions.ForInscription(__instance, step))
                    + Guard.Text("Inscription hint", () => ExtraInfo.HintIf(GearDescriptions.FirstNumberStep(__instance) == step));
            }
        }

        // The text for a key: the numbers come from the player's own inscription of that key.
        [HarmonyPatch(typeof(Inscription), nameof(Inscription.GetSuperDescription), new System.Type[] { typeof(Inscription.Key) })]
        public static class TunedBoxDescription
        {
            // This overload gives no inscription instance, so the numbers are taken from the
            // player's inventory entry for the key.
            private static void Postfix(Inscription.Key key, ref string __result)
            {
                __result += Guard.Text("Tuned box numbers", () =>
                {
                    // Any null link in the chain, such as no player, makes the whole result null
                    // and the text stays unchanged.
                    var inscriptions = Service.Instance?.levelManager?.player?.playerComponents?.inventory?.synergy?.inscriptions;
                    if (inscriptions == null) return "";
                    return GearDescriptions.ForInscriptionSuper(inscriptions[key]);
                });
            }
        }

        [HarmonyPatch(typeof(Inscription), nameof(Inscription.GetSuperDescription), new System.Type[] { })]
        public static class InscriptionSuperDescription
        {
            private static void Postfix(Inscription __instance, ref string __result)
            {
                __result += Plain ? "" : Guard.Text("Tuned description numbers", () => GearDescriptions.ForInscriptionSuper(__instance));
            }
        }

        [HarmonyPatch(typeof(SkillInfo), nameof(SkillInfo.description), MethodType.Getter)]
        public static class SkillDescription
        {
            private static void Postfix(SkillInfo __instance, ref string __result)
            {
                // As with swaps, the hint depends on whether the skill has numbers.
                __result += Guard.Text("Skill description numbers", () => GearDescriptions.ForSkill(__instance))
                    + Guard.Text("Skill hint", () => ExtraInfo.HintIf(GearDescriptions.HasSkillNumbers(__instance)));
            }
        }
    }
}
