using System;
using DamageInsight.Coop.Net;
using DamageInsight.Coop.Rules;

// The hand-out for the host's rules, every tunable that decides what the enemy
// threat number reads and how a revive plays, in one reliable message so a guest
// connecting after a change still comes up under the right table.
namespace DamageInsight.Coop
{
    /// <summary>
    /// The host's rule package as it travels the wire. The balance table is its text
    /// verbatim, the revive knobs are numbers, and the health shares ride as percent
    /// bytes.
    /// </summary>
    public struct HostRules
    {
        public string Balance;
        public float HoldSeconds;
        public float Reach;
        public float ReviveHealth;
        public float RoomClearHealth;
        public int RevivesPerRoom;
        /// <summary>
        /// The host's balance mode and blind flag, so every machine reads the
        /// same numbers.
        /// </summary>
        public string Mode;
        public bool Blind;

        public static HostRules From(BalanceSettings balance, ReviveSettings revive)
        {
            return new HostRules
            {
                Balance = balance.ToText(),
                HoldSeconds = revive.HoldSeconds,
                Reach = revive.Reach,
                ReviveHealth = revive.ReviveHealth,
                RoomClearHealth = revive.RoomClearHealth,
                RevivesPerRoom = revive.RevivesPerRoom,
                Mode = balance.Mode,
                Blind = balance.Blind,
            };
        }

        /// <summary>Apply onto the caller's settings, the balance only when it parses.</summary>
        public bool ApplyTo(BalanceSettings balance, ReviveSettings revive)
        {
            revive.HoldSeconds = HoldSeconds;
            revive.Reach = Reach;
            revive.ReviveHealth = ReviveHealth;
            revive.RoomClearHealth = RoomClearHealth;
            revive.RevivesPerRoom = RevivesPerRoom;
            // Clamp runs after all five assignments, so out-of-range host values are pulled into
            // the guest's limits.
            revive.Clamp();
            // A mode the guest does not recognise falls back to "flat" instead of being kept.
            balance.Mode = BalanceModes.IsMode(Mode) ? Mode : "flat";
            balance.Blind = Blind;
            // The revive values, mode and blind flag are applied even when the balance text fails
            // to parse. The result only reports that parse.
            return balance.TryParse(Balance ?? "");
        }
    }

    public static class HostRulesMessages
    {
        public static void Write(NetWriter w, in HostRules m)
        {
            w.WriteString(m.Balance ?? "", maxBytes: 4096);
            // Tenths of a second and of a metre, exact because they are one
            // decimal by construction, and a u8 keeps the packet small.
            w.WriteByte(Tenths(m.HoldSeconds));
            w.WriteByte(Tenths(m.Reach));
            // A share of 0.35 goes out as 35. Shares above 1 are capped at 100, so they arrive as
            // 1.0.
            w.WriteByte(Percent(m.ReviveHealth));
            w.WriteByte((byte)Math.Max(0, Math.Min(255, m.RevivesPerRoom)));
            w.WriteByte(Percent(m.RoomClearHealth));
            w.WriteString(m.Mode ?? "flat", maxBytes: 24);
            w.WriteBool(m.Blind);
        }

        public static bool TryRead(NetReader r, out HostRules m)
        {
            m = default;
            try
            {
                m.Balance = r.ReadString(maxBytes: 4096);
                // The five fixed one-byte fields must follow the balance text, or the whole
                // message is refused.
                if (r.Remaining < 5)
                {
                    return false;
                }

                m.HoldSeconds = r.ReadByte() / 10f;
                m.Reach = r.ReadByte() / 10f;
                m.ReviveHealth = r.ReadByte() / 100f;
                m.RevivesPerRoom = r.ReadByte();
                m.RoomClearHealth = r.ReadByte() / 100f;
                m.Mode = "flat";
                // Mode and blind are an optional tail. A message that ends after the five bytes
                // reads as "flat" and not blind.
                if (r.Remaining > 0)
                {
                    m.Mode = r.ReadString(maxBytes: 24);
                    m.Blind = r.Remaining > 0 && r.ReadBool();
                }

                return true;
            }
            catch (Exception)
            {
                // Any read failure returns false. Fields read before the failure may already be
                // set in m.
                return false;
            }
        }

        /// <summary>
        /// NaN becomes 0, and everything else is clamped to 0..255 tenths.
        /// </summary>
        private static byte Tenths(float value)
            => float.IsNaN(value) ? (byte)0 : (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value * 10f)));

        private static byte Percent(float share)
            => float.IsNaN(share) ? (byte)0 : (byte)Math.Max(0, Math.Min(100, (int)Math.Round(share * 100f)));
    }
}
