// Stand-in for the Unity engine: objects, components and a frame loop that the host steps, with the
// audio, web request, texture, material, mesh and JSON members that the plug-in calls. Nothing is
// rendered, and no sound is decoded or played.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        private static int lastInstanceId;
        private int instanceId = ++lastInstanceId;

        public string name { get; set; }

        public int GetInstanceID() => instanceId;

        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.Copy();
            copy.instanceId = ++lastInstanceId;
            copy.name = original.name + "(Clone)";
            return copy;
        }

        protected virtual Object Copy() => (Object)MemberwiseClone();

        /// <summary>
        /// Nothing is freed here: the garbage collector takes the object once nothing holds it.
        /// </summary>
        public static void Destroy(Object obj)
        {
        }

        /// <summary>
        /// There are no scenes to unload, so every object already lives on.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(routine);
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Runs the component's Awake at once and its Start on the next frame, as Unity does.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            component.name = name;

            if (component is MonoBehaviour behaviour)
            {
                PlayerLoop.Call(behaviour, "Awake");
                PlayerLoop.Starting.Add(behaviour);
            }

            return component;
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator routine;
        private object waitingFor;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        internal bool Done { get; private set; }

        internal bool Ready => waitingFor is Coroutine coroutine ? coroutine.Done
            : !(waitingFor is AsyncOperation operation) || operation.isDone;

        internal void Step()
        {
            if (routine.MoveNext()) waitingFor = routine.Current;
            else Done = true;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; protected set; }
    }

    /// <summary>
    /// The frame loop that the host steps.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> Starting = new List<MonoBehaviour>();
        private static readonly List<Coroutine> running = new List<Coroutine>();

        /// <summary>
        /// Runs Start on the components added since the last frame, then steps each coroutine that
        /// was running before them and whose wait is over. Returns whether any coroutine still runs.
        /// </summary>
        public static bool RunFrame()
        {
            Time.time += 1f / 60f;
            List<Coroutine> stepping = running.ToList();
            List<MonoBehaviour> starting = Starting.ToList();
            Starting.Clear();

            foreach (MonoBehaviour behaviour in starting) Call(behaviour, "Start");

            foreach (Coroutine coroutine in stepping)
            {
                if (coroutine.Ready) coroutine.Step();
            }

            running.RemoveAll(coroutine => coroutine.Done);
            return running.Count > 0;
        }

        /// <summary>
        /// Runs the routine up to its first yield at once, as Unity does.
        /// </summary>
        internal static Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            coroutine.Step();
            if (!coroutine.Done) running.Add(coroutine);
            return coroutine;
        }

        internal static void Call(MonoBehaviour behaviour, string methodName)
        {
            MethodInfo method = behaviour.GetType().GetMethod(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(behaviour, null);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 Lerp(Vector2 a, Vector2 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
        }
    }

    public enum AudioType
    {
        UNKNOWN,
        MPEG,
        OGGVORBIS,
        WAV
    }

    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Component
    {
        /// <summary>
        /// The clip that PlayOneShot played last.
        /// </summary>
        public AudioClip LastPlayed { get; private set; }

        public void PlayOneShot(AudioClip clip)
        {
            LastPlayed = clip;
            Console.WriteLine("[Audio] " + name + " plays " + (clip == null ? "no clip" : clip.name));
        }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public enum FilterMode
    {
        Bilinear
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// RGBA bytes, rows from the bottom of the image up, as Unity keeps them.
        /// </summary>
        private byte[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
        }

        public int width { get; private set; }
        public int height { get; private set; }

        /// <summary>
        /// Decodes a PNG or JPEG and takes its size; returns false for data that does not decode.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            ImageResult image;

            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            width = image.Width;
            height = image.Height;
            pixels = new byte[width * height * 4];
            int rowLength = width * 4;

            for (int row = 0; row < height; row++)
            {
                Array.Copy(image.Data, row * rowLength, pixels, (height - 1 - row) * rowLength, rowLength);
            }

            return true;
        }

        /// <summary>
        /// The pixels are only kept on the CPU, so there is nothing to upload.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        /// <summary>
        /// Filters between the four pixels nearest to (u, v), clamped at the edges.
        /// </summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f;
            float y = v * height - 0.5f;
            int left = (int)Math.Floor(x);
            int bottom = (int)Math.Floor(y);
            float across = x - left;
            float up = y - bottom;
            Color below = Lerp(GetPixel(left, bottom), GetPixel(left + 1, bottom), across);
            Color above = Lerp(GetPixel(left, bottom + 1), GetPixel(left + 1, bottom + 1), across);
            return Lerp(below, above, up);
        }

        private Color GetPixel(int x, int y)
        {
            int index = (Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)) * 4;
            return new Color(pixels[index] / 255f, pixels[index + 1] / 255f, pixels[index + 2] / 255f, pixels[index + 3] / 255f);
        }

        private static Color Lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    /// <summary>
    /// Knows the property names of its shader and keeps the values and keywords set on it.
    /// </summary>
    public class Material : Object
    {
        private readonly HashSet<string> propertyNames;
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private HashSet<string> keywords = new HashSet<string>();

        public Material(string name, params string[] propertyNames)
        {
            this.name = name;
            this.propertyNames = new HashSet<string>(propertyNames);
        }

        public Texture mainTexture { get; set; }

        public bool HasProperty(string name) => propertyNames.Contains(name);

        public void SetTexture(string name, Texture value) => values[name] = value;

        public void SetFloat(string name, float value) => values[name] = value;

        public void SetColor(string name, Color value) => values[name] = value;

        public Texture GetTexture(string name) => Get<Texture>(name);

        public float GetFloat(string name) => Get<float>(name);

        public Color GetColor(string name) => Get<Color>(name);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        protected override Object Copy()
        {
            Material copy = (Material)base.Copy();
            copy.values = new Dictionary<string, object>(values);
            copy.keywords = new HashSet<string>(keywords);
            return copy;
        }

        private T Get<T>(string name) => values.TryGetValue(name, out object value) ? (T)value : default(T);
    }

    /// <summary>
    /// Keeps UVs and the triangle index list of each submesh; no vertex positions are kept.
    /// </summary>
    public sealed class Mesh : Object
    {
        private List<List<int>> subMeshes = new List<List<int>>();

        public Vector2[] uv { get; set; }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) subMeshes.Add(new List<int>());
                subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => subMeshes[submesh].ToArray();

        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Count;

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds)
        {
            subMeshes[submesh] = new List<int>(triangles);
        }

        /// <summary>
        /// Without vertex positions there are no bounds to compute.
        /// </summary>
        public void RecalculateBounds()
        {
        }

        protected override Object Copy()
        {
            Mesh copy = (Mesh)base.Copy();
            copy.subMeshes = subMeshes.Select(triangles => new List<int>(triangles)).ToList();
            copy.uv = (Vector2[])uv?.Clone();
            return copy;
        }
    }

    public sealed class SkinnedMeshRenderer : Component
    {
        public Mesh sharedMesh { get; set; }
        public Material[] sharedMaterials { get; set; }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Fills the public fields named in the text, matched as written; fields that the text
        /// leaves out keep their initial values. Text that does not parse throws.
        /// </summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// The plug-in imports this namespace but calls nothing in it.
    /// </summary>
    public static class SceneManager
    {
    }
}

namespace UnityEngine.Networking
{
    /// <summary>
    /// Reads the file that a file URI names; no audio is decoded.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            Success,
            ConnectionError,
            DataProcessingError
        }

        private readonly string uri;

        internal UnityWebRequest(string uri)
        {
            this.uri = uri;
        }

        public Result result { get; private set; }

        internal AudioClip Clip { get; private set; }

        /// <summary>
        /// Succeeds with a new clip when the file can be read and is not empty.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                bool empty = File.ReadAllBytes(new Uri(uri).LocalPath).Length == 0;
                result = empty ? Result.DataProcessingError : Result.Success;
                Clip = empty ? null : new AudioClip();
            }
            catch (IOException)
            {
                result = Result.ConnectionError;
            }

            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
            isDone = true;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.Clip;
    }
}
