// Stand-in for the game's code (Assembly-CSharp), namespace UserInput: not the real game, only the members this project calls.
using System;
using InControl;

namespace UserInput
{
    /// <summary>The game's input actions.</summary>
    public partial class KeyMap
    {
        public PlayerAction Interaction = new PlayerAction { Name = "Interaction" };
        public PlayerAction UiInteraction3 = new PlayerAction { Name = "UiInteraction3" };
        public PlayerAction Down = new PlayerAction { Name = "Down" };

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
