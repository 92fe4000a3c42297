// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.Projectiles.*, Characters.Monsters and Characters.Actions.Constraints): not the real game, only the members this project calls.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Projectiles
{
    public partial interface IProjectile
    {
        Character owner { get; }
    }

    /// <summary>A shot: it flies straight at its speed, hits the first character of the other side it meets (putting its status on
    /// it) and despawns then, or at the end of its range.</summary>
    public partial class Projectile : MonoBehaviour, IProjectile
    {
        public const float Speed = 30f;
        public const float Range = 15f;

        public PoolObject reusable;
        public float _damage;
        public float _direction;
        public float _speed;
        public float _travelled;
        public CharacterStatus.ApplyInfo _status;

        public Character owner { get; set; }

        /// <summary>Shoots from where it stands.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire(Character owner, float attackDamage, float direction, bool flipX, bool flipY, float speedMultiplier, object hitHistory, float delay)
        {
            this.owner = owner;
            _damage = attackDamage;
            _direction = direction;
            _speed = Speed * speedMultiplier;
        }

        public void Update()
        {
            if (owner == null)
            {
                return;
            }
            var hit = owner.OpponentsNear(transform.position, 1f).Find(target => true);
            if (hit != null)
            {
                Characters.Operations.Attack.InstantAttack.Hit(owner, hit, _damage, Damage.MotionType.Skill, Damage.AttackType.Projectile);
                if (_status != null)
                {
                    owner.GiveStatus(hit, _status);
                }
            }
            var step = _speed * Time.deltaTime;
            transform.position += new Vector3(_direction == 180f ? -step : step, 0f, 0f);
            if (hit != null || (_travelled += step) >= Range)
            {
                owner = null;
                Despawn();
            }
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
