// Stand-in for Unity's renderers, camera, animator and audio (Renderer, SpriteRenderer, Camera, Animator,
// RuntimeAnimatorController, AnimationClip, AudioSource, AudioListener): not the real engine. They hold their values;
// nothing is drawn, animated or played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        [NonSerialized]
        private MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;

        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial { get; set; }

        public Material material
        {
            get
            {
                // As in Unity, reading material gives this renderer its own copy of the shared one.
                if (sharedMaterial != null && !ownMaterial)
                {
                    sharedMaterial = new Material(sharedMaterial);
                    ownMaterial = true;
                }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                ownMaterial = false;
            }
        }

        [NonSerialized]
        private bool ownMaterial;

        public int sortingLayerID { get; set; }

        public string sortingLayerName { get; set; } = "Default";

        public int sortingOrder { get; set; }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public bool HasPropertyBlock() => block != null && !block.isEmpty;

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

    public enum SpriteDrawMode
    {
        Simple,
        Sliced,
        Tiled
    }

    public partial class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        public bool flipY { get; set; }

        public SpriteDrawMode drawMode { get; set; }

        public Vector2 size { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null)
                {
                    return base.bounds;
                }
                var local = sprite.bounds;
                var scale = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(local.center, scale), Vector3.Scale(local.size, new Vector3(Math.Abs(scale.x), Math.Abs(scale.y), 1f)));
            }
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        Depth = 3,
        Nothing = 4
    }

    public partial class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var camera in Object.FindObjectsOfType<Camera>())
                {
                    if (camera.enabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public bool orthographic { get; set; } = true;

        public float orthographicSize { get; set; } = 5f;

        public float fieldOfView { get; set; } = 60f;

        public Color backgroundColor { get; set; } = Color.black;

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Color;

        public int cullingMask { get; set; } = -1;

        public float depth { get; set; }

        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;

        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // Nothing is drawn; a render leaves the target texture as it is.
        public void Render()
        {
        }

        // An orthographic camera looking down z: the view is orthographicSize tall around the camera's position.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var unitsToPixels = pixelHeight / (2f * orthographicSize);
            var local = position - transform.position;
            return new Vector3(pixelWidth / 2f + local.x * unitsToPixels, pixelHeight / 2f + local.y * unitsToPixels, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var pixelsToUnits = 2f * orthographicSize / pixelHeight;
            var c = transform.position;
            return new Vector3(c.x + (position.x - pixelWidth / 2f) * pixelsToUnits, c.y + (position.y - pixelHeight / 2f) * pixelsToUnits, c.z + position.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var screen = WorldToScreenPoint(position);
            return new Vector3(screen.x / pixelWidth, screen.y / pixelHeight, screen.z);
        }
    }

    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public partial class AnimationClip : Object
    {
        public float length { get; set; }

        public float frameRate { get; set; } = 60f;
    }

    public partial class Animator : Behaviour
    {
        [NonSerialized]
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public float speed { get; set; } = 1f;

        // The state last asked for by Play.
        public string currentState { get; private set; }

        public void Play(string stateName) => Play(stateName, -1, 0f);

        public void Play(string stateName, int layer) => Play(stateName, layer, 0f);

        public void Play(string stateName, int layer, float normalizedTime) => currentState = stateName;

        public void SetBool(string name, bool value) => parameters[name] = value;

        public void SetFloat(string name, float value) => parameters[name] = value;

        public void SetInteger(string name, int value) => parameters[name] = value;

        public void SetTrigger(string name) => parameters[name] = true;

        public void ResetTrigger(string name) => parameters.Remove(name);

        public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v is bool b && b;

        public float GetFloat(string name) => parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;

        public int GetInteger(string name) => parameters.TryGetValue(name, out var v) && v is int i ? i : 0;
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool mute { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;

        public void Pause() => isPlaying = false;

        public void PlayOneShot(AudioClip clip)
        {
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }
    }

    public partial class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        public static bool pause { get; set; }
    }
}
