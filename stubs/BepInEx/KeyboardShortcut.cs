// Stand-in for BepInEx 5's KeyboardShortcut (BepInEx.Configuration): not the real BepInEx, only what this project uses.
// A main key and modifier keys, read through UnityEngine.Input; in the .cfg file it reads like "F3" or "LeftShift + K".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftCommand, KeyCode.RightCommand
        };

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? Enumerable.Empty<KeyCode>();

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        /// <summary>The main key is held with every modifier.</summary>
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        /// <summary>The main key came up this frame while every modifier is held.</summary>
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        /// <summary>The file's form: modifiers, then the main key, joined by " + "; "None" when unset.</summary>
        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Append(MainKey));

        /// <summary>
        /// Reads the file's form. Keys are split at '+', spaces, ',' or ';' and read without regard to case; the main key
        /// is the first that is not a modifier key. Text that does not parse gives Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = (str ?? "").Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true))
                    .Where(k => k != KeyCode.None)
                    .ToList();
                if (keys.Count == 0)
                {
                    return Empty;
                }
                var main = keys.Cast<KeyCode?>().FirstOrDefault(k => !ModifierKeys.Contains(k.Value)) ?? keys[keys.Count - 1];
                return new KeyboardShortcut(main, keys.Where(k => k != main).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Append(MainKey));

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey * 397, (h, k) => h ^ (int)k);
    }
}
