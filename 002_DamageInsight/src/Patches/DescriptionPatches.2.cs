using System;
using Characters.Gear;
using Characters.Gear.Items;
using Characters.Gear.Quintessences;
using Characters.Gear.Synergy.Inscriptions;
using Characters.Gear.Weapons;
using DamageInsight.Describe;
using HarmonyLib;
using Singletons;

namespace DamageInsight.Patches;

public static class DescriptionPatches
{
    /// <summary>True while text is read out rather than shown; inscription numbers are left off then.</summary>
    public static bool Plain;

    /// <summary>
    /// Sets Plain only for the duration of read and restores the earlier value even when read
    /// throws, so nested calls keep the outer setting.
    /// </summary>
    public static string PlainText(Func<string> read)
    {
        bool previous = Plain;
        Plain = true;
        try { return read(); }
        finally { Plain = previous; }
    }

    /// <summary>Weapons and items: their numbers, plus the hint on how to see more.</summary>
    [HarmonyPatch(typeof(Gear), nameof(Gear.description), MethodType.Getter)]
    public static class GearDescription
    {
        static void Postfix(Gear __instance, ref string __result)
        {
            // The numbers and the hint are guarded separately, so if one fails the other is still
            // appended. A failed part adds "".
            __result += Guard.Text("Gear description numbers", () =>
                __instance is Weapon w ? GearDescriptions.ForWeapon(w)
                : __instance is Item i ? GearDescriptions.ForItem(i) : "")
                + Guard.Text("Hold to show hint", () => ExtraInfo.Hint(__instance));
        }
    }

    /// <summary>A weapon's swap: its numbers, plus the hint when it has any.</summary>
    [HarmonyPatch(typeof(Weapon), nameof(Weapon.activeDescription), MethodType.Getter)]
    public static class SwapDescription
    {
        static void Postfix(Weapon __instance, ref string __result)
        {
            // The hint is added only when the swap has numbers of its own, so a swap without
            // numbers gets no hint.
            __result += Guard.Text("Swap description numbers", () => GearDescriptions.ForSwap(__instance))
                + Guard.Text("Swap hint", () => ExtraInfo.HintIf(GearDescriptions.HasSwapNumbers(__instance)));
        }
    }

    [HarmonyPatch(typeof(Quintessence), nameof(Quintessence.activeDescription), MethodType.Getter)]
    public static class QuintessenceDescription
    {
        static void Postfix(Quintessence __instance, ref string __result)
        {
            __result += Guard.Text("Essence description numbers", () => GearDescriptions.ForQuintessence(__instance));
        }
    }

    /// <summary>
    /// Inscriptions: the numbers of each step, unless the text is read out (Plain).
    /// The hint only on the first step that has numbers.
    /// </summary>
    [HarmonyPatch(typeof(Inscription), nameof(Inscription.GetDescription), new Type[] { typeof(int) })]
    public static class InscriptionDescription
    {
        static void Postfix(Inscription __instance, int step, ref string __result)
        {
            // When Plain is set, neither the numbers nor the hint are appended, so the text read
            // out is the game's own.
            __result += Plain ? "" :
                Guard.Text("Inscription description numbers", () => GearDescriptions.ForInscription(__instance, step))
                + Guard.Text("Inscription hint", () => ExtraInfo.HintIf(GearDescriptions.FirstNumberStep(__instance) == step));
        }
    }

    /// <summary>Tuned descriptions by key: the numbers of the player's inscription of that key.</summary>
    [HarmonyPatch(typeof(Inscription), nameof(Inscription.GetSuperDescription), new[] { typeof(Inscription.Key) })]
    public static class TunedBoxDescription
    {
        static void Postfix(Inscription.Key key, ref string __result)
        {
            __result += Guard.Text("Tuned box numbers", () =>
            {
                // A break anywhere in this chain, such as no level or no player yet, yields a null
                // bag and nothing is appended.
                var bag = Singleton<Services.Service>.Instance?.levelManager?.player?.playerComponents?.inventory?.synergy?.inscriptions;
                return bag == null ? "" : GearDescriptions.ForInscriptionSuper(bag[key], null);
            });
        }
    }

    /// <summary>Tuned descriptions: the inscription's numbers, unless the text is read out (Plain).</summary>
    [HarmonyPatch(typeof(Inscription), nameof(Inscription.GetSuperDescription), new Type[] { })]
    public static class InscriptionSuperDescription
    {
        static void Postfix(Inscription __instance, ref string __result)
        {
            // Plain drops these numbers too, matching the per-step description.
            __result += Plain ? "" : Guard.Text("Tuned description numbers",
                () => GearDescriptions.ForInscriptionSuper(__instance));
        }
    }

    /// <summary>Skills: numbers on the Skill details, plus the hint whenever an active skill has any.</summary>
    [HarmonyPatch(typeof(SkillInfo), nameof(SkillInfo.description), MethodType.Getter)]
    public static class SkillDescription
    {
        static void Postfix(SkillInfo __instance, ref string __result)
        {
            __result += Guard.Text("Skill description numbers", () => GearDescriptions.ForSkill(__instance))
                + Guard.Text("Skill hint", () => ExtraInfo.HintIf(GearDescriptions.HasSkillNumbers(__instance)));
        }
    }
}
