// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking, UnityEngine.SceneManagement),
// which no registry serves. Objects, components and their message methods (Awake, FixedUpdate,
// Update, OnDestroy), time, a little math and physics, and one stand-in-only entry, EngineLoop.Run,
// that runs the engine's loop frame by frame for a span of real time. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        internal bool destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value; }
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed;
            bool bNull = (object)b == null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return RuntimeHelpers.GetHashCode(this);
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        /// <summary>
        /// Destruction happens at once here, with OnDestroy sent before this returns, and no
        /// OnDisable is sent. Unity delays the actual destruction until after the current Update
        /// loop. A Transform is only marked destroyed and stays on its object, where Unity refuses
        /// to destroy a Transform.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component c && !(c is Transform))
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
                if (c is MonoBehaviour mb && mb.awoken) EngineLoop.Send(mb, "OnDestroy");
            }
            else
            {
                obj.destroyed = true;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.dontDestroyOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>(false);
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return GameObject.scene.Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go is T self ? new[] { self } : go.components.OfType<T>()).ToArray();
        }

        public static GameObject Instantiate(GameObject original)
        {
            return Clone(original, null, null);
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return Clone(original, position, rotation);
        }

        private static GameObject Clone(GameObject source, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(source, null, map);
            root.name = source.name + "(Clone)";
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            // References that point inside the copied tree are pointed at the copies, as the engine does.
            foreach (Component c in map.Values.OfType<Component>())
            {
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object v && map.TryGetValue(v, out Object m))
                        {
                            f.SetValue(c, m);
                        }
                    }
                }
            }
            if (root.activeInHierarchy) root.AwakeTree();
            return root;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer };
            go.activeSelfValue = source.activeSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.position = source.transform.position;
            go.transform.rotation = source.transform.rotation;
            go.transform.localScale = source.transform.localScale;
            if (parent != null) go.transform.SetParent(parent, true);
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field of the component, private and unserialized
                // ones included. Unity's Instantiate copies only serialized fields.
                var copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.children.ToArray())
            {
                CopyTree(child.gameObject, go.transform, map);
            }
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool dontDestroyOnLoad;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            scene.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Only Awake follows from this. OnEnable and OnDisable, which Unity sends when
            // activation changes, are never sent.
            activeSelfValue = value;
            if (activeInHierarchy) AwakeTree();
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour mb) mb.CallAwake();
            return c;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return components.OfType<T>().ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        internal void AwakeTree()
        {
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(false)) mb.CallAwake();
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, true);
            scene.Remove(this);
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken) EngineLoop.Send(mb, "OnDestroy");
                c.destroyed = true;
            }
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;

        internal void CallAwake()
        {
            if (awoken) return;
            awoken = true;
            EngineLoop.Send(this, "Awake");
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // No Awake is sent to the new instance, unlike Unity, which calls Awake on a
            // ScriptableObject when it creates it.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// worldPositionStays is ignored, and position is a world value of its own. A child
        /// therefore keeps its place when its parent moves, unlike Unity, where children follow
        /// their parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>A particle system plays from the start, until paused.</summary>
        public bool isPlaying { get; private set; } = true;

        public void Pause()
        {
            isPlaying = false;
        }

        public void Play()
        {
            isPlaying = true;
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        /// <summary>
        /// Only velocity moves a body, in EngineLoop, with no gravity, drag or collisions.
        /// angularVelocity is kept but turns nothing, unlike in Unity's physics.
        /// </summary>
        public Vector3 angularVelocity { get; set; }
    }

    public class Collider : Component
    {
    }

    public sealed class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first enabled camera on an active object.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    /// <summary>
    /// Stand-in-only (the engine runs its loop by itself): runs frames of real time, 60 a second.
    /// Game time advances by real time x Time.timeScale; FixedUpdate runs on every enabled behaviour
    /// of every active object once per Time.fixedDeltaTime of game time, then non-kinematic
    /// rigidbodies move; Update runs once a frame.
    /// </summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;
        private static double _gameTime;
        private static double _fixedTime;
        private static float _lastStep;
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Run(float realSeconds)
        {
            int frames = (int)Math.Round(realSeconds / FrameSeconds);
            for (int i = 0; i < frames; i++) Frame();
        }

        private static void Frame()
        {
            // A step made shorter between frames (time slowed down by a player's action) also starts counting from now.
            if (Time.fixedDeltaTime < _lastStep) _fixedTime = _gameTime;
            _lastStep = Time.fixedDeltaTime;
            Time.unscaledTime += FrameSeconds;
            _gameTime += FrameSeconds * Time.timeScale;
            while (Time.fixedDeltaTime > 0f && _fixedTime + Time.fixedDeltaTime <= _gameTime)
            {
                float step = Time.fixedDeltaTime;
                _fixedTime += step;
                Time.time = (float)_fixedTime;
                Time.deltaTime = step;
                Time.unscaledDeltaTime = Time.timeScale > 0f ? step / Time.timeScale : step;
                SendAll("FixedUpdate");
                foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>())
                {
                    if (!rb.isKinematic) rb.transform.position += rb.velocity * step;
                }
                // A step made shorter during this one (time slowed down) starts counting from now.
                if (Time.fixedDeltaTime < step) _fixedTime = _gameTime;
            }
            Time.time = (float)_gameTime;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.unscaledDeltaTime = FrameSeconds;
            SendAll("Update");
        }

        private static void SendAll(string message)
        {
            foreach (MonoBehaviour mb in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) Send(mb, message);
            }
        }

        internal static void Send(MonoBehaviour target, string message)
        {
            Type type = target.GetType();
            if (!_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                _messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception thrown by a message method and goes on with the frame.
                Console.Out.WriteLine("[Error  : Unity] " + e.InnerException);
            }
        }
    }

    public static class Mathf
    {
        public const float Epsilon = 1.401298E-45f;

        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);

        public static bool Approximately(float a, float b)
        {
            return Abs(b - a) < Max(1E-06f * Max(Abs(a), Abs(b)), Epsilon * 8f);
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z);
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotates the vector: v + 2w(q x v) + 2q x (q x v).</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Loading a scene destroys every root object not kept by DontDestroyOnLoad.</summary>
        public static void LoadScene(string sceneName)
        {
            // sceneName is ignored, nothing is loaded, and the destroying happens at once. In
            // Unity a load completes on the next frame and brings in the new scene's objects.
            foreach (GameObject go in GameObject.scene.ToArray())
            {
                if (go.transform.parent == null && !go.dontDestroyOnLoad) Object.Destroy(go);
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>This stand-in runs as the host, so the server is active; a test may set it false to play a client.</summary>
        public static bool active { get; set; } = true;

        public static void Destroy(GameObject obj)
        {
            // This only destroys the object locally. Unity's NetworkServer.Destroy also tells
            // connected clients to destroy their copies.
            Object.Destroy(obj);
        }
    }
}
