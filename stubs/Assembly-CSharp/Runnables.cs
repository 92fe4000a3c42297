// Stand-in for the game's code (Assembly-CSharp), namespace Runnables: not the real game, only the members this project calls.
using System.Collections;
using System.Runtime.CompilerServices;
using Characters;
using Data;
using UnityEngine;
using UnityEngine.Events;

namespace Runnables
{
    /// <summary>A step of a map's scripted events.</summary>
    public abstract partial class Runnable : MonoBehaviour
    {
        public abstract void Run();
    }

    /// <summary>A cut scene made of runnables.</summary>
    public partial class ACutScene : Runnable
    {
        public Runnable[] _runnables = new Runnable[0];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run()
        {
            foreach (Runnable runnable in _runnables) if (runnable != null) runnable.Run();
        }
    }

    /// <summary>Invokes a Unity event.</summary>
    public partial class InvokeUnityEvent : Runnable
    {
        public UnityEvent _unityEvent = new UnityEvent();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run()
        {
            _unityEvent?.Invoke();
        }
    }

    /// <summary>Sets the Dark Mirror level when the player passes the mirror.</summary>
    public partial class ControlHardmodeLevel : Runnable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run()
        {
            GameData.HardmodeProgress.SaveAll();
        }

        public void RestoreCheesedMode()
        {
        }
    }
}

namespace Runnables.States
{
    /// <summary>One state of a <see cref="StateMachine"/>.</summary>
    public partial class State : MonoBehaviour
    {
    }

    /// <summary>Holds the current state of a scripted event.</summary>
    public partial class StateMachine : MonoBehaviour
    {
        public State currentState;

        public void TransitTo(State state)
        {
            currentState = state;
        }
    }
}

namespace Runnables.Triggers
{
    /// <summary>A condition of a scripted event.</summary>
    public abstract partial class Trigger : MonoBehaviour
    {
        public bool IsSatisfied() => Check();

        public abstract bool Check();
    }

    /// <summary>Holds while a character of the given type stands in the zone.</summary>
    public partial class EnterZone : Trigger
    {
        public bool _checkCharacterType;
        public Character.Type _characterType;
        public Collider2D _collider;
        public LayerMask _layer;
        public bool _entered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Check()
        {
            return _entered;
        }
    }

    /// <summary>Holds when the DLC is (or is not, per its condition) installed.</summary>
    public partial class CheckDLC : Trigger
    {
        public bool _condition = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Check()
        {
            bool owned = Singletons.PersistentSingleton<Platforms.PlatformManager>.Instance.platform.dlcManager.mythologyPack.owned;
            return owned == _condition;
        }
    }
}

namespace Runnables.Customs
{
    /// <summary>Leaves the map by the given door.</summary>
    public partial class LoadNextMap : Runnable
    {
        public Level.NodeIndex _nodeIndex;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run()
        {
            Services.Service service = Singletons.Singleton<Services.Service>.Instance;
            if (service.levelManager != null) service.levelManager.LoadNextMap(_nodeIndex);
        }
    }

    /// <summary>The Ghost at a stage's way out, who offers its contents.</summary>
    public partial class OpenGhostContentSelector : Runnable
    {
        public override void Run()
        {
        }
    }
}

namespace CutScenes.Shots.Sequences
{
    /// <summary>Drops the stage's fragments; each taken one calls <see cref="OnLoot"/>.</summary>
    public partial class DropFragments : Runnables.Runnable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Run()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLoot(Character character)
        {
        }
    }
}
