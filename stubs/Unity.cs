// Stand-in for the Unity engine: a plain object model with only the members that the plug-in
// and the other stand-ins use. Nothing is drawn or heard; whoever runs the frames sets Time and
// calls each Update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum AudioType { OGGVORBIS = 14 }
    public enum QueryTriggerInteraction { Ignore = 1, Collide }

    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        public string name;
        public HideFlags hideFlags;

        internal static void Register(Object o) { lock (live) live.Add(o); }
        /// <summary>
        /// Nothing is ever removed from the list, so a search finds every component ever added;
        /// Unity's FindObjectsOfType leaves out destroyed and inactive objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object { lock (live) return live.OfType<T>().ToArray(); }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;

        public GameObject(string name) { this.name = name; transform = Attach(new Transform()); }

        /// <summary>
        /// Only Awake is run; Unity also calls OnEnable as the component is added and Start before
        /// its first Update, and this stub never calls either.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = Attach(new T());
            // The engine runs Awake as the component is added.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            Register(c);
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
    }

    // Positions only: no rotation or scale, and forward is set directly.
    public class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 forward = new Vector3(0f, 0f, 1f);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parent = p;
            if (worldPositionStays) position = world;
        }
    }

    public class MonoBehaviour : Component
    {
        // Runs the coroutine through at once: what it waits for is already done here.
        public void StartCoroutine(IEnumerator routine) { while (routine.MoveNext()) { } }
    }

    public class Camera : Component { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));
        /// <summary>
        /// A zero vector gives NaN components here, where Unity's normalized returns the zero
        /// vector.
        /// </summary>
        public Vector3 normalized => this * (1f / magnitude);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }

        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public static class Application
    {
        public static string temporaryCachePath => Path.GetTempPath();
    }

    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    // A table of the shader's properties: the ones set on it are the ones it has.
    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string name) => properties.ContainsKey(name);
        private T Get<T>(string name) => properties.TryGetValue(name, out object v) && v is T t ? t : default;
        public Color GetColor(string name) => Get<Color>(name);
        public void SetColor(string name, Color value) { properties[name] = value; }
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetTexture(string name, Texture value) { properties[name] = value; }
        public float GetFloat(string name) => Get<float>(name);
        public void SetFloat(string name, float value) { properties[name] = value; }
        public string[] GetTexturePropertyNames() => properties.Where(p => p.Value is Texture).Select(p => p.Key).ToArray();
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "UnityWhite" };
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        /// <summary>
        /// time stays where it was set while a clip plays, unlike Unity, where it follows the
        /// playback position; only isPlaying changes as Time.time moves on.
        /// </summary>
        public float volume = 1f, pitch = 1f, time, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public bool playOnAwake = true, loop;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        private float endsAt = float.NegativeInfinity;

        // Plays from time at pitch, so it stops once the rest of the clip has run at that speed.
        public void Play() { endsAt = clip == null ? float.NegativeInfinity : Time.time + (clip.length - time) / pitch; }
        public void Stop() { endsAt = float.NegativeInfinity; }
        public bool isPlaying => Time.time < endsAt;
    }

    // Colliders are spheres of their radius around their transform.
    public class Collider : Component
    {
        public float radius = 0.5f;
        public bool isTrigger;
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        // A collider that holds the ray's origin is not hit; the hits come in no set order.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                Vector3 to = c.transform.position - ray.origin;
                float along = Vector3.Dot(to, ray.direction);
                float away2 = Vector3.Dot(to, to);
                float aside2 = away2 - along * along;
                float r2 = c.radius * c.radius;
                if (away2 <= r2 || along < 0f || aside2 > r2) continue;
                float distance = along - (float)Math.Sqrt(r2 - aside2);
                if (distance <= maxDistance) hits.Add(new RaycastHit { collider = c, distance = distance });
            }
            return hits.ToArray();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    // Reads a local file at once; the operation that SendWebRequest gives back is already done.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success = 1, ConnectionError, DataProcessingError = 4 }
        private readonly string uri;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        internal UnityWebRequest(string uri) { this.uri = uri; }

        public object SendWebRequest()
        {
            string path = new Uri(uri).LocalPath;
            try
            {
                using (var reader = new NVorbis.VorbisReader(path))
                    clip = new AudioClip { name = Path.GetFileNameWithoutExtension(path), length = (float)reader.TotalTime.TotalSeconds };
                result = Result.Success;
            }
            catch (IOException e) { result = Result.ConnectionError; error = e.Message; }
            catch (Exception e) { result = Result.DataProcessingError; error = e.Message; }
            return null;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored: the file at the URI's local path is always opened as Ogg
        /// Vorbis.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
