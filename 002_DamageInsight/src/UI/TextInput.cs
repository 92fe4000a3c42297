using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DamageInsight.UI
{
    // Whether any text field has focus. The selected object is checked
    // first; the sweep over every input field in the scene catches focus won
    // any other way, and runs at most once a frame.
    internal static class TextInput
    {
        private static bool _typing;

        public static bool IsTyping()
        {
            // While the report window is busy, input always counts as typing, without checking any
            // fields.
            if (ReportWindow.Busy) return true;
            // The result is cached per frame, so only the first call in a frame pays for the scene
            // sweep.
            if (Time.frameCount != _frame) { _frame = Time.frameCount; _typing = Check(); }
            return _typing;
        }

        private static bool Check()
        {
            var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (current != null && Focused(current)) return true;

            foreach (var input in Object.FindObjectsOfType<TMPro.TMP_InputField>())
                if (input.isFocused) return true;
            foreach (var input in Object.FindObjectsOfType<InputField>())
                if (input.isFocused) return true;
            return false;
        }

        private static bool Focused(GameObject go)
        {
            var tmp = go.GetComponent<TMPro.TMP_InputField>();
            if (tmp != null && tmp.isFocused) return true;
            var ugui = go.GetComponent<InputField>();
            return ugui != null && ugui.isFocused;
        }

        /// <summary>
        /// Starting at -1 makes the first call always run the check.
        /// </summary>
        private static int _frame = -1;
    }
}
