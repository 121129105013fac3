// Stand-in for the Unity engine (UnityEngine.dll): only the members that the add-on and the other
// stand-ins call. Objects, components and a plain frame loop (Engine) that runs Awake, Update,
// Invoke timers and OnDestroy; no renderer, no physics simulation, no scenes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Unity's order: roll about z, then pitch about x, then yaw about y (degrees).</summary>
        public static Quaternion Euler(float pitch, float yaw, float roll)
        {
            Quaternion qx = Axis(1f, 0f, 0f, pitch), qy = Axis(0f, 1f, 0f, yaw), qz = Axis(0f, 0f, 1f, roll);
            return qy * qx * qz;
        }

        static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public Vector3 eulerAngles
        {
            get
            {
                double sinPitch = Math.Max(-1.0, Math.Min(1.0, 2.0 * (w * x - y * z)));
                double pitch = Math.Asin(sinPitch);
                double yaw = Math.Atan2(2.0 * (w * y + x * z), 1.0 - 2.0 * (x * x + y * y));
                double roll = Math.Atan2(2.0 * (w * z + x * y), 1.0 - 2.0 * (x * x + z * z));
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }

        static float Degrees(double radians)
        {
            double value = radians * 180.0 / Math.PI % 360.0;
            if (value < 0) value += 360.0;
            return (float)value;
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q x v) + 2 q x (q x v)
            float cx = q.y * v.z - q.z * v.y, cy = q.z * v.x - q.x * v.z, cz = q.x * v.y - q.y * v.x;
            float dx = q.y * cz - q.z * cy, dy = q.z * cx - q.x * cz, dz = q.x * cy - q.y * cx;
            return new Vector3(v.x + 2f * (q.w * cx + dx), v.y + 2f * (q.w * cy + dy), v.z + 2f * (q.w * cz + dz));
        }

        public bool Equals(Quaternion other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object other) => other is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    }

    public static class Time
    {
        /// <summary>
        /// Engine.Frame is the only thing that moves these, and time always equals unscaledTime; in
        /// Unity, time follows Time.timeScale.
        /// </summary>
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Object
    {
        internal bool destroyed;
        public string name;

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return aLive == bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Destroys a game object with its children, or one component; OnDestroy runs.</summary>
        public static void Destroy(Object value)
        {
            // Destruction happens at once here, so the object is dead for the rest of the caller's
            // code; Unity defers Destroy to the end of the current frame.
            if (!value) return;
            if (value is GameObject gameObject) Engine.DestroyObject(gameObject);
            else if (value is Component component) Engine.DestroyComponent(component);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool started;
        bool activeSelf = true;
        public readonly Transform transform;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            components.Add(transform);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>On an object the engine runs, the new behaviour wakes at once, as in Unity.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Awake runs even if the object is inactive; Unity waits to wake a behaviour until its
            // object is first active.
            if (started) Engine.Wake(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
                if (component is T match && component) return match;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                if (!includeInactive && !at.gameObject.activeInHierarchy) continue;
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length == 0 ? default : all[0];
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }

        static void Collect<T>(Transform at, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !at.gameObject.activeInHierarchy) return;
            foreach (Component component in at.gameObject.components)
                if (component is T match && component) result.Add(match);
            foreach (Transform child in at.children) Collect(child, includeInactive, result);
        }
    }

    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            // Reparenting keeps the local position and rotation, so the world pose moves with the
            // new parent; assigning Unity's parent keeps the world pose instead.
            set
            {
                if (parentTransform != null) parentTransform.children.Remove(this);
                parentTransform = value;
                if (value != null) value.children.Add(this);
            }
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        /// <summary>
        /// There is no scale here, so points are only rotated and moved; Unity's TransformPoint
        /// also applies the transform's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string methodName, float time) => Engine.Schedule(this, methodName, Time.time + time);
        public void CancelInvoke(string methodName) => Engine.Cancel(this, methodName);
    }

    public class Collider : Component
    {
        /// <summary>Bounds as a sphere around the object's position.</summary>
        public float radius = .5f;
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        /// <summary>Fills results with live colliders whose sphere touches the query sphere.</summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            // layerMask and queryTriggerInteraction are ignored, so every live collider can match;
            // Unity filters by layer and trigger setting.
            int count = 0;
            foreach (Collider collider in Engine.Colliders())
            {
                if (count >= results.Length) break;
                if (!collider.gameObject.activeInHierarchy) continue;
                if (Vector3.Distance(collider.transform.position, position) <= radius + collider.radius) results[count++] = collider;
            }
            return count;
        }
    }

    /// <summary>
    /// The stand-in's frame loop, in place of the engine's player loop: Start wakes an object's
    /// behaviours, Frame advances the clocks, calls Update on live behaviours and runs due Invokes.
    /// </summary>
    public static class Engine
    {
        static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<(MonoBehaviour Target, string Method, float At)> timers = new List<(MonoBehaviour, string, float)>();
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Puts an object and its children into the running world: Awake runs on each behaviour.</summary>
        public static void Start(GameObject root)
        {
            List<GameObject> all = new List<GameObject>();
            Gather(root.transform, all);
            foreach (GameObject gameObject in all) gameObject.started = true;
            foreach (GameObject gameObject in all)
                foreach (Component component in gameObject.components.ToArray()) Wake(component);
        }

        static void Gather(Transform at, List<GameObject> all)
        {
            all.Add(at.gameObject);
            foreach (Transform child in at.children) Gather(child, all);
        }

        internal static void Wake(Component component)
        {
            if (component is Collider collider) colliders.Add(collider);
            if (component is not MonoBehaviour behaviour) return;
            live.Add(behaviour);
            // Only Awake runs when a behaviour is woken; Unity also calls OnEnable and, before the
            // first Update, Start, neither of which this loop ever calls.
            Call(behaviour, "Awake");
        }

        /// <summary>Advances both clocks by seconds and runs one frame.</summary>
        public static void Frame(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            foreach (MonoBehaviour behaviour in live.ToArray())
                if (behaviour.isActiveAndEnabled) Call(behaviour, "Update");
            for (int index = 0; index < timers.Count; index++)
            {
                var timer = timers[index];
                if (timer.At > Time.time) continue;
                timers.RemoveAt(index--);
                if (timer.Target) Call(timer.Target, timer.Method);
            }
        }

        internal static void Schedule(MonoBehaviour target, string method, float at) => timers.Add((target, method, at));
        internal static void Cancel(MonoBehaviour target, string method) =>
            timers.RemoveAll(timer => ReferenceEquals(timer.Target, target) && timer.Method == method);

        internal static IEnumerable<Collider> Colliders() => colliders.ToArray();

        internal static void DestroyObject(GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.children.ToArray()) DestroyObject(child.gameObject);
            foreach (Component component in gameObject.components.ToArray()) DestroyComponent(component);
            gameObject.destroyed = true;
            if (gameObject.transform.parent != null) gameObject.transform.parent = null;
        }

        internal static void DestroyComponent(Component component)
        {
            if (!component) return;
            if (component is MonoBehaviour behaviour && live.Remove(behaviour)) Call(behaviour, "OnDestroy");
            if (component is Collider collider) colliders.Remove(collider);
            timers.RemoveAll(timer => ReferenceEquals(timer.Target, component));
            component.destroyed = true;
            component.gameObject.components.Remove(component);
        }

        static void Call(MonoBehaviour behaviour, string method)
        {
            for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found == null) continue;
                found.Invoke(behaviour, null);
                return;
            }
        }
    }
}
