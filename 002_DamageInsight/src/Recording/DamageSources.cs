using Characters;
using DamageInsight.Lang;

namespace DamageInsight
{
    /// <summary>Where a hit came from: the status being applied, or the game's motion type.</summary>
    public static class DamageSources
    {
        /// <summary>
        /// Set by the status patches around each status's GiveDamage, so the damage hook can tag
        /// the hits it sees inside with the status; null outside.
        /// </summary>
        public static DamageSource? CurrentStatus;

        /// <summary>The source of a hit: the status being applied, else its motion type.</summary>
        public static DamageSource Of(in Damage damage)
        {
            if (CurrentStatus.HasValue) return CurrentStatus.Value;
            // Read by name, so a motion type the game adds later lands under Other.
            switch (damage.motionType.ToString())
            {
                case "Basic": return DamageSource.Basic;
                case "Skill":
                case "Skill2": return DamageSource.Skill;
                case "Item": return DamageSource.Item;
                case "Quintessence": return DamageSource.Quintessence;
                case "Status": return DamageSource.Status;
                case "Dash": return DamageSource.Dash;
                case "Swap": return DamageSource.Swap;
                case "DarkAbility": return DamageSource.DarkAbility;
                default: return DamageSource.Other;
            }
        }

        /// <summary>The readable name of a source.</summary>
        public static string Title(DamageSource source)
        {
            switch (source)
            {
                case DamageSource.Basic: return Loc.T("Basic attack");
                case DamageSource.Skill: return Loc.T("Skills");
                case DamageSource.Item: return Loc.T("Item");
                case DamageSource.Quintessence: return Loc.T("Quintessence");
                case DamageSource.Poison: return Loc.T("Poison");
                case DamageSource.Burn: return Loc.T("Burn");
                case DamageSource.Bleed: return Loc.T("Bleed");
                case DamageSource.Shock: return Loc.T("Shock");
                case DamageSource.Ember: return Loc.T("Ember");
                case DamageSource.Status: return Loc.T("Status effect");
                case DamageSource.Dash: return Loc.T("Dash attack");
                case DamageSource.Swap: return Loc.T("Swap");
                case DamageSource.DarkAbility: return Loc.T("Dark ability");
                default: return Loc.T("Other");
            }
        }
    }
}
