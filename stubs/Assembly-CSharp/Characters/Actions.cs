// Stand-in for the game's code (Assembly-CSharp, namespaces Characters.Actions and Characters.Controllers): not the real game, only the members this project calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Characters.Actions
{
    public partial class Action : MonoBehaviour
    {
        public enum Type
        {
            Dash,
            BasicAttack,
            JumpAttack,
            Jump,
            Skill,
        }

        public Type type;
        public Character owner;
        public Motion[] motions = new Motion[0];
        public object _input;
        public bool running;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PassPrecondition()
        {
            return owner != null;
        }

        /// <summary>Starts the first motion on the owner when the precondition passes.</summary>
        public bool TryStart()
        {
            if (!PassPrecondition() || motions.Length == 0)
            {
                return false;
            }
            running = true;
            owner.DoAction(motions[0], 1f);
            return true;
        }
    }

    public partial class Motion : MonoBehaviour
    {
        public partial class OperationInfo
        {
            public Characters.Operations.CharacterOperation operation;
            public bool stay;
        }

        public Action action;
        public float length;
        public float time;
        public float speed = 1f;
        public List<OperationInfo> _operationInfos = new List<OperationInfo>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopAllOperations()
        {
            foreach (var info in _operationInfos)
            {
                if (!info.stay)
                {
                    info.operation.Stop();
                }
            }
        }
    }
}

namespace Characters.Controllers
{
    public partial class PlayerInput : MonoBehaviour
    {
        public static readonly TrueOnlyLogicalSumList blocked = new TrueOnlyLogicalSumList();
    }
}
