// Stand-in for Unity's assets (Texture, Texture2D, RenderTexture, Sprite, Font, Material, Shader,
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

        public int anisoLevel { get; set; } = 1;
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

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Reinitialize(width, height, textureFormat, mipChain);
        }

        public TextureFormat format { get; private set; }

        public int mipmapCount { get; private set; } = 1;

        public bool isReadable => true;

        public static Texture2D whiteTexture => Filled(Color.white);

        public static Texture2D blackTexture => Filled(Color.black);

        private static Texture2D Filled(Color color)
        {
            var t = new Texture2D(4, 4);
            t.SetPixels(Enumerable.Repeat(color, 16).ToArray());
            return t;
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mipmapCount > 1);

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            mipmapCount = hasMipMap ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            pixels = new Color32[Math.Max(0, width * height)];
            return true;
        }

        public bool Resize(int width, int height) => Reinitialize(width, height);

        public Color GetPixel(int x, int y)
        {
            return pixels.Length == 0 ? Color.clear : (Color)pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (var j = 0; j < blockHeight; j++)
            {
                for (var i = 0; i < blockWidth; i++)
                {
                    block[j * blockWidth + i] = pixels[(y + j) * width + x + i];
                }
            }
            return block;
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            CheckSize(colors.Length);
            for (var i = 0; i < pixels.Length; i++)
            {
                pixels[i] = colors[i];
            }
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (var j = 0; j < blockHeight; j++)
            {
                for (var i = 0; i < blockWidth; i++)
                {
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
                }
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

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        // Copies from the active render texture; nothing is rendered, so what is read is the render texture's pixels.
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
            {
                for (var x = 0; x < (int)source.width; x++)
                {
                    SetPixel(destX + x, destY + y, from != null ? from.GetPixel((int)source.x + x, (int)source.y + y) : Color.black);
                }
            }
        }

        internal Color32[] RawPixels => pixels;

        internal void SetRaw(int width, int height, Color32[] data)
        {
            this.width = width;
            this.height = height;
            pixels = data;
        }
    }

    public partial class RenderTexture : Texture
    {
        [NonSerialized]
        private readonly Color32[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        internal Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? pixels[y * width + x] : Color.black;

        public void Release()
        {
        }

        public bool Create() => true;
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }

    public sealed partial class Sprite : Object
    {
        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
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
                border = border,
                name = string.Empty
            };
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Rect textureRect => rect;

        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }

        public Vector4 border { get; private set; }

        public bool packed => false;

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

        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };

        public Vector2[] uv
        {
            get
            {
                var w = texture != null && texture.width > 0 ? texture.width : 1f;
                var h = texture != null && texture.height > 0 ? texture.height : 1f;
                return new[] { new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMin / h) };
            }
        }

        // A blank placeholder for art that the stand-in does not have.
        public static Sprite Blank(string name)
        {
            var sprite = Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name ?? string.Empty;
            return sprite;
        }
    }

    public partial class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public int fontSize { get; set; } = 16;

        public bool dynamic => true;

        public Material material { get; set; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };

        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };
    }

    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        private Shader()
        {
        }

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

        public bool isSupported => true;
    }

    // Named shader properties held as values, as a material or a property block holds them.
    public partial class MaterialPropertyBlock
    {
        [NonSerialized]
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public bool isEmpty => values.Count == 0;

        public void Clear() => values.Clear();

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;

        public void SetFloat(int nameID, float value) => values[nameID] = value;

        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = (float)value;

        public void SetInt(int nameID, int value) => values[nameID] = (float)value;

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;

        public void SetColor(int nameID, Color value) => values[nameID] = value;

        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;

        public void SetTexture(int nameID, Texture value) => values[nameID] = value;

        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? c : Color.clear;

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    }

    public partial class Material : Object
    {
        [NonSerialized]
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var pair in source.values)
            {
                values[pair.Key] = pair.Value;
            }
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => values.ContainsKey(Shader.PropertyToID(name));

        public bool HasProperty(int nameID) => values.ContainsKey(nameID);

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;

        public void SetFloat(int nameID, float value) => values[nameID] = value;

        public void SetInt(string name, int value) => values[Shader.PropertyToID(name)] = (float)value;

        public void SetInt(int nameID, int value) => values[nameID] = (float)value;

        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;

        public void SetColor(int nameID, Color value) => values[nameID] = value;

        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;

        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID) => values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;

        public int GetInt(string name) => (int)GetFloat(name);

        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => values.TryGetValue(nameID, out var v) && v is Color c ? c : Color.white;

        public Texture GetTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => values[Shader.PropertyToID("keyword:" + keyword)] = true;

        public void DisableKeyword(string keyword) => values.Remove(Shader.PropertyToID("keyword:" + keyword));

        public bool IsKeywordEnabled(string keyword) => values.ContainsKey(Shader.PropertyToID("keyword:" + keyword));
    }

    public sealed partial class AudioClip : Object
    {
        [NonSerialized]
        private float[] data;

        private AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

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

        public bool GetData(float[] data, int offsetSamples)
        {
            var start = offsetSamples * channels;
            var count = Math.Min(data.Length, this.data.Length - start);
            if (count <= 0)
            {
                return false;
            }
            Array.Copy(this.data, start, data, 0, count);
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

        public int length => m_Keys.Length;

        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            m_Keys = m_Keys.Concat(new[] { key }).OrderBy(k => k.time).ToArray();
            return Array.IndexOf(m_Keys, key);
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            var tangent = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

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

        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.FindAll(type).ToArray();

        public static AsyncOperation UnloadUnusedAssets()
        {
            var operation = new AsyncOperation();
            operation.Finish();
            return operation;
        }
    }
}
