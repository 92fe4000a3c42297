using UnityEngine;
using UnityEngine.EventSystems;

namespace DamageInsight.UI
{
    /// <summary>
    /// Fires Done once the left pointer button has been held on this element for
    /// Seconds while Armed is on, reporting progress on the way. Releasing,
    /// leaving the element or disabling it resets the hold.
    /// </summary>
    public sealed class HoldToReveal : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        /// <summary>
        /// Duration in unscaled seconds; a value of zero or less completes the hold on the first
        /// frame it is held.
        /// </summary>
        public float Seconds = 4f;

        public System.Action<float> Progress;
        public System.Action Done;

        public bool Armed;

        private bool _held;
        private float _time;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!Armed || eventData.button != PointerEventData.InputButton.Left)
                return;

            _held = true;
            _time = 0f;
        }

        public void OnPointerUp(PointerEventData eventData) { Stop(); }
        public void OnPointerExit(PointerEventData eventData) { Stop(); }
        private void OnDisable() { Stop(); }

        private void Stop()
        {
            // Nothing in progress: returning here keeps repeated up, exit or disable events from
            // re-sending a zero progress.
            if (!_held && _time == 0f)
                return;

            _held = false;
            _time = 0f;
            Progress?.Invoke(0f);
        }

        private void Update()
        {
            if (!_held)
                return;

            // Disarming mid-hold cancels it, reporting zero progress as a release would.
            if (!Armed)
            {
                Stop();
                return;
            }

            // Unscaled time, so the hold still advances while the game's time scale is zero.
            _time += Time.unscaledDeltaTime;

            if (_time < Seconds)
            {
                // With Seconds 4, a hold of 1 s reports 0.25.
                Progress?.Invoke(_time / Seconds);
                return;
            }

            // State is cleared before Done runs, so a handler that disables this object finds
            // nothing left for Stop to reset.
            _held = false;
            _time = 0f;
            Progress?.Invoke(0f);
            Done?.Invoke();
        }
    }
}
