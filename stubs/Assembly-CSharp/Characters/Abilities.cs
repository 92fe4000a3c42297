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
    }
}
