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
        /// <summary>The cooldown of a skill; null for an action that has none.</summary>
        public Characters.Cooldowns.CooldownSerializer cooldown;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PassPrecondition()
        {
            return owner != null;
        }

        /// <summary>Starts the first motion on the owner when the precondition passes and the cooldown is over; the
        /// cooldown starts again.</summary>
        public bool TryStart()
        {
            if (!PassPrecondition() || motions.Length == 0 || (cooldown != null && cooldown.time.remainTime > 0))
            {
                return false;
            }
            if (cooldown != null)
            {
                cooldown.time.remainTime = cooldown.time.cooldownTime;
            }
            running = true;
            owner.DoAction(motions[0], 1f);
            return true;
        }

        public void Update()
        {
            if (cooldown != null && cooldown.time.remainTime > 0)
            {
                cooldown.time.remainTime = Mathf.Max(0f, cooldown.time.remainTime - Time.deltaTime * cooldown.time.GetCooldownSpeed());
            }
        }
    }

    public partial class Motion : MonoBehaviour
    {
        [System.Serializable]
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
    /// <summary>The player's controls, read from the key map each frame: a press of Left or Right is a step, Attack starts
    /// the basic attack, Skill the skull's skill, Interaction takes the nearest open thing in reach (a door, a drop).</summary>
    public partial class PlayerInput : MonoBehaviour
    {
        public const float Step = 4f;
        public const float InteractionReach = 4f;

        public static readonly TrueOnlyLogicalSumList blocked = new TrueOnlyLogicalSumList();

        public Character _character;

        public void Update()
        {
            UserInput.KeyMap map = UserInput.KeyMapper.Map;
            if (blocked.value || global::UI.Dialogue.anyDialogueOpened || !_character.liveAndActive)
            {
                return;
            }
            if (map.Left.WasPressed || map.Right.WasPressed)
            {
                bool left = map.Left.WasPressed;
                _character.ForceToLookAt(left ? Character.LookingDirection.Left : Character.LookingDirection.Right);
                _character.transform.position += new Vector3(left ? -Step : Step, 0f, 0f);
            }
            if (map.Attack.WasPressed)
            {
                Try(Characters.Actions.Action.Type.BasicAttack);
            }
            if (map.Skill.WasPressed)
            {
                Try(Characters.Actions.Action.Type.Skill);
            }
            if (map.Swap.WasPressed)
            {
                _character.playerComponents.inventory.weapon.NextWeapon(false);
            }
            if (map.Interaction.WasPressed)
            {
                Level.InteractiveObject nearest = null;
                float x = _character.transform.position.x;
                foreach (Level.InteractiveObject thing in FindObjectsOfType<Level.InteractiveObject>())
                {
                    float distance = Mathf.Abs(thing.transform.position.x - x);
                    if (thing.activated && distance <= InteractionReach && (nearest == null || distance < Mathf.Abs(nearest.transform.position.x - x)))
                    {
                        nearest = thing;
                    }
                }
                nearest?.InteractWith(_character);
            }
        }

        private void Try(Characters.Actions.Action.Type type)
        {
            foreach (Characters.Actions.Action action in _character.actions)
            {
                if (action != null && action.type == type && action.gameObject.activeInHierarchy && action.TryStart())
                {
                    return;
                }
            }
        }
    }
}
