// Stand-in for Unity's JsonUtility and ScreenCapture: not the real engine. JsonUtility writes and reads an object's
// public fields (not its properties), as Unity does, through System.Text.Json; a screenshot is a blank image of the
// screen's size, since nothing is drawn.
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        private static readonly JsonSerializerOptions Compact = Options(false);
        private static readonly JsonSerializerOptions Pretty = Options(true);

        private static JsonSerializerOptions Options(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(info =>
            {
                if (info.Kind != JsonTypeInfoKind.Object)
                {
                    return;
                }
                for (var i = info.Properties.Count - 1; i >= 0; i--)
                {
                    if (!(info.Properties[i].AttributeProvider is FieldInfo))
                    {
                        info.Properties.RemoveAt(i);
                    }
                }
            });
            // Every public field is written, even one marked [NonSerialized], and no private field
            // is; Unity's JsonUtility leaves out [NonSerialized] fields and also writes private
            // fields marked [SerializeField].
            return new JsonSerializerOptions { IncludeFields = true, WriteIndented = indented, TypeInfoResolver = resolver };
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) => obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return JsonSerializer.Deserialize(json, type, Compact);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    public static partial class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        public static void CaptureScreenshot(string filename, int superSize)
        {
            var shot = new Texture2D(Screen.width * Math.Max(1, superSize), Screen.height * Math.Max(1, superSize), TextureFormat.RGB24, false);
            File.WriteAllBytes(filename, shot.EncodeToPNG());
        }
    }
}
