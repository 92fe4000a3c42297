// Stand-in for the game's code (Assembly-CSharp, namespace Characters): not the real game, only the members this project calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Characters.Actions;
using Motion = Characters.Actions.Motion;
using Characters.Movements;
using Characters.Player;
using UnityEngine;

namespace Characters
{
    public partial class Character : MonoBehaviour
    {
        public enum Type
        {
            TrashMob,
            Named,
            Adventurer,
            Boss,
            Summoned,
            Trap,
            Player,
            Dummy,
            PlayerMinion,
        }

        public enum LookingDirection
        {
            Right,
            Left,
        }

        public delegate void OnStartMotionDelegate(Motion motion, float speed);

        public delegate void OnKilledDelegate(ITarget target, ref Damage damage);

        public delegate bool GiveDamageDelegate(ITarget target, ref Damage damage);

        public Type type;
        public Characters.Key key;
        public Health health;
        public Stat stat;
        public PlayerComponents playerComponents;
        public Movement movement;
        public CharacterStatus status;
        public Collider2D collider;
        public TrueOnlyLogicalSumList cinematic = new TrueOnlyLogicalSumList();
        public TrueOnlyLogicalSumList invulnerable = new TrueOnlyLogicalSumList();
        public TrueOnlyLogicalSumList stealth = new TrueOnlyLogicalSumList();
        public HitReaction hit;
        public CharacterAnimationController animationController;
        public CharacterChronometer chronometer = new CharacterChronometer();
        public CharacterAbilityManager ability;
        public Motion runningMotion;
        public List<Characters.Actions.Action> actions = new List<Characters.Actions.Action>();
        public GameObject attach;
        public Transform @base;
        public FX.SpriteEffectStack spriteEffectStack;
        public LookingDirection lookingDirection { get; set; }
        public bool liveAndActive => this != null && health != null && !health.dead && gameObject != null && gameObject.activeInHierarchy;

        public event OnStartMotionDelegate onStartMotion;
        public OnKilledDelegate onKilled;
        public PriorityList<GiveDamageDelegate> onGiveDamage = new PriorityList<GiveDamageDelegate>();

        /// <summary>Runs the motion: its operations run at its start, and it ends after its length.</summary>
        public void DoAction(Motion motion, float speedMultiplier)
        {
            runningMotion = motion;
            motion.time = 0f;
            onStartMotion?.Invoke(motion, speedMultiplier);
            foreach (var info in motion._operationInfos)
            {
                info.operation.Run(this);
            }
        }

        public void Update()
        {
            if (runningMotion == null || (runningMotion.time += Time.deltaTime) < runningMotion.length)
            {
                return;
            }
            if (runningMotion.action != null)
            {
                runningMotion.action.running = false;
            }
            runningMotion = null;
        }

        /// <summary>The stand-in's reach: the live characters of the other side (the player and its summons against
        /// the others) within the distance of the point.</summary>
        public List<Character> OpponentsNear(Vector3 at, float reach)
        {
            var playerSide = type == Type.Player || type == Type.PlayerMinion;
            return new List<Character>(FindObjectsOfType<Character>()).FindAll(other => other.liveAndActive
                && (other.type == Type.Player || other.type == Type.PlayerMinion) != playerSide
                && Mathf.Abs(other.transform.position.x - at.x) <= reach);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoActionNonBlock(Motion motion)
        {
            onStartMotion?.Invoke(motion, 1f);
        }

        public void ForceToLookAt(LookingDirection lookingDirection)
        {
            this.lookingDirection = lookingDirection;
        }

        public void CancelAction()
        {
            runningMotion = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GiveStatus(Character target, CharacterStatus.ApplyInfo status)
        {
            return target != null && target.status != null && target.status.Apply(this, status);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryAttackCharacter(ITarget target, ref Damage damage)
        {
            if (target == null || target.character == null || target.character.health == null)
            {
                return false;
            }
            foreach (var giveDamage in onGiveDamage)
            {
                if (giveDamage(target, ref damage))
                {
                    return false;
                }
            }
            var refused = target.character.health.TakeDamage(ref damage, out _);
            if (!refused && target.character.health.dead)
            {
                onKilled?.Invoke(target, ref damage);
            }
            return !refused;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttackDamageable(ITarget target, ref Damage damage)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryKillCharacter(Character target, Characters.Operations.HitInfo hitInfo)
        {
            if (target == null || target.health == null)
            {
                return false;
            }
            target.health.Kill();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryKillTarget(ITarget target)
        {
            var damage = Damage.CreateKillDamage(this, target?.character);
            return TryKillTarget(target, ref damage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryKillTarget(ITarget target, ref Damage damage)
        {
            if (target == null || target.character == null || target.character.health == null)
            {
                return false;
            }
            target.character.health.Kill();
            onKilled?.Invoke(target, ref damage);
            return true;
        }
    }

    /// <summary>A list of delegates kept in priority order, as the game's onGiveDamage is.</summary>
    public partial class PriorityList<T> : IEnumerable<T>
    {
        private readonly List<(int priority, T item)> _items = new List<(int priority, T item)>();

        public int Count => _items.Count;

        public void Add(int priority, T item)
        {
            var index = _items.FindIndex(entry => entry.priority > priority);
            _items.Insert(index < 0 ? _items.Count : index, (priority, item));
        }

        public bool Remove(T item)
        {
            var index = _items.FindIndex(entry => Equals(entry.item, item));
            if (index < 0)
            {
                return false;
            }
            _items.RemoveAt(index);
            return true;
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (var entry in _items.ToArray())
            {
                yield return entry.item;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The characters' keys: the stand-in has the bosses the mod names and a chapter 1 enemy, in the game's ranges
    /// (2000s: bosses, 10000s: chapter 1).</summary>
    public enum Key
    {
        None,
        Soldier = 10001,
        Archmage = 1001,
        Yggdrasil = 2001,
        Chimera,
        Pope,
        LeianaShortHair,
        FirstHero1,
        DarkSkul1,
        Alexander1,
    }

    public partial interface ITarget
    {
        Character character { get; }
    }

    public partial class Target : MonoBehaviour, ITarget
    {
        public Character _character;
        public Character character => _character;
    }

    public partial class Minion : MonoBehaviour
    {
        public Character character;
        public MinionLeader leader;
    }

    public partial class MinionLeader
    {
        public Character player;
    }

    public partial class PlayerComponents
    {
        public Inventory inventory;
        public Visibility visibility;
    }

    public partial class Visibility
    {
        public bool visible = true;

        public void SetVisible(bool visible)
        {
            this.visible = visible;
        }
    }

    public partial class HitReaction
    {
        public void Stop()
        {
        }

        public void Stop(float duration)
        {
        }
    }

    public partial class CharacterStatus : MonoBehaviour
    {
        public enum Kind
        {
            Stun,
            Freeze,
            Burn,
            Wound,
            Poison,
        }

        public partial class ApplyInfo
        {
            public Kind kind;

            public ApplyInfo(Kind kind)
            {
                this.kind = kind;
            }
        }

        public Character _character;
        public Characters.Abilities.Statuses.CharacterStatusAbility stun;
        public Characters.Abilities.Statuses.CharacterStatusAbility freeze;
        public Characters.Abilities.Statuses.CharacterStatusAbility burn;
        public Characters.Abilities.Statuses.CharacterStatusAbility wound;
        public Characters.Abilities.Statuses.CharacterStatusAbility poison;
        public TrueOnlyLogicalSumList unstoppable = new TrueOnlyLogicalSumList();
        public bool stuned;
        public bool freezed;
        public bool burning;
        public bool poisoned;
        public bool wounded;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Apply(Character attacker, ApplyInfo applyInfo)
        {
            if (applyInfo == null)
            {
                return false;
            }
            Set(applyInfo.kind, true, attacker);
            return true;
        }

        public void Remove(Kind kind)
        {
            Set(kind, false, null);
        }

        public void RemoveAllStatus()
        {
            foreach (Kind kind in Enum.GetValues(typeof(Kind)))
            {
                Remove(kind);
            }
        }

        private void Set(Kind kind, bool on, Character attacker)
        {
            switch (kind)
            {
                case Kind.Stun: stuned = on; break;
                case Kind.Freeze: freezed = on; break;
                case Kind.Burn: burning = on; break;
                case Kind.Wound: wounded = on; break;
                case Kind.Poison:
                    poisoned = on;
                    if (on) poison = new Characters.Abilities.Statuses.Poison { attacker = attacker, owner = _character };
                    break;
            }
        }

        /// <summary>A poison hurts once a second while it lasts, then wears off.</summary>
        public void Update()
        {
            if (!poisoned || !(poison is Characters.Abilities.Statuses.Poison ticking) || (ticking._sinceTick += Time.deltaTime) < 1f)
            {
                return;
            }
            ticking._sinceTick -= 1f;
            ticking.GiveDamage();
            if ((ticking.remainTime -= 1f) <= 0f)
            {
                Remove(Kind.Poison);
            }
        }
    }

    public partial class CharacterAnimationController : MonoBehaviour
    {
        public partial class Parameter
        {
            public bool grounded;
            public bool walk;
            public float movementSpeed;
            public float ySpeed;
        }

        public Parameter parameter = new Parameter();
        public List<CharacterAnimation> animations = new List<CharacterAnimation>();
    }

    public partial class CharacterAnimation : MonoBehaviour
    {
        public Animator _animator;
    }

    public partial class CharacterChronometer
    {
        public ChronometerBase master = new ChronometerBase();
        public ChronometerBase animation = new ChronometerBase();
    }
}
