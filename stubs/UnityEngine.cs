// Stand-in for the Unity engine (UnityEngine core module): only the members the plugin and the
// example host call, doing the real work on a small in-memory scene. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool _destroyed;

        public string name;

        public int GetInstanceID() => _id;

        // Destroys at once rather than at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.OnDestroyed();
            }
        }

        internal virtual void OnDestroyed() => _destroyed = true;

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => _id;
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            All.Add(this);
        }

        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours, which this stub never sends.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            // Only Awake is sent, and only on an active object, so an object activated later never
            // gets it. Unity would send Awake on activation, call OnEnable right after Awake, and
            // call Start before the first Update; this stub sends none of these.
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.Send("Awake");
            }
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g._components.OfType<T>()).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            yield return this;
            foreach (Transform child in transform._children.ToList())
            {
                foreach (GameObject g in child.gameObject.Tree(includeInactive))
                {
                    yield return g;
                }
            }
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform._children.ToList())
            {
                Destroy(child.gameObject);
            }
            foreach (Component component in _components.ToList())
            {
                Destroy(component);
            }
            transform.parent = null;
            All.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            gameObject.GetComponentInChildren<T>(includeInactive);

        internal override void OnDestroyed()
        {
            gameObject._components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Unity calls these messages by name, private ones included.
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                                Type.EmptyTypes, null)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

        /// <summary>
        /// OnDestroy is sent even to a behaviour whose object was never active, while Unity calls
        /// it only on objects that have been active.
        /// </summary>
        internal override void OnDestroyed()
        {
            Send("OnDestroy");
            base.OnDestroyed();
        }
    }

    /// <summary>Position without rotation or scale: a child keeps its offset from its parent.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Vector3 _forward = Vector3.forward;

        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 world = position;
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
                position = world;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent == null ? value : value - _parent.position;
        }

        public Vector3 forward
        {
            get => _forward;
            set => _forward = value.normalized;
        }
    }

    public sealed class LODGroup : Component
    {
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
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float this[int i] => i == 0 ? x : i == 1 ? y : z;

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        /// <summary>The angle between the two directions, in degrees.</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            float cos = Dot(from.normalized, to.normalized);
            return (float)(Math.Acos(Math.Clamp(cos, -1f, 1f)) * 180.0 / Math.PI);
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        /// <summary>Grows the size by amount, each side by half of it.</summary>
        public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);

        public Vector3 ClosestPoint(Vector3 point) => Vector3.Max(min, Vector3.Min(max, point));

        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;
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

        public static Color white => new Color(1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp01((value - a) / (b - a));

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class LayerMask
    {
        // The layers the game and the example use, by index.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "character", "Water", "UI",
            "static_solid", "Default_small", "piece", "piece_nonsolid", "viewblock", "terrain",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public class Texture : Object
    {
    }

    public sealed class Mesh : Object
    {
        public Bounds bounds;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private string[] _properties;

        /// <summary>Host side: makes a shader with these properties findable by name.</summary>
        public static Shader Create(string name, params string[] properties) =>
            Loaded[name] = new Shader { name = name, _properties = properties };

        public static Shader Find(string name) => Loaded.TryGetValue(name, out Shader s) && s != null ? s : null;

        internal bool Has(string property) => _properties.Contains(property);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> _floats;

        public Material(Shader shader)
        {
            this.shader = shader;
            _floats = new Dictionary<string, float>();
            color = Color.white;
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            _floats = new Dictionary<string, float>(source._floats);
            color = source.color;
            mainTexture = source.mainTexture;
            name = source.name;
        }

        public Shader shader;
        public Color color;
        public Texture mainTexture;

        public bool HasProperty(string property) => shader.Has(property);
        public void SetFloat(string property, float value) => _floats[property] = value;
        public float GetFloat(string property) => _floats.TryGetValue(property, out float value) ? value : 0f;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> _floats = new Dictionary<string, float>();

        public bool isEmpty => _floats.Count == 0;
        public void Clear() => _floats.Clear();
        public void SetFloat(string property, float value) => _floats[property] = value;
        public float GetFloat(string property) => _floats.TryGetValue(property, out float value) ? value : 0f;
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private Dictionary<string, float> _block;

        public bool enabled = true;
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        /// <summary>The mesh's box around the object's position.</summary>
        public Bounds localBounds = new Bounds(Vector3.zero, Vector3.one);

        public Bounds bounds => new Bounds(transform.position + localBounds.center, localBounds.size);

        // Seen by the camera: drawn and on an active object.
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public bool HasPropertyBlock() => _block != null;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            foreach (var kv in _block ?? new Dictionary<string, float>())
            {
                properties.SetFloat(kv.Key, kv.Value);
            }
        }

        // Null or an empty block leaves the renderer with none.
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            _block = properties == null || properties.isEmpty ? null : new Dictionary<string, float>(properties._floats);
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    /// <summary>
    /// Host side, not Unity's: the frame loop. Advances Time, then runs Update and LateUpdate of every
    /// enabled behaviour on an active object.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Each frame sends only Update and LateUpdate, so Unity's Start and FixedUpdate never run.
        /// Time.time moves only by the deltaTime passed in.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Send("Update");
            Send("LateUpdate");
        }

        public static void Run(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f)
            {
                Frame();
            }
        }

        /// <summary>Destroys every object and starts time again, for a new scene.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToList())
            {
                Object.Destroy(go);
            }
            Time.time = 0f;
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour b in GameObject.All.Where(g => g.activeInHierarchy)
                         .SelectMany(g => g._components.OfType<MonoBehaviour>()).ToList())
            {
                if (b != null && b.enabled)
                {
                    // MonoBehaviour.Send does not wrap exceptions, so an exception from one
                    // behaviour leaves this loop and skips the rest of the frame. Unity logs it
                    // and goes on with the next behaviour.
                    b.Send(message);
                }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }
}
