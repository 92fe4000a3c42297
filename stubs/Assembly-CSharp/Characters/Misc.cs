// Stand-in for the game's code (Assembly-CSharp, namespace Characters: enemies, death effects and other small parts): not the real game, only the members this project calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters
{
    /// <summary>An enemy's root: its characters and behavior trees.</summary>
    public partial class Enemy : MonoBehaviour
    {
        public List<BehaviorDesigner.Runtime.Behavior> behaviors = new List<BehaviorDesigner.Runtime.Behavior>();
        public List<Character> characters = new List<Character>();
    }

    public partial class EnemyCharacterBehaviorOption : MonoBehaviour
    {
        public Character _character;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTargetToPlayer()
        {
        }
    }

    /// <summary>The beam of a shield that a summoner casts on its summon.</summary>
    public partial class DivineShieldEffect : MonoBehaviour
    {
        public Character _owner;

        public void Activate(Character owner)
        {
            _owner = owner;
        }
    }

    /// <summary>A character's death: the body goes.</summary>
    public partial class CharacterDieEffect : MonoBehaviour
    {
        public Character _character;

        public void Start()
        {
            _character.health.onDiedTryCatch += Spawn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn()
        {
            _character.gameObject.SetActive(false);
        }
    }

    public partial class CharacterInteraction : MonoBehaviour
    {
    }

    /// <summary>The witch's bonus trees, bought in the castle.</summary>
    public partial class WitchBonus
    {
        public partial class Bonus
        {
            public int level;
            public int maxLevel;
        }

        public partial class Tree
        {
            public List<Bonus> list = new List<Bonus>();
        }

        /// <summary>A witch bonus's running instance (a time-scale key of the global clock).</summary>
        public partial class Instance
        {
        }

        public static WitchBonus instance = new WitchBonus();

        public Tree skull = new Tree();
        public Tree body = new Tree();
        public Tree soul = new Tree();
    }
}

namespace Characters.Gear.Weapons
{
    /// <summary>The spirit a grave digger's kill leaves behind.</summary>
    public partial class GraveDiggerCorpse : MonoBehaviour
    {
        public Minion minion;
        public Character _owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPassive(Characters.Abilities.Customs.GraveDiggerPassive passive, Character owner)
        {
            _owner = owner;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hit(Character from, ref Damage damage, Vector2 force)
        {
            minion?.character?.health?.TakeDamage(ref damage, out _);
        }
    }

    public partial class GraveDiggerGrave : MonoBehaviour
    {
    }

    public partial class GraveDiggerGraveContainer : MonoBehaviour
    {
        public Character _owner;
        public List<GraveDiggerGrave> _graves = new List<GraveDiggerGrave>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SummonMinionFromGraves(Minion minion, int count)
        {
        }
    }
}
