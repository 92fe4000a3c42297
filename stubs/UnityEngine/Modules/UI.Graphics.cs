// Stand-in for Unity's UI graphics (UnityEngine.UI: Graphic, Image, RawImage, Outline, masks): not the real engine.
// Each component holds the values set on it; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => RectTransformOf(this);
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360
        }

        public enum Origin360
        {
            Bottom,
            Right,
            Top,
            Left
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; } = Type.Simple;

        public bool preserveAspect { get; set; }

        public bool useSpriteMesh { get; set; }

        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;

        public int fillOrigin { get; set; }

        public bool fillClockwise { get; set; } = true;

        public float fillAmount
        {
            get => fill;
            set => fill = Mathf.Clamp01(value);
        }

        private float fill = 1f;

        // The rectangle takes the sprite's size in pixels.
        public void SetNativeSize()
        {
            if (sprite != null)
            {
                // Unity also divides by the sprite's pixels per unit and sets anchorMax to
                // anchorMin. Here the size is the sprite rect alone.
                rectTransform.sizeDelta = new Vector2(sprite.rect.width, sprite.rect.height);
            }
        }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    [RequireComponent(typeof(RectTransform))]
    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }
}
