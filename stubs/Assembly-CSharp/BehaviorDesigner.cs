// Stand-in for Behavior Designer (the behaviour-tree library the game ships) and the game's tasks for it:
// not the real library, only the members this project calls. Trees are not run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BehaviorDesigner.Runtime
{
    /// <summary>A named variable of a behaviour tree.</summary>
    public abstract partial class SharedVariable
    {
        public string Name { get; set; }

        public abstract object GetValue();
    }

    public abstract partial class SharedVariable<T> : SharedVariable
    {
        public T Value { get; set; }

        public override object GetValue() => Value;
    }

    public partial class SharedTransform : SharedVariable<Transform>
    {
    }

    public partial class SharedCharacter : SharedVariable<Characters.Character>
    {
    }

    /// <summary>A behaviour tree on a game object.</summary>
    public partial class Behavior : MonoBehaviour
    {
        public string BehaviorName { get; set; }
        public readonly List<SharedVariable> _variables = new List<SharedVariable>();
        public bool _running;

        public SharedVariable GetVariable(string name) => _variables.Find(v => v.Name == name);

        public List<SharedVariable> GetAllVariables() => _variables;

        public void SetVariable(string name, SharedVariable item)
        {
            item.Name = name;
            _variables.RemoveAll(v => v.Name == name);
            _variables.Add(item);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnableBehavior()
        {
            _running = true;
        }

        public void DisableBehavior(bool pause)
        {
            _running = false;
        }
    }

    public partial class BehaviorTree : Behavior
    {
    }
}

namespace BehaviorDesigner.Runtime.Tasks
{
    /// <summary>A task of a behaviour tree.</summary>
    public abstract partial class Task
    {
        public virtual void OnStart()
        {
        }
    }

    public abstract partial class Action : Task
    {
    }

    /// <summary>The game's task that runs a character's operations.</summary>
    public partial class RunOperations : Action
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStart()
        {
        }
    }
}

namespace BehaviorDesigner.Runtime.Tasks.Spine
{
    /// <summary>The game's task that plays an animation of the emperor.</summary>
    public partial class PlayEmperorAnimation : Action
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStart()
        {
        }
    }

    /// <summary>As <see cref="PlayEmperorAnimation"/>, while the emperor is stunned or frozen.</summary>
    public partial class PlayEmperorAnimationForStunOrFreeze : Action
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStart()
        {
        }
    }
}
