using Characters.Abilities;
using Characters.Abilities.Customs;

namespace DamageInsight.Coop
{
    internal sealed partial class CoopTimeEffects
    {
        internal static partial class HeldSlowMotion
        {
            // A held effect on the global chronometer in co-op: the global chronometer is never
            // slowed (as with a timed one). This player's own is sent to everyone until it ends;
            // a copy's reaches us in its player's message. Either way its source is kept in
            // Sources, so the speed-ups it gives other chronometers are cancelled and its end is
            // seen. Returns whether the original attach runs.
            private static bool Global(object key, float timeScale)
            {
                if (!InCoop) return true;
                Side side = SideOfHeld(key);
                if (side == Side.World) return true;
                bool send = side == Side.Local;
                uint effect = Current.KeyOf(key);
                Sources[key] = (effect, timeScale, send);
                // Seconds -1 means until ended; HeldSlowMotionEnds sends the end.
                if (send) Current.Send(effect, timeScale, -1f, key.GetType().Name);
                return false;
            }

            // An ability instance knows its owner. A FighterPassive is keyed by the ability
            // itself, which only players carry: this player's where it runs among this player's
            // abilities, a teammate's copy's otherwise.
            private static Side SideOfHeld(object key)
            {
                if (key is IAbilityInstance instance) return SideOf(instance.owner);
                IAbilityInstance mine = LocalPlayer?.ability?.GetInstance<FighterPassive>();
                return mine != null && mine.ability == key ? Side.Local : Side.Copy;
            }
        }
    }
}
