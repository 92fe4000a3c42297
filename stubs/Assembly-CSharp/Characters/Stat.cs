// Stand-in for the game's code (Assembly-CSharp, Characters.Stat): not the real game, only the members this project calls.
using System.Collections.Generic;

namespace Characters
{
    public partial class Stat
    {
        /// <summary>A stat kind: a fixed instance with an index, as the game's.</summary>
        public partial class Kind
        {
            public static readonly List<Kind> values = new List<Kind>();

            public static readonly Kind Health = new Kind("Health", 1);
            public static readonly Kind PhysicalAttackDamage = new Kind("PhysicalAttackDamage", 1);
            public static readonly Kind MagicAttackDamage = new Kind("MagicAttackDamage", 1);
            public static readonly Kind AttackDamage = new Kind("AttackDamage", 1);
            public static readonly Kind BasicAttackSpeed = new Kind("BasicAttackSpeed", 1);
            public static readonly Kind AttackSpeed = new Kind("AttackSpeed", 1);
            public static readonly Kind MovementSpeed = new Kind("MovementSpeed", 5);
            public static readonly Kind CriticalChance = new Kind("CriticalChance", 1);
            public static readonly Kind CriticalDamage = new Kind("CriticalDamage", 1);
            public static readonly Kind SkillCooldownSpeed = new Kind("SkillCooldownSpeed", 1);
            public static readonly Kind SwapCooldownSpeed = new Kind("SwapCooldownSpeed", 1);
            public static readonly Kind EssenceCooldownSpeed = new Kind("EssenceCooldownSpeed", 1);
            public static readonly Kind CooldownSpeed = new Kind("CooldownSpeed", 1);
            public static readonly Kind ChargingSpeed = new Kind("ChargingSpeed", 1);
            public static readonly Kind TakingDamage = new Kind("TakingDamage", 1);
            public static readonly Kind TakingHealAmount = new Kind("TakingHealAmount", 1);
            public static readonly Kind BasicAttackDamage = new Kind("BasicAttackDamage", 1);
            public static readonly Kind SkillAttackDamage = new Kind("SkillAttackDamage", 1);
            public static readonly Kind ProjectileAttackDamage = new Kind("ProjectileAttackDamage", 1);
            public static readonly Kind SkillAttackSpeed = new Kind("SkillAttackSpeed", 1);
            public static readonly Kind DashCooldownSpeed = new Kind("DashCooldownSpeed", 1);
            public static readonly Kind PoisonTickFrequency = new Kind("PoisonTickFrequency", 1);
            public static readonly Kind BleedDamage = new Kind("BleedDamage", 1);
            public static readonly Kind EmberDamage = new Kind("EmberDamage", 1);
            public static readonly Kind FreezeDuration = new Kind("FreezeDuration", 1);
            public static readonly Kind StunDuration = new Kind("StunDuration", 1);

            public readonly int index;
            public readonly string name;
            public readonly double @base;

            private Kind(string name, double @base)
            {
                index = values.Count;
                this.name = name;
                this.@base = @base;
                values.Add(this);
            }

            public override string ToString() => name;
        }

        public enum Category
        {
            Constant,
            Percent,
            PercentPoint,
        }

        [System.Serializable]
        public partial class Value
        {
            public Category category;
            public Kind kind;
            public double value;

            public Value(Category category, Kind kind, double value)
            {
                this.category = category;
                this.kind = kind;
                this.value = value;
            }
        }

        [System.Serializable]
        public partial class Values
        {
            public Value[] values;

            public Values(params Value[] values)
            {
                this.values = values;
            }
        }

        private readonly List<Values> _values = new List<Values>();

        /// <summary>The character whose health the Health values change, and its health without them.</summary>
        public Character _character;
        public double _baseHealth;

        public void AttachValues(Values values)
        {
            _values.Add(values);
        }

        public void DetachValues(Values values)
        {
            _values.Remove(values);
        }

        public bool Contains(Values values)
        {
            return _values.Contains(values);
        }

        /// <summary>Applies the attached values: the character's maximum health, keeping its share of health.</summary>
        public void SetNeedUpdate()
        {
            if (_character == null || _character.health == null)
            {
                return;
            }
            var health = _character.health;
            var percent = health.percent;
            health.maximumHealth = Final(Kind.Health, _baseHealth);
            health.currentHealth = health.maximumHealth * percent;
        }

        /// <summary>The base value, plus the attached points, times the attached percents.</summary>
        public double GetFinal(Kind kind)
        {
            return Final(kind, kind == Kind.Health ? _baseHealth : kind.@base);
        }

        private double Final(Kind kind, double points)
        {
            var percent = 1.0;
            foreach (var values in _values)
            {
                foreach (var value in values.values)
                {
                    if (value == null || value.kind != kind)
                    {
                        continue;
                    }
                    if (value.category == Category.Percent)
                    {
                        percent *= value.value;
                    }
                    else
                    {
                        points += value.value;
                    }
                }
            }
            return points * percent;
        }

        public double GetSwapCooldownSpeed()
        {
            return GetFinal(Kind.SwapCooldownSpeed) * GetFinal(Kind.CooldownSpeed);
        }
    }
}
