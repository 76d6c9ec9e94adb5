// Stand-in for the Unity engine (UnityEngine, .AI, .Rendering, .Audio), which no registry serves: only
// the members that the plug-in, the example and the tests call, working on the scene that they build.
// Time.RunFrame plays one frame of the engine's loop.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        public string name;
        public int GetInstanceID() => _id;
        // The object goes at the end of the frame in which t seconds have passed.
        public static void Destroy(Object obj, float t = 0f) => Time.Doomed.Add((Time.time + t, obj));
    }

    public class GameObject : Object
    {
        /// <summary>Stand-in only: the live objects of the scene, in the order they were made.</summary>
        public static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        // Awake runs as the component is added, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            Components.Add(c);
            // Only Awake is called when a component is added: Start and OnEnable, which Unity
            // calls before the first Update, never run here.
            if (c is MonoBehaviour) Time.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        /// <summary>
        /// Setting a parent links nothing here: children don't move when their parent moves, unlike
        /// Unity.
        /// </summary>
        public Transform parent;
        // Positions are kept in world space, so the position stays as it is either way.
        public void SetParent(Transform p, bool worldPositionStays) => parent = p;
    }

    public static class Time
    {
        internal static readonly List<(float due, Object obj)> Doomed = new List<(float, Object)>();
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>
        /// Stand-in only: one frame. Advances the clocks, calls Update on every component of the
        /// scene that has one, then destroys what is due.
        /// </summary>
        public static void RunFrame(float dt)
        {
            time += dt;
            unscaledTime += dt;
            deltaTime = dt;
            foreach (MonoBehaviour b in GameObject.Scene.ToList().SelectMany(g => g.Components.OfType<MonoBehaviour>().ToList()))
                Call(b, "Update");
            foreach (var d in Doomed.Where(d => d.due <= time).ToList())
            {
                Doomed.Remove(d);
                // Only this object leaves the scene: objects parented to it stay, whereas Unity
                // destroys the children along with the parent.
                if (d.obj is GameObject g) GameObject.Scene.Remove(g);
                else if (d.obj is Component c) c.gameObject.Components.Remove(c);
            }
        }

        internal static void Call(object target, string method) => target.GetType()
            .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(target, null);
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("[Warning:  Unity] " + message);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        /// <summary>
        /// Any index other than 0 or 1 gives z here; Unity throws for an index outside 0 to 2.
        /// </summary>
        public float this[int i] => i == 0 ? x : i == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Quaternion
    {
        // Kept as given: nothing here turns or draws the object.
        public Vector3 eulerAngles;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();
        // The upper bound is left out for whole numbers, as in the engine.
        public static int Range(int min, int max) => Rng.Next(min, max);
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = Rng.NextDouble() * 2.0 * Math.PI, r = Math.Sqrt(Rng.NextDouble());
                return new Vector2((float)(r * Math.Cos(angle)), (float)(r * Math.Sin(angle)));
            }
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public TextureFormat format;
        public bool mipChain;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format; this.mipChain = mipChain;
        }
    }

    public static class ImageConversion
    {
        // Takes the size from the PNG header; the pixels are not decoded, as nothing draws them.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG is recognised, so JPEG data, which Unity also loads, gives false here.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// A new shader is always returned, even for a name that matches no shader; Unity returns
        /// null in that case.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color;
        public int renderQueue;
        public readonly Dictionary<string, float> Values = new Dictionary<string, float>();
        public readonly List<string> Keywords = new List<string>();
        public Material(Shader shader) { this.shader = shader; }
        public void SetFloat(string key, float value) => Values[key] = value;
        public void SetInt(string key, int value) => Values[key] = value;
        public void EnableKeyword(string keyword) => Keywords.Add(keyword);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        // Nothing here culls or draws, so there are no bounds to keep.
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class MeshRenderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }

    public class Collider : Component { }

    /// <summary>An axis-aligned box around its transform's position plus center.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center, size;
        internal Vector3 Min => transform.position + center - size * 0.5f;
        internal Vector3 Max => transform.position + center + size * 0.5f;
    }

    public struct RaycastHit { public Vector3 point, normal; }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        public const int AllLayers = -1;

        internal static IEnumerable<BoxCollider> Boxes() =>
            GameObject.Scene.SelectMany(g => g.Components.OfType<BoxCollider>());

        // The nearest box that the ray enters within maxDistance (slab test); the normal is that
        // of the face it enters through.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask and queryTriggerInteraction are ignored here. The direction is also not
            // normalised, so maxDistance counts multiples of the direction's length, whereas Unity
            // measures it in world units.
            hit = default;
            float best = float.MaxValue;
            foreach (BoxCollider box in Boxes())
            {
                Vector3 min = box.Min, max = box.Max;
                float enter = 0f, exit = maxDistance;
                int axis = -1;
                for (int a = 0; a < 3 && enter <= exit; a++)
                {
                    float o = origin[a], d = direction[a], lo = min[a], hi = max[a];
                    if (d == 0f) { if (o < lo || o > hi) exit = -1f; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    if (t1 > t2) { float t = t1; t1 = t2; t2 = t; }
                    if (t1 > enter) { enter = t1; axis = a; }
                    exit = Math.Min(exit, t2);
                }
                if (axis < 0 || enter > exit || enter >= best) continue;
                best = enter;
                float[] n = new float[3];
                n[axis] = -Math.Sign(direction[axis]);
                hit = new RaycastHit { point = origin + direction * enter, normal = new Vector3(n[0], n[1], n[2]) };
            }
            return best < float.MaxValue;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        public float[] samples;
        public int channels, frequency;
        public float length => samples.Length / (float)channels / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public void SetData(float[] data, int offsetSamples) =>
            Array.Copy(data, 0, samples, offsetSamples * channels, data.Length);
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, reverbZoneMix = 1f;
        public float minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying;

        public void Play()
        {
            // isPlaying stays true here until Stop, even after the clip's length has passed; in
            // Unity it turns false when the clip ends.
            isPlaying = true;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "[Audio] {0} plays {1} at {2}, volume {3:0.##}, range {4:0.##} m, group {5}", gameObject.name,
                clip.name, transform.position, volume, maxDistance, outputAudioMixerGroup?.name ?? "none"));
        }

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The walkable surface is the top face of each box collider: the nearest point on one
        // within maxDistance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is ignored here, unlike Unity.
            hit = default;
            float best = maxDistance * maxDistance;
            bool found = false;
            foreach (BoxCollider box in Physics.Boxes())
            {
                Vector3 min = box.Min, max = box.Max;
                Vector3 p = new Vector3(Math.Min(Math.Max(sourcePosition.x, min.x), max.x), max.y,
                    Math.Min(Math.Max(sourcePosition.z, min.z), max.z));
                float d = (p - sourcePosition).sqrMagnitude;
                if (d > best) continue;
                best = d;
                hit.position = p;
                found = true;
            }
            return found;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { Zero, One }
    public enum RenderQueue { AlphaTest = 2450 }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
