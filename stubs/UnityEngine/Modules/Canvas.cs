// Stand-in for Unity's UI-side engine types (Canvas, CanvasGroup, RenderMode, RectOffset, GUIUtility): not the real
// engine. They hold their values; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        // Raised once a frame after LateUpdate, where Unity would lay out and draw its canvases.
        public static event WillRenderCanvases willRenderCanvases;

        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        public float referencePixelsPerUnit { get; set; } = 100f;

        internal static void SendWillRenderCanvases() => willRenderCanvases?.Invoke();

        private void Awake()
        {
            EventSystems.UIBehaviour.RectTransformOf(this);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    [Serializable]
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }
    }

    public class GUIUtility
    {
        // The clipboard of this process.
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }
}
