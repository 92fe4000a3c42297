// Stand-in for the game's code (Assembly-CSharp), namespace UserInput: not the real game, only the members this project calls.
using System;
using InControl;
using UnityEngine;

namespace UserInput
{
    /// <summary>The game's input actions, on their default keys.</summary>
    public partial class KeyMap
    {
        public PlayerAction Left = new PlayerAction { Name = "Left", Key = KeyCode.LeftArrow };
        public PlayerAction Right = new PlayerAction { Name = "Right", Key = KeyCode.RightArrow };
        public PlayerAction Down = new PlayerAction { Name = "Down", Key = KeyCode.DownArrow };
        public PlayerAction Attack = new PlayerAction { Name = "Attack", Key = KeyCode.X };
        public PlayerAction Skill = new PlayerAction { Name = "Skill", Key = KeyCode.A };
        public PlayerAction Interaction = new PlayerAction { Name = "Interaction", Key = KeyCode.F };
        public PlayerAction Swap = new PlayerAction { Name = "Swap", Key = KeyCode.Space };
        public PlayerAction UiInteraction3 = new PlayerAction { Name = "UiInteraction3", Key = KeyCode.V };

        public BindingSourceType SimplifiedLastInputType { get; private set; } = BindingSourceType.KeyBindingSource;

        /// <summary>Raised when the kind of the last used device changes (keyboard, pad).</summary>
        public event Action<BindingSourceType> OnSimplifiedLastInputTypeChanged;

        public static BindingSourceType SimplifyBindingSourceType(BindingSourceType type) =>
            type == BindingSourceType.MouseBindingSource ? BindingSourceType.KeyBindingSource : type;

        public void SetLastInputType(BindingSourceType type)
        {
            BindingSourceType simplified = SimplifyBindingSourceType(type);
            if (simplified == SimplifiedLastInputType) return;
            SimplifiedLastInputType = simplified;
            OnSimplifiedLastInputTypeChanged?.Invoke(simplified);
        }
    }

    /// <summary>Holds the game's key map.</summary>
    public static partial class KeyMapper
    {
        public static KeyMap Map { get; set; } = new KeyMap();
    }
}
