// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.Projectiles.*, Characters.Monsters and Characters.Actions.Constraints): not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Projectiles
{
    public partial interface IProjectile
    {
        Character owner { get; }
    }

    public partial class Projectile : MonoBehaviour, IProjectile
    {
        public PoolObject reusable;

        public Character owner { get; set; }

        /// <summary>Shoots from where it stands; the flight itself is not rebuilt.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire(Character owner, float attackDamage, float direction, bool flipX, bool flipY, float speedMultiplier, object hitHistory, float delay)
        {
            this.owner = owner;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Despawn()
        {
            if (reusable != null)
            {
                reusable.Despawn();
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

    /// <summary>The thrown skull head a skill can teleport to.</summary>
    public partial class SkulHeadToTeleport : MonoBehaviour
    {
        public static SkulHeadToTeleport instance { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            instance = this;
        }
    }

    public partial class SkulHeadController : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
        }
    }
}

namespace Characters.Projectiles.Operations
{
    public partial class SpawnBDRandomCharacter : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run(IProjectile projectile)
        {
        }
    }

    public partial class SpawnRandomEnemy : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run(IProjectile projectile)
        {
        }
    }

    public partial class SpawnObject : MonoBehaviour
    {
        public GameObject _object;
        public GameObject[] _objects = new GameObject[0];
        public GameObject[] _objectsInHardmode = new GameObject[0];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run(IProjectile projectile, RaycastHit2D raycastHit)
        {
        }
    }
}

namespace Characters.Monsters
{
    public partial class Monster : MonoBehaviour
    {
        public Character character;
        public PoolObject _poolObject;

        public PoolObject poolObject => _poolObject;

        /// <summary>Takes a copy from the pool, placed at the position.</summary>
        public Monster Summon(Vector2 position)
        {
            var spawned = _poolObject != null ? _poolObject.Spawn(position, true).GetComponent<Monster>() : Instantiate(this);
            spawned.transform.position = position;
            return spawned;
        }

        public void Despawn()
        {
            if (_poolObject != null)
            {
                _poolObject.Despawn();
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}

namespace Characters.Actions.Constraints
{
    public partial class SkulHeadConstraint : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Pass()
        {
            return Characters.Projectiles.SkulHeadToTeleport.instance == null;
        }
    }
}
