// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.AI.*): not the real game, only the members this project calls.
// The AI's decisions are not rebuilt: the routines wait or end at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Characters.Operations;
using UnityEngine;

namespace Characters.AI
{
    public partial class AIController : MonoBehaviour
    {
        public static PhysicsUtils.NonAllocOverlapper _playerOverlapper = new PhysicsUtils.NonAllocOverlapper(15);

        public Character character;
        public float _attackInterval = 2f;
        public Character target { get; set; }

        public void Start()
        {
            RunProcess();
        }

        public void RunProcess()
        {
            StartCoroutine(CProcess());
        }

        /// <summary>The stand-in's plain fight: while the character lives, its attack starts now and then.</summary>
        public virtual IEnumerator CProcess()
        {
            while (character != null && !character.health.dead)
            {
                yield return new WaitForSeconds(_attackInterval);
                foreach (var action in character.actions)
                {
                    action.TryStart();
                }
            }
        }

        public IEnumerator CCheckStun()
        {
            while (character != null && character.status != null && (character.status.stuned || character.status.freezed))
            {
                yield return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Character FindClosestPlayerBody(Collider2D collider)
        {
            return null;
        }
    }

    public partial class TentacleAI : AIController
    {
    }

    public partial class SacrificeCharacter : MonoBehaviour
    {
        public AIController _aiController;
        public Character _character;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Run()
        {
        }
    }
}

namespace Characters.AI.Behaviours
{
    public partial class Behaviour : MonoBehaviour
    {
        public enum Result
        {
            Fail,
            Doing,
            Success,
            Done,
        }

        public Result result;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual IEnumerator CRun(AIController controller)
        {
            result = Result.Doing;
            yield return null;
            result = Result.Done;
        }
    }

    public partial class Sacrifice : Behaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SummonTentacle(Character owner)
        {
        }
    }
}

namespace Characters.AI.Behaviours.Attacks
{
    public partial class ActionAttack : Behaviour
    {
        public Characters.Actions.Action attack;
    }

    public partial class CircularProjectileAttack : ActionAttack
    {
        public bool _continuousLooking;
        public Transform _weaponAxisPosition;
        public Transform _centerAxisPosition;
        public Vector3 _originalScale;
    }

    public partial class HorizontalProjectileAttack : ActionAttack
    {
        public Transform _weapon;
        public Vector3 _originalScale;
    }
}

namespace Characters.AI.Behaviours.Yggdrasill
{
    public partial class Sweeping : Behaviour
    {
        public Characters.AI.YggdrasillElderEnt.SweepHandController _sweepHandcontroller;
    }

    public partial class PlayAnimations : Behaviour
    {
    }

    public partial class Awakening : Behaviour
    {
    }
}

namespace Characters.AI.Behaviours.Chimera
{
    public partial class VenomFall : Behaviour
    {
        public Queue<int> _order = new Queue<int>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPoints()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShuffleOrder()
        {
            _order = new Queue<int>(new[] { 0, 1, 2, 3 });
            SetPoints();
        }
    }

    public partial class SubjectDrop : Behaviour
    {
        public OperationInfos[] _fireOperationInfos = new OperationInfos[0];
        public Coroutine _coolDown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPoints()
        {
        }

        public IEnumerator CoolDown(ChronometerBase chronometer)
        {
            yield return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator CRun(AIController controller)
        {
            result = Result.Doing;
            SetPoints();
            foreach (var fire in _fireOperationInfos)
            {
                fire.Run(controller.character);
                yield return null;
            }
            result = Result.Done;
        }
    }
}

namespace Characters.AI.Behaviours.Pope
{
    public partial class Baptism : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class Choice : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class Consecration : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class DivineCross : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class DivineImpact : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class DivineLight : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class Embrace : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class Grace : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class Nervousness : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class Parade : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class PriestSummon : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class Purification : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class Sacrament : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class SoulChase : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class SummonEscort : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class SuperBaptism : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class TentacleSummon : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
    public partial class Worship : Behaviour { [MethodImpl(MethodImplOptions.NoInlining)] public override IEnumerator CRun(AIController controller) { yield return null; } }
}

namespace Characters.AI.Pope
{
    public partial class FanaticFactory : MonoBehaviour
    {
        public Dictionary<string, Character> _fanatics = new Dictionary<string, Character>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CSummon()
        {
            yield return null;
        }
    }
}

namespace Characters.AI.YggdrasillElderEnt
{
    public partial class YggdrasillElderEntAI : AIController
    {
        public Runnables.Runnable _onPhase2;

        public void HanldeOnHealthChanged()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDie()
        {
            _onPhase2?.Run();
        }

        public override IEnumerator CProcess()
        {
            yield return null;
        }
    }

    public partial class SweepHandController : MonoBehaviour
    {
        public bool left;
        public Transform _current;
        public Transform _left;
        public Transform _right;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Select()
        {
            left = UnityEngine.Random.value < 0.5f;
            _current = left ? _left : _right;
        }
    }
}

namespace Characters.AI.Chimera
{
    public enum Pattern : byte
    {
        Idle,
        Bite,
        Stomp,
        VenomFall,
        SubjectDrop,
    }

    public partial class Chimera : AIController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator RunPattern(Pattern pattern)
        {
            yield return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAnimationSpeed(float speed)
        {
        }

        public override IEnumerator CProcess()
        {
            yield return null;
        }
    }

    public partial class ChimeraCombat : MonoBehaviour
    {
        public Chimera _chimera;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator Combat()
        {
            yield return null;
        }
    }
}

namespace Characters.AI.TwinSister
{
    public partial class DarkRush : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CRun(DarkAideAI aI)
        {
            yield return null;
        }
    }

    public partial class ThunderAttack : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CRun(AIController controller)
        {
            yield return null;
        }
    }

    public partial class RangeAttack : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CRun(AIController controller)
        {
            yield return null;
        }
    }

    public partial class DarkAideAI : AIController
    {
        public DarkRush _darkRush;
        public ThunderAttack _thunderAttack;
        public RangeAttack _rangeAttack;

        public override IEnumerator CProcess()
        {
            yield return null;
        }
    }

    public partial class GoldenAideAI : AIController
    {
        public Characters.Actions.Action _introLanding;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CIntro()
        {
            yield return null;
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public override IEnumerator CProcess()
        {
            yield return null;
        }
    }

    public partial class TwinSisterMasterAI : MonoBehaviour
    {
        public int goldenAideDiedCount;

        public void RemovePlayerHitReaction()
        {
        }
    }

    public partial class TwinSisterOutro : MonoBehaviour
    {
        public void StartOutro()
        {
        }
    }

    public partial class Chapter2Script : MonoBehaviour
    {
        public GoldenAideAI _shortHair;
        public GoldenAideAI _longHair;
        public GoldenAideAI _leftGoldenAide;
        public GoldenAideAI _rightGoldenAide;
        public DarkAideAI darkAide;
        public TwinSisterMasterAI twinSisterMasterAI;
        public TwinSisterOutro _outro;
        public FX.MusicInfo _awakenMusicInfo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator Combat()
        {
            yield return null;
        }
    }
}

namespace Characters.AI.Emperor
{
    public partial class EmperorAnimation
    {
        public enum Tag : byte
        {
            Idle,
            Attack,
            Stun,
        }
    }

    public partial class EmperorAnimationController : MonoBehaviour
    {
        public Character _owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAnimation(EmperorAnimation.Tag tag)
        {
        }
    }

    public partial class EmperorAnimationEventRecevier : MonoBehaviour
    {
        public Character _body;
    }

    public partial class EmperorHandController : MonoBehaviour
    {
        public Character _owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReleaseHand()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Move()
        {
        }
    }
}
