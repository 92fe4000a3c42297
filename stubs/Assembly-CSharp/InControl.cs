// Stand-in for InControl (the input library the game ships): not the real library, only the members this project calls.
using System.Collections.Generic;
using UnityEngine;

namespace InControl
{
    /// <summary>The kind of device a binding reads.</summary>
    public enum BindingSourceType
    {
        None,
        DeviceBindingSource,
        KeyBindingSource,
        MouseBindingSource,
        UnknownDeviceBindingSource,
    }

    /// <summary>One key or button bound to an action.</summary>
    public partial class BindingSource
    {
        public BindingSourceType BindingSourceType { get; set; }
    }

    /// <summary>A named input action bound to a key; its state this frame is the key's in Unity's Input.</summary>
    public partial class PlayerAction
    {
        public readonly List<BindingSource> _bindings = new List<BindingSource>();
        private KeyCode _key;

        public string Name { get; set; }

        /// <summary>The default key binding.</summary>
        public KeyCode Key
        {
            get => _key;
            set
            {
                _key = value;
                _bindings.Add(new BindingSource { BindingSourceType = BindingSourceType.KeyBindingSource });
            }
        }

        public bool IsPressed => Input.GetKey(_key);
        public bool WasPressed => Input.GetKeyDown(_key);
        public float Value => IsPressed ? 1f : 0f;
        public IReadOnlyList<BindingSource> Bindings => _bindings;
    }

    /// <summary>A button of an input device.</summary>
    public partial class InputControl
    {
        public bool IsPressed { get; set; }
        public bool WasPressed { get; set; }
    }

    /// <summary>A game pad or other input device.</summary>
    public partial class InputDevice
    {
        public InputControl Action1 { get; } = new InputControl();
        public InputControl Action2 { get; } = new InputControl();
    }

    /// <summary>Tracks the input devices.</summary>
    public static partial class InputManager
    {
        public static InputDevice ActiveDevice { get; set; } = new InputDevice();
    }
}
