// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.Operations.*): not the real game, only the members this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Operations
{
    public partial class HitInfo
    {
    }

    /// <summary>An operation without an owner.</summary>
    public abstract partial class Operation : MonoBehaviour
    {
        public virtual void Run()
        {
        }
    }

    public abstract partial class CharacterOperation : MonoBehaviour
    {
        public virtual void Run(Character owner)
        {
        }

        public virtual void Stop()
        {
        }
    }
}

namespace Characters.Operations
{
    /// <summary>A list of operations run together on an owner, as the game's.</summary>
    public partial class OperationInfos : MonoBehaviour
    {
        public CharacterOperation[] _operations = new CharacterOperation[0];
        public Character _owner;
        public bool _running;

        public void Initialize()
        {
        }

        public void Run(Character owner)
        {
            Run(owner, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run(Character owner, float speed)
        {
            _owner = owner;
            StartCoroutine(CRun(owner));
        }

        public IEnumerator CRun(Character owner)
        {
            _running = true;
            foreach (var operation in _operations)
            {
                operation?.Run(owner);
                yield return null;
            }
            _running = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop()
        {
            foreach (var operation in _operations)
            {
                operation?.Stop();
            }
            _running = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable()
        {
            Stop();
        }
    }
}

namespace Characters.Operations
{
    /// <summary>Fires a shot from where the owner stands, the way it looks, with the damage of its skull; the shot puts
    /// the status on what it hits.</summary>
    public partial class FireProjectile : CharacterOperation
    {
        public CharacterStatus.ApplyInfo _status = new CharacterStatus.ApplyInfo(CharacterStatus.Kind.Poison);

        public override void Run(Character owner)
        {
            Characters.Projectiles.Projectile shot = new GameObject("PoisonShot").AddComponent<Characters.Projectiles.Projectile>();
            shot.transform.position = owner.transform.position;
            shot._status = _status;
            shot.Fire(owner, Attack.InstantAttack.DamageOf(this), owner.lookingDirection == Character.LookingDirection.Left ? 180f : 0f,
                false, false, 1f, null, 0f);
        }
    }
}

namespace Characters.Operations.Fx
{
    public partial class CameraShake : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }

    public partial class CameraShakeCurve : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }

    public partial class CameraZoom : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }

    public partial class ScreenFlash : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }

    public partial class Vignette : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }

    public partial class Vibration : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }

    public partial class PlayMusic : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }

    public partial class PlayMusicAtPoint : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }

    public partial class StopMusic : CharacterOperation
    {
        public override void Run(Character owner)
        {
        }
    }

    public partial class SpawnEffectOnScreen : Operation
    {
        public override void Run()
        {
        }
    }

    public partial class PauseBackgroundMusic : Operation
    {
        public override void Run()
        {
        }
    }

    public partial class SetInternalMusicVolume : Operation
    {
        public override void Run()
        {
        }
    }

    public partial class PlayChapterMusic : Operation
    {
        public override void Run()
        {
        }
    }
}

namespace Characters.Operations
{
    /// <summary>A time effect's settings; used as a time-scale key.</summary>
    public partial class ChronoInfo
    {
    }

    public partial class ModifyTimeScale : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character target)
        {
        }
    }

    public partial class SequentialActivateObject : CharacterOperation
    {
        public enum Order
        {
            Sequential,
            Random,
        }

        public Order _order;
        public int[] _indics = new int[0];
        public int _currentIndex;
        public GameObject[] _objects = new GameObject[0];

        public void SetParent()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOrder()
        {
            for (var i = 0; i < _indics.Length; i++)
            {
                _indics[i] = i;
            }
        }
    }
}

namespace Characters.Operations.Health
{
    public partial class Suicide : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
            owner?.health?.Kill();
        }
    }
}

namespace Characters.Operations.Attack
{
    public partial class BoundsAttackInfo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyChrono(Character owner)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyChrono(Character owner, Character target)
        {
        }
    }

    public partial class CastAttackInfo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyChrono(Character owner)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyChrono(Character owner, Character target)
        {
        }
    }

    public partial class GlobalAttack : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Character owner, List<Character> targets)
        {
        }
    }

    /// <summary>Hits each live character of the other side in reach, with the damage of its skull or character.</summary>
    public partial class InstantAttack : CharacterOperation
    {
        public float _range = 4f;
        public Damage.MotionType _motionType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
            foreach (Character target in owner.OpponentsNear(owner.transform.position, _range))
            {
                Hit(owner, target, DamageOf(this), _motionType, Damage.AttackType.Melee);
            }
        }

        /// <summary>A hit of the skull or character the operation belongs to: a value within its attack damage, times the
        /// share of the strike beside the operation (a skull's blow); none for a copy without one.</summary>
        public static float DamageOf(CharacterOperation operation)
        {
            AttackDamage attack = operation.GetComponentInParent<AttackDamage>();
            Strike strike = operation.GetComponent<Strike>();
            return attack != null ? UnityEngine.Random.Range(attack.minAttackDamage, attack.maxAttackDamage) * (strike != null ? strike._damageMultiplier : 1f) : 0f;
        }

        /// <summary>The stand-in's hit: the owner's attack on the target through the game's hit path, times the owner's
        /// physical attack stat.</summary>
        public static bool Hit(Character owner, Character target, double amount, Damage.MotionType motionType, Damage.AttackType attackType)
        {
            var damage = new Damage(owner, amount, target.transform.position, Damage.Attribute.Physical, attackType, motionType,
                owner.stat != null ? owner.stat.GetFinal(Stat.Kind.PhysicalAttackDamage) : 1.0, 0f, 0.0, 1.0, 1.0, false, false, 0.0, 0.0, 0, null, 1.0);
            return owner.TryAttackCharacter(target.GetComponent<Target>(), ref damage);
        }
    }

    public partial class PlayerAttack : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Character owner)
        {
        }
    }

    public partial class RingAttack : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Detect(Character owner)
        {
        }
    }
}

namespace Characters.Operations.Decorator
{
    public partial class ByPositionX : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
        }
    }
}

namespace Characters.Operations.Customs
{
    public partial class TeleportToSkulHead : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
            var head = Characters.Projectiles.SkulHeadToTeleport.instance;
            if (owner != null && head != null)
            {
                owner.transform.position = head.transform.position;
            }
        }
    }
}

namespace Characters.Operations.Customs.DavyJones
{
    public partial class FireCannonBall : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
        }
    }
}

namespace Characters.Operations.SetPosition
{
    public partial class ToPlayerBased : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector2 Clamp(Vector2 position)
        {
            return position;
        }
    }
}

namespace Characters.Operations.Summon
{
    public partial class SpawnCharacter : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
        }
    }

    public partial class SpawnRandomCharacter : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
        }
    }

    /// <summary>Calls the player's summon beside the owner: it hits the other side in its reach every second, and
    /// goes after eight seconds.</summary>
    public partial class SummonCharacter : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
            Character summon = StandIn.GameBoot.Body("Recruit Archer", Character.Type.PlayerMinion, 20, 5, null);
            summon.transform.position = owner.transform.position + new Vector3(1f, 0f, 0f);
            summon.gameObject.AddComponent<Minion>().character = summon;
            summon.GetComponent<Minion>().leader = new MinionLeader { player = owner };
            StandIn.GameBoot.Act(summon, summon.transform, Characters.Actions.Action.Type.BasicAttack, typeof(Characters.Operations.Attack.InstantAttack));
            Characters.AI.AIController ai = summon.gameObject.AddComponent<Characters.AI.AIController>();
            ai.character = summon;
            ai._attackInterval = 1f;
            Destroy(summon.gameObject, 8f);
        }
    }

    public partial class SummonCharacterInPool : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
        }
    }

    public partial class SummonCharactersInRange : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
        }
    }

    public partial class SummonBDCharacter : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
        }
    }

    public partial class SummonBDRandomCharacter : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
        }
    }

    public partial class SummonMonster : CharacterOperation
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run(Character owner)
        {
        }
    }
}
