using UnityEngine;
using UnityEngine.EventSystems;

namespace DamageInsight.UI
{
    // A hold-to-confirm button: press and hold for Seconds, Progress tracks the
    // fill, and Done fires once it completes. Releasing or leaving early resets
    // without firing.
    public sealed class HoldToReveal : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        /// <summary>
        /// At zero or less, the first held frame completes with no progress reported.
        /// </summary>
        public float Seconds = 4f;

        // Fill progress 0..1, pushed every frame while held.
        public System.Action<float> Progress;

        // Fires once when the hold completes.
        public System.Action Done;

        // Set false to ignore the button.
        public bool Armed;

        private bool _held;
        private float _time;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!Armed || eventData.button != PointerEventData.InputButton.Left) return;
            _held = true;
            _time = 0f;
        }

        public void OnPointerUp(PointerEventData eventData) => Stop();

        public void OnPointerExit(PointerEventData eventData) => Stop();

        private void OnDisable() => Stop();

        private void Stop()
        {
            // Skips idle exits and releases, so listeners get no repeated zero.
            if (!_held && _time == 0f) return;
            _held = false;
            _time = 0f;
            Progress?.Invoke(0f);
        }

        private void Update()
        {
            if (!_held) return;

            if (!Armed)
            {
                Stop();
                return;
            }

            // Unscaled time keeps filling while the game is paused at time scale zero.
            _time += Time.unscaledDeltaTime;
            if (_time < Seconds)
            {
                Progress?.Invoke(_time / Seconds);
                return;
            }

            // Clearing state first makes Done fire once and leaves the bar empty.
            _held = false;
            _time = 0f;
            Progress?.Invoke(0f);
            Done?.Invoke();
        }
    }
}
