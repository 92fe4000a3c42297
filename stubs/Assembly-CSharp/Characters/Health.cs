// Stand-in for the game's code (Assembly-CSharp, namespace Characters: health and damage): not the real game, only the members this project calls.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters
{
    /// <summary>
    /// Health.TakeDamage returns true only when the character is already dead. Otherwise it raises
    /// OnBeforeTakeHealth and deals the lesser of Damage.amount and current health, leaving one
    /// point while undying holds. It adds the rounded amount to the run's taken or dealt totals,
    /// depending on whether the player is the owner or the attacker. It then spawns floating text,
    /// raises onTookDamage and onChanged, and dies at zero. Damage.amount multiplies base,
    /// multiplier, percentMultiplier and, on a critical hit, the critical factor: 10 × 1.5 × 1 × 2
    /// gives 30. Die runs once until Revive clears dead.
    /// </summary>
    public delegate void TookDamageDelegate(in Damage originalDamage, in Damage tookDamage, double damageDealt);

    public partial class Health : MonoBehaviour
    {
        public delegate void BeforeTakeHealth(Damage damage);

        public Character owner;
        public double currentHealth;
        public double maximumHealth;
        public bool dead;
        public TrueOnlyLogicalSumList undying = new TrueOnlyLogicalSumList();

        public double percent => maximumHealth > 0 ? currentHealth / maximumHealth : 0;

        public event TookDamageDelegate onTookDamage;
        public event BeforeTakeHealth OnBeforeTakeHealth;
        public event Action onChanged;
        public event Action onDiedTryCatch;

        public bool TakeDamage(ref Damage damage)
        {
            return TakeDamage(ref damage, out _);
        }

        /// <summary>Returns true when the hit was refused (dead, or nothing taken), as the game's does.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TakeDamage(ref Damage damage, out double dealtDamage)
        {
            dealtDamage = 0;
            if (dead)
            {
                return true;
            }
            OnBeforeTakeHealth?.Invoke(damage);
            var original = damage;
            dealtDamage = Math.Min(damage.amount, currentHealth);
            if (undying.value && dealtDamage >= currentHealth)
            {
                dealtDamage = Math.Max(0, currentHealth - 1);
            }
            currentHealth -= dealtDamage;
            // The run's counts: the damage the player deals and takes.
            Character player = Singletons.Singleton<Services.Service>.Instance?.levelManager?.player;
            int counted = (int)Math.Round(dealtDamage);
            if (player != null && owner == player) Data.GameData.Progress.totalTakingDamage += counted;
            else if (player != null && damage.attacker.character == player)
            {
                Data.GameData.Progress.totalDamage += counted;
                Data.GameData.Progress.bestDamage = Math.Max(Data.GameData.Progress.bestDamage, counted);
            }
            Singletons.Singleton<Services.Service>.Instance?.floatingTextSpawner?.SpawnDamage(damage);
            onTookDamage?.Invoke(in original, in damage, dealtDamage);
            onChanged?.Invoke();
            if (currentHealth <= 0)
            {
                Die();
            }
            return false;
        }

        public void SetMaximumHealth(float maximumHealth)
        {
            this.maximumHealth = maximumHealth;
            onChanged?.Invoke();
        }

        public void SetCurrentHealth(double currentHealth)
        {
            this.currentHealth = Math.Min(currentHealth, maximumHealth);
            onChanged?.Invoke();
            if (this.currentHealth <= 0)
            {
                Die();
            }
        }

        public void SetHealth(float currentHealth, float maximumHealth)
        {
            this.maximumHealth = maximumHealth;
            SetCurrentHealth(currentHealth);
        }

        public void ResetToMaximumHealth()
        {
            SetCurrentHealth(maximumHealth);
        }

        public void Kill()
        {
            if (dead)
            {
                return;
            }
            currentHealth = 0;
            onChanged?.Invoke();
            Die();
        }

        public void Revive()
        {
            Revive(maximumHealth);
        }

        public void Revive(double health)
        {
            dead = false;
            SetCurrentHealth(health);
        }

        private void Die()
        {
            if (dead)
            {
                return;
            }
            dead = true;
            onDiedTryCatch?.Invoke();
        }
    }

    public partial struct Attacker
    {
        public Character character;
        public MonoBehaviour trap;

        public Attacker(Character character)
        {
            this.character = character;
            trap = null;
        }

        public static implicit operator Attacker(Character character) => new Attacker(character);
    }

    public partial struct Damage
    {
        public enum Attribute : byte
        {
            Physical,
            Magic,
            Fixed,
        }

        public enum AttackType : byte
        {
            None,
            Melee,
            Ranged,
            Projectile,
            Additional,
        }

        public enum MotionType : byte
        {
            Basic,
            Skill,
            Skill2,
            Swap,
            Item,
            Quintessence,
            Status,
            Dash,
            DarkAbility,
        }

        public Attacker attacker;
        public double @base;
        public Vector2 hitPoint;
        public Attribute attribute;
        public AttackType attackType;
        public MotionType motionType;
        public double multiplier;
        public double percentMultiplier;
        public float stoppingPower;
        public double criticalChance;
        public double criticalDamageMultiplier;
        public bool critical;
        public string key;

        public double amount => @base * multiplier * percentMultiplier * (critical ? criticalDamageMultiplier : 1.0);

        public Damage(Attacker attacker, double @base, Vector2 hitPoint, Attribute attribute, AttackType attackType, MotionType motionType,
            double multiplier, float stoppingPower, double criticalChance, double criticalDamageMultiplier, double percentMultiplier,
            bool critical, bool @fixed, double extraCriticalChance, double extraCriticalDamageMultiplier, int priority, string key,
            double statusMultiplier)
        {
            this.attacker = attacker;
            this.@base = @base;
            this.hitPoint = hitPoint;
            this.attribute = attribute;
            this.attackType = attackType;
            this.motionType = motionType;
            this.multiplier = multiplier;
            this.stoppingPower = stoppingPower;
            this.criticalChance = criticalChance;
            this.criticalDamageMultiplier = criticalDamageMultiplier;
            this.percentMultiplier = percentMultiplier;
            this.critical = critical;
            this.key = key;
        }

        public static Damage CreateKillDamage(Character attacker, Character target)
        {
            var health = target != null && target.health != null ? target.health.currentHealth : 0;
            return new Damage(attacker, health, target != null ? (Vector2)target.transform.position : Vector2.zero, Attribute.Fixed,
                AttackType.Additional, MotionType.Basic, 1.0, 0f, 0.0, 1.0, 1.0, false, true, 0.0, 0.0, 0, null, 1.0);
        }
    }

    /// <summary>A weapon's attack damage range.</summary>
    public partial class AttackDamage : MonoBehaviour
    {
        public float minAttackDamage;
        public float maxAttackDamage;
    }
}
