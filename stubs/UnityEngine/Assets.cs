// Stand-in for Unity's assets (Texture, Texture2D, RenderTexture, Sprite, Material, Shader,
// MaterialPropertyBlock, AudioClip, AnimationCurve, Resources): not the real engine. They are data; nothing is
// drawn or played. Missing art is a blank placeholder.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        DXT1 = 10,
        DXT5 = 12,
        BGRA32 = 14
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed partial class Texture2D : Texture
    {
        [NonSerialized]
        private Color32[] pixels;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// linear and mipChain change nothing here: only one level of pixels is kept, with no
        /// mipmaps and no colour-space handling.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height, textureFormat, mipChain);
        }

        public TextureFormat format { get; private set; }

        internal void Reinitialize(int width, int height) => Reinitialize(width, height, format, false);

        private void Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            pixels = new Color32[Math.Max(0, width * height)];
        }

        private void Put(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            CheckSize(colors.Length);
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckSize(colors.Length);
            Array.Copy(colors, pixels, pixels.Length);
        }

        private void CheckSize(int length)
        {
            if (length < pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            }
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }

        /// <summary>
        /// Nothing is uploaded, and makeNoLongerReadable is ignored. GetPixels still works after
        /// Apply(…, true), where Unity would throw because the texture is no longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        // Copies from the active render texture; nothing is rendered, so what is read is the render texture's pixels.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        /// <summary>
        /// recalculateMipMaps is ignored. With no active render texture, this stub writes black
        /// rather than reading the screen as Unity does.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
            {
                for (var x = 0; x < (int)source.width; x++)
                {
                    Put(destX + x, destY + y, from != null ? from.GetPixel((int)source.x + x, (int)source.y + y) : Color.black);
                }
            }
        }

        internal Color32[] RawPixels => pixels;
    }

    public partial class RenderTexture : Texture
    {
        [NonSerialized]
        private readonly Color32[] pixels;

        /// <summary>
        /// depth is ignored, and nothing ever draws into these pixels. ReadPixels from this texture
        /// gives the default Color32 with every channel 0, and black outside its bounds.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        internal Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? pixels[y * width + x] : Color.black;
    }

    public sealed partial class Sprite : Object
    {
        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                // The pivot is given as a share of the rect; the sprite keeps it in pixels.
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                name = string.Empty
            };
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        // The mesh of a full-rect sprite: its four corners in local units.
        public Vector2[] vertices
        {
            get
            {
                var b = bounds;
                return new[] { new Vector2(b.min.x, b.min.y), new Vector2(b.min.x, b.max.y), new Vector2(b.max.x, b.max.y), new Vector2(b.max.x, b.min.y) };
            }
        }

    }

    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        /// <summary>
        /// Any name gives a shader here, made on first use, never null. Unity returns null when no
        /// shader of that name is found.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var shader) || !shader)
            {
                shader = new Shader { name = name };
                shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id))
                {
                    id = ids.Count + 1;
                    ids[name] = id;
                }
                return id;
            }
        }
    }

    // Named shader properties held as values, as a property block holds them.
    public partial class MaterialPropertyBlock
    {
        [NonSerialized]
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() => values.Clear();

        public void SetFloat(int nameID, float value) => values[nameID] = value;

        public void SetColor(int nameID, Color value) => values[nameID] = value;

        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
    }

    // A material holds its shader and the properties set on it (the game's stand-in sets the ones its shader has).
    public partial class Material : Object
    {
        [NonSerialized]
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Shader shader { get; set; }

        /// <summary>
        /// True only after a SetFloat for that name on this material. Unity answers from the
        /// properties the shader declares.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));

        public bool HasProperty(int nameID) => values.ContainsKey(nameID);

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;

        public void SetFloat(int nameID, float value) => values[nameID] = value;
    }

    public sealed partial class AudioClip : Object
    {
        [NonSerialized]
        private float[] data;

        private AudioClip()
        {
        }

        /// <summary>
        /// stream is ignored; every clip holds all its samples in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public bool SetData(float[] data, int offsetSamples)
        {
            var start = offsetSamples * channels;
            var count = Math.Min(data.Length, this.data.Length - start);
            if (count <= 0)
            {
                return false;
            }
            Array.Copy(data, 0, this.data, start, count);
            return true;
        }
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
            : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    // A curve of keys evaluated as cubic Hermite segments between the keys, held flat before the first and after the last.
    [Serializable]
    public partial class AnimationCurve
    {
        private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = (keys ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray();
        }

        public AnimationCurve()
            : this(Array.Empty<Keyframe>())
        {
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray();
        }

        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0)
            {
                return 0f;
            }
            if (time <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }
            var last = m_Keys[m_Keys.Length - 1];
            if (time >= last.time)
            {
                return last.value;
            }
            var i = 0;
            while (m_Keys[i + 1].time < time)
            {
                i++;
            }
            var a = m_Keys[i];
            var b = m_Keys[i + 1];
            var dt = b.time - a.time;
            if (dt <= 0f)
            {
                return b.value;
            }
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }
            var t = (time - a.time) / dt;
            var t2 = t * t;
            var t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }

    public static partial class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll(typeof(T)).Cast<T>().ToArray();

    }
}
