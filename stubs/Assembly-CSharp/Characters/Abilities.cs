// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.Abilities.*): not the real game, only the members this project calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Abilities
{
    public partial interface IAbility
    {
    }

    public partial interface IAbilityInstance
    {
        Character owner { get; }
        IAbility ability { get; }
        float remainTime { get; set; }
        float iconFillAmount { get; }
    }
}

namespace Characters
{
    public partial class CharacterAbilityManager : MonoBehaviour
    {
        public Character _character;
        public List<Characters.Abilities.IAbilityInstance> _abilities = new List<Characters.Abilities.IAbilityInstance>();

        public int Count => _abilities.Count;

        /// <summary>The running instance of the ability of type T, or null.</summary>
        public Characters.Abilities.IAbilityInstance GetInstance<T>() where T : class
        {
            return _abilities.Find(instance => instance != null && instance.ability is T);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDied()
        {
            _abilities.Clear();
        }
    }
}

namespace Characters.Abilities.Statuses
{
    public partial class CharacterStatusAbility
    {
        public Character attacker;
        public Character owner;
    }
}

namespace Characters.Abilities
{
    /// <summary>The ability that slows or speeds up time; its instance is a time-scale key.</summary>
    public partial class ModifyTimeScale : IAbility
    {
        public partial class Instance : IAbilityInstance
        {
            public Character owner { get; set; }
            public IAbility ability { get; set; }
            public float remainTime { get; set; }
            public float iconFillAmount { get; set; }
        }
    }
}

namespace Characters.Abilities.Statuses
{
    public partial class Poison : CharacterStatusAbility
    {
        public const double TickDamage = 2;

        public float remainTime = 3f;
        public float _sinceTick;

        /// <summary>One tick of the poison on its owner, dealt as the attacker's hit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveDamage()
        {
            Characters.Operations.Attack.InstantAttack.Hit(attacker, owner, TickDamage, Damage.MotionType.Status, Damage.AttackType.Additional);
        }
    }

    public partial class Burn : CharacterStatusAbility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveDamage()
        {
        }
    }

    public partial class Wound : CharacterStatusAbility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveDamage()
        {
        }
    }

    public partial class Discharge : CharacterStatusAbility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveDamage()
        {
        }
    }

    public partial class Ember : CharacterStatusAbility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveDamage()
        {
        }
    }
}

namespace Characters.Abilities.Customs
{
    public partial class FighterPassive : IAbility
    {
    }

    public partial class GraveDiggerPassive : MonoBehaviour
    {
        public Character _owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IAbilityInstance CreateInstance(Character owner)
        {
            _owner = owner;
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnCorpse(Vector3 position)
        {
        }

        public void SpawnGrave(Vector3 position)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleCorpseDie(Vector3 position)
        {
            SpawnGrave(position);
        }
    }
}

namespace Characters.Abilities.Savable
{
    public partial class LifeChange : IAbility
    {
    }
}

namespace Characters.Abilities.Upgrades
{
    public partial class Glutton : IAbility
    {
    }
}

namespace Characters.Abilities.Revive
{
    public partial class ReviveOnce : IAbility
    {
    }
}

namespace Characters.Abilities.Weapons.DavyJones
{
    public partial class DavyJonesPassive : MonoBehaviour
    {
        public partial class Instance
        {
            public Character owner { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void OnAttach()
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void OnDetach()
            {
            }
        }

        public Character _owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateHUD()
        {
        }
    }
}
