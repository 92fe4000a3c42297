// Stand-in for Unity's renderers, camera, animator and audio listener (Renderer, SpriteRenderer, Camera, Animator,
// RuntimeAnimatorController, AnimationClip, AudioListener): not the real engine. They hold their values; nothing is
// drawn, animated or played.
using System;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        [NonSerialized]
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null)
            {
                foreach (var pair in block.values)
                {
                    properties.values[pair.Key] = pair.Value;
                }
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                block = null;
                return;
            }
            block = new MaterialPropertyBlock();
            foreach (var pair in properties.values)
            {
                block.values[pair.Key] = pair.Value;
            }
        }
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;
    }

    public partial class Camera : Behaviour
    {
        // The first enabled camera of the active objects (the game has one).
        public static Camera main
        {
            get
            {
                foreach (var camera in Object.FindObjectsOfType<Camera>())
                {
                    if (camera.enabled)
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public float orthographicSize { get; set; } = 5f;

        public RenderTexture targetTexture { get; set; }

        // An orthographic camera looking down z: the view is orthographicSize tall around the camera's position.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var width = targetTexture != null ? targetTexture.width : Screen.width;
            var height = targetTexture != null ? targetTexture.height : Screen.height;
            var unitsToPixels = height / (2f * orthographicSize);
            var local = position - transform.position;
            return new Vector3(width / 2f + local.x * unitsToPixels, height / 2f + local.y * unitsToPixels, local.z);
        }
    }

    public partial class RuntimeAnimatorController : Object
    {
    }

    public partial class AnimationClip : Object
    {
    }

    public partial class Animator : Behaviour
    {
        // The state last asked for by Play.
        public string currentState { get; private set; }

        public void Play(string stateName) => currentState = stateName;
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}
