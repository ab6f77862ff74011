// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio): only the members Run Awards calls.
// Objects, components, a transform hierarchy (scale and translation, no rotation), coroutines and real
// math. Nothing is drawn or heard: textures, sprites and clips only keep their data, and audio sources
// keep what they were told to play. Frames are run by UnityHost.PlayerLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        // Every live object, in creation order, for the Find calls.
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<Object> PendingDestroy = new List<Object>();

        internal bool Destroyed;
        private string _name = "";

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }

        // Only scene objects (game objects and their components) are found by FindObjectsOfType.
        internal virtual bool ActiveInScene => false;

        // There are no scenes here, so nothing is ever unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        // As in Unity, the object goes at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (!(obj is null) && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        internal static void FlushDestroyed()
        {
            foreach (Object o in PendingDestroy.ToArray()) o.DestroyNow();
            PendingDestroy.Clear();
        }

        internal virtual void DestroyNow()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().Where(o => o.ActiveInScene).ToArray();
        }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o == null);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    }

    public static class Resources
    {
        // Inactive objects and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in components)
                if (t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        internal override bool ActiveInScene => activeInHierarchy;

        /// <summary>
        /// Only a flag is set; unlike Unity, no OnEnable, OnDisable or delayed Awake follows.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake is sent here even when the object is inactive, unlike Unity, which holds it until
        /// the object first becomes active; Start and OnEnable are never sent.
        /// </summary>
        private Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake runs at once.
            c.SendMessage("Awake");
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            Components.Add(c);
        }

        // Also finds a component by an interface it implements.
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// No OnDestroy is sent, unlike Unity.
        /// </summary>
        internal override void DestroyNow()
        {
            if (Destroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyNow();
            transform.SetParent(null, false);
            foreach (Component c in Components) c.DestroyNow();
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        internal override bool ActiveInScene => gameObject.activeInHierarchy;

        // Calls a message method such as Awake or Update, of any visibility, declared here or on a base class.
        internal void SendMessage(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            // An exception thrown by the message propagates to the caller and ends the frame,
            // whereas Unity logs it and goes on with the other behaviours.
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: setting it sends no OnEnable or OnDisable, as Unity would.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool Done;

        internal Coroutine(IEnumerator routine)
        {
            _stack.Push(routine);
        }

        // Runs to the next plain yield: a yielded IEnumerator runs to its end first.
        internal void Step()
        {
            // Unity also honours yield instructions such as WaitForSeconds; here any yielded
            // object that is not an IEnumerator, null included, waits exactly one frame.
            while (!Done)
            {
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    Done = _stack.Count == 0;
                    continue;
                }
                if (top.Current is IEnumerator inner) { _stack.Push(inner); continue; }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Deactivating the object only pauses these, since the player loop skips them while it is
        /// inactive; Unity stops all of an object's coroutines when it is deactivated.
        /// </summary>
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        // Runs at once up to the first yield; PlayerLoop steps it once a frame after that.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even on an inactive object, where Unity refuses to start it and
            // logs an error.
            var c = new Coroutine(routine);
            Coroutines.Add(c);
            c.Step();
            if (c.Done) Coroutines.Remove(c);
            return c;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is null) return;
            routine.Done = true;
            Coroutines.Remove(routine);
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get; set; }
        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        // Local values are kept, as with worldPositionStays false, the only form Run Awards uses.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }

        private Vector3 lossyScale => parent is null ? localScale : Scale(parent.lossyScale, localScale);

        public Vector3 position => parent is null ? localPosition : parent.TransformPoint(localPosition);

        private Vector3 TransformPoint(Vector3 p) => position + Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position, s = lossyScale;
            return new Vector3(s.x == 0f ? 0f : d.x / s.x, s.y == 0f ? 0f : d.y / s.y, s.z == 0f ? 0f : d.z / s.z);
        }

        private static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition
        {
            // Taken straight from localPosition, ignoring anchors and pivot, unlike Unity, where
            // it is measured from the anchor reference point.
            get { return localPosition; }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        /// <summary>
        /// Stored as set; in Unity these are derived from anchors, size and position, and setting
        /// them moves the rectangle.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode { None, Return, Space, A, KeypadEnter, LeftShift, LeftControl }

    public static class Input
    {
        // The keys pressed for this frame; PlayerLoop fills it.
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// True only on the frame a key was pressed, like GetKeyDown, whereas Unity's GetKey stays
        /// true for every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Down.Contains(key);
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => Rng.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

        public static bool Approximately(float a, float b)
        {
            return Abs(b - a) < Max(1E-06f * Max(Abs(a), Abs(b)), float.Epsilon * 8f);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 LerpUnclamped(Vector2 a, Vector2 b, float t) => a + (b - a) * t;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class ColorUtility
    {
        // "#RRGGBB" or "#RRGGBBAA".
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Unity also accepts the short #RGB and #RGBA forms and named colours such as "red";
            // those fail here.
            if (htmlString == null || !htmlString.StartsWith("#")) return false;
            string hex = htmlString.Substring(1);
            if ((hex.Length != 6 && hex.Length != 8)
                || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (hex.Length == 6) v = v << 8 | 0xFF;
            color = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        // The pixels it was given, row by row from the bottom; kept readable so the host's part can check them.
        public Color32[] Pixels { get; private set; }

        public void SetPixels32(Color32[] colors) => Pixels = (Color32[])colors.Clone();

        // There is no GPU to upload to.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // Only the texture and border are kept; rect, pivot and pixels per unit are dropped,
            // while Unity's sprite exposes them.
            return new Sprite { texture = texture, border = border };
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        /// <summary>
        /// This counts every channel's samples, so a stereo clip reports twice the length Unity
        /// gives, since Unity counts samples per channel.
        /// </summary>
        public int samples => _data.Length;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples, Math.Min(data.Length, _data.Length - offsetSamples));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples, data, 0, Math.Min(data.Length, _data.Length - offsetSamples));
            return true;
        }
    }

    // Keeps what it was told to play; nothing is heard.
    public sealed class AudioSource : Behaviour
    {
        /// <summary>
        /// Never acted on: nothing plays on Awake, unlike Unity.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;
        public AudioClip clip { get; set; }
        public float time { get; set; }
        public bool isPlaying { get; private set; }

        // Every one-shot it was told to play, with its volume scale, the group and the volume in force.
        public readonly List<(AudioClip clip, float volumeScale, Audio.AudioMixerGroup group, float volume)> OneShots
            = new List<(AudioClip, float, Audio.AudioMixerGroup, float)>();

        /// <summary>
        /// Nothing ever ends playback, so isPlaying stays true until Stop, whereas Unity clears it
        /// when the clip finishes.
        /// </summary>
        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            OneShots.Add((clip, volumeScale, outputAudioMixerGroup, volume));
            isPlaying = true;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }
}
