// Stand-in for the game's code (Assembly-CSharp, namespace Characters.Abilities.Darks: the dark enemies' abilities): not the real game, only the members this project calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Abilities
{
    /// <summary>A component that holds an ability.</summary>
    public partial class AbilityComponent : MonoBehaviour
    {
        /// <summary>
        /// Dark abilities reach a character in a chain: DarkAbilityConstructor.Provide clones its
        /// attacher under the character's attach transform and sets the owner on it and on its
        /// container. DarkEnemy.RunIntro then calls Attach, which asks the container for
        /// GetDarkAbility. That clones and initializes every listed ability with a positive weight,
        /// keeps each clone's name, and stores the result in both the container and the attacher.
        /// </summary>
        public IAbility ability { get; set; }
    }
}

namespace Characters.Abilities.Darks
{
    public partial class DarkAbility : MonoBehaviour
    {
        public AbilityComponent[] _abilityComponents = new AbilityComponent[0];
        public Characters.Key[] _exceptTarget = new Characters.Key[0];

        public void Initialize()
        {
        }
    }

    public partial class WeightedDarkAbility
    {
        /// <summary>The list of weighted abilities, as the game's inspector array.</summary>
        public partial class Reorderable
        {
            public WeightedDarkAbility[] components = new WeightedDarkAbility[0];
        }

        public DarkAbility _abilityComponent;
        public float _value;
        public Vector2 _appearanceLevel;

        public DarkAbility key => _abilityComponent;
    }

    public partial class DarkAbilityContainer : MonoBehaviour
    {
        public Character _owner;
        public WeightedDarkAbility.Reorderable _weightedDarkAbility = new WeightedDarkAbility.Reorderable();
        public ICollection<DarkAbility> _electedAbilities;

        /// <summary>Picks the abilities from the weighted list: here, each listed one, instantiated on the owner.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ICollection<DarkAbility> GetDarkAbility()
        {
            var list = new List<DarkAbility>();
            foreach (var weighted in _weightedDarkAbility.components)
            {
                if (weighted?.key == null || weighted._value <= 0)
                {
                    continue;
                }
                var copy = Object.Instantiate(weighted.key, _owner.attach.transform);
                copy.name = weighted.key.name;
                copy.Initialize();
                list.Add(copy);
            }
            _electedAbilities = list;
            return list;
        }
    }

    public partial class DarkAbilityAttacher : MonoBehaviour
    {
        public Character _owner;
        public DarkAbilityContainer _darkAbilityContainer;
        public List<DarkAbility> _abilities = new List<DarkAbility>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attach()
        {
            if (_darkAbilityContainer != null)
            {
                _abilities = new List<DarkAbility>(_darkAbilityContainer.GetDarkAbility());
            }
        }
    }

    public partial class DarkAbilityConstructor : MonoBehaviour
    {
        public DarkAbilityAttacher _attacher;

        /// <summary>Gives the character an attacher; false when it cannot take one.</summary>
        public bool Provide(Character character)
        {
            if (character == null || _attacher == null)
            {
                return false;
            }
            var attacher = Object.Instantiate(_attacher, character.attach.transform);
            attacher._owner = character;
            if (attacher._darkAbilityContainer != null)
            {
                attacher._darkAbilityContainer._owner = character;
            }
            return true;
        }
    }

    public partial class DarkEnemy : MonoBehaviour
    {
        public DarkAbilityAttacher _attacher;

        public void RunIntro()
        {
            _attacher?.Attach();
        }
    }

    public partial class Ballista
    {
        public partial class Instance
        {
            public Character owner { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void TryToSummon()
            {
            }
        }
    }

    public partial class Recharge
    {
        public partial class Instance
        {
            public Character owner { get; set; }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void TryToSummon()
            {
            }
        }
    }
}
