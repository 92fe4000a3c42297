// Stand-in for the game's code (Assembly-CSharp), parts of maps under namespace Level: not the real game, only the members this project calls.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Characters;
using UnityEngine;

namespace Level
{
    /// <summary>A gear lying on the ground, with its price in a shop.</summary>
    public partial class DroppedGear : InteractiveObject
    {
        public int price;
    }

    public partial class DroppedItem : DroppedGear
    {
    }

    public partial class DroppedWeapon : DroppedGear
    {
    }

    /// <summary>A breakable object of a map.</summary>
    public partial class DestructibleObject : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hit(Character from, ref Damage damage)
        {
        }
    }

    /// <summary>Drops a character's loot when it dies.</summary>
    public partial class DropLootOnDie : MonoBehaviour
    {
        public Character _character;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDie()
        {
            Singletons.Singleton<Services.Service>.Instance.levelManager.DropLoot(transform.position);
        }
    }

    /// <summary>Changes the camera's target when the player walks in or out.</summary>
    public partial class CameraTargetChanger : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter2D(Collider2D collision)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit2D(Collider2D collision)
        {
        }
    }

    /// <summary>A background layer that moves with the camera.</summary>
    public partial class ParallaxBackground : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
        }
    }

    /// <summary>Chooses which enemies of a wave become dark enemies.</summary>
    public partial class DarkEnemySelector : MonoBehaviour
    {
        public static DarkEnemySelector instance;

        public Characters.Abilities.Darks.DarkAbilityConstructor[] _constructors = new Characters.Abilities.Darks.DarkAbilityConstructor[0];

        public void Awake()
        {
            instance = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ElectIn(ICollection<Character> candidates)
        {
        }
    }
}

namespace Level.Adventurer
{
    /// <summary>The camera zone of an adventurers' fight.</summary>
    public partial class AdventurerCameraZone : MonoBehaviour
    {
        public Transform _cameraTarget;
        public EnemyWave _enemyWave;
        public BoxCollider2D _startTrigger;

        public void EnableCameraZone()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter2D(Collider2D collision)
        {
        }
    }
}

namespace Level.Chapter4
{
    /// <summary>A platform of chapter 4 that purifies who stands on it.</summary>
    public partial class Platform : MonoBehaviour
    {
        public Characters.Operations.OperationInfos _operations;
        public float _duration;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CRunPurifiy(Character owner)
        {
            yield break;
        }
    }

    /// <summary>The platforms of chapter 4's boss room.</summary>
    public partial class PlatformContainer : MonoBehaviour
    {
        public Platform[] _platforms = new Platform[0];
        public List<Platform> _taken = new List<Platform>();

        /// <summary>Takes <paramref name="count"/> platforms in a shuffled order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RandomTakeTo(int count)
        {
            List<Platform> platforms = new List<Platform>(_platforms);
            platforms.Shuffle();
            _taken = platforms.GetRange(0, Mathf.Min(count, platforms.Count));
        }

        /// <summary>As <see cref="RandomTakeTo"/>, for the turns without tentacles.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NoTentacleTakeTo(int count)
        {
            List<Platform> platforms = new List<Platform>(_platforms);
            platforms.Shuffle();
            _taken = platforms.GetRange(0, Mathf.Min(count, platforms.Count));
        }
    }
}

namespace Level.EssenceSanctuary
{
    /// <summary>A room of the essence sanctuary.</summary>
    public partial class Room : MonoBehaviour
    {
        public void Initialize(GameObject baseTilemap, GameObject machine)
        {
        }
    }

    /// <summary>An area of the essence sanctuary: one of its rooms is chosen.</summary>
    public partial class Area : MonoBehaviour
    {
        public Room[] _roomsForThisArea = new Room[0];
        public Room _room;
        public GameObject _baseTilemap;
        public GameObject _machine;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            if (_roomsForThisArea.Length == 0) return;
            _room = Instantiate(_roomsForThisArea[Random.Range(0, _roomsForThisArea.Length)], transform);
            _room.Initialize(_baseTilemap, _machine);
        }
    }
}

namespace Level.Npc.FieldNpcs
{
    /// <summary>The NPCs met in the field.</summary>
    public enum NpcType
    {
        Fox,
        Ogre,
        Druid,
        DeathKnight,
    }
}

namespace Level.Objects
{
    /// <summary>A prop of a map: breakable, may drop something.</summary>
    public partial class Prop : MonoBehaviour
    {
        public delegate void DidHitDelegate(Character owner, in Damage damage, Vector2 force);

        public bool destroyed;
        public UnityEngine.Events.UnityEvent _onDestroy;
        public DidHitDelegate onDidHit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hit(Character from, ref Damage damage, Vector2 force)
        {
            onDidHit?.Invoke(from, in damage, force);
        }
    }

    /// <summary>A shield that guards a prop.</summary>
    public partial class DivineShield : MonoBehaviour
    {
        public Prop _prop;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }
    }
}

namespace Level.Traps
{
    /// <summary>The emperor's fall: the trap that catches whoever falls.</summary>
    public partial class EmperorFall : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter2D(Collider2D collision)
        {
        }
    }

    /// <summary>A door that closes a room while its character lives.</summary>
    public partial class IronDoor : MonoBehaviour
    {
        public Character _character;
        public bool activated;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate()
        {
            activated = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Deactivate()
        {
            activated = false;
        }
    }

    /// <summary>A cannon that throws the player from its platform.</summary>
    public partial class PlatformInvoker : MonoBehaviour
    {
        public Collider2D _platformCollider;
    }

    /// <summary>Runs a trap.</summary>
    public partial class ControlTrap : Runnables.Runnable
    {
        public MonoBehaviour _trap;

        public override void Run()
        {
        }
    }
}

namespace Level
{
    /// <summary>A chest of the map's reward.</summary>
    public partial class Chest : InteractiveObject
    {
    }

    public partial class HardmodeChest : InteractiveObject
    {
    }

    public partial class BossChest : InteractiveObject
    {
    }

    /// <summary>A grave that gives a gear.</summary>
    public partial class Grave : InteractiveObject
    {
    }

    public partial class GoldReward : InteractiveObject
    {
    }

    public partial class AdventurerGearReward : InteractiveObject
    {
    }

    /// <summary>A reward of a shop, paid for when taken.</summary>
    public partial class DroppedPurchasableReward : InteractiveObject
    {
    }

    public partial class CurrencyBag : InteractiveObject
    {
    }
}
