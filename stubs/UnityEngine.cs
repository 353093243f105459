// Stand-in for the Unity engine (UnityEngine), which can't run here: only the members that the
// plug-in, the game's stand-in, the example and the tests call, and the engine's part in them. Adding a
// component to a live object wakes it (Awake); Engine.Step is one frame: it advances Time and runs Start
// once and Update on every live component. Prefabs never wake; Instantiate copies one and wakes the copy.
// Destroy makes an object compare equal to null. Nothing is drawn, and positions ignore rotation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// This is plain reference equality, where Unity's Equals also treats a destroyed object as
        /// equal to null, as == does here.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        private static bool Gone(Object o) => o is null || o.destroyed;

        /// <summary>Copies the prefab with its components and children, then wakes the copy.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The copy keeps the prefab's name, where Unity names an instantiated root
            // "<name>(Clone)".
            GameObject copy = Copy(original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component component in copy.GetComponentsInChildren<Component>())
            {
                Engine.Wake(component);
            }
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name);
            copy.transform.SetParent(parent);
            copy.transform.localPosition = original.transform.localPosition;
            foreach (Component component in original.components.Where(c => c is not Transform))
            {
                // This is a shallow copy, so lists, arrays and other reference fields stay shared
                // between prefab and copy, and adding to one list shows in the other; Unity clones
                // serialized fields into the new object.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in original.transform.children)
            {
                Copy(child.gameObject, copy.transform);
            }
            return copy;
        }

        /// <summary>Destroys the object and its children at once, sending OnDestroy to what woke.</summary>
        public static void Destroy(GameObject gameObject)
        {
            // Unity's Destroy waits until the end of the current frame, where here the objects
            // compare equal to null and get OnDestroy at once.
            foreach (Component component in gameObject.GetComponentsInChildren<Component>())
            {
                component.destroyed = component.gameObject.destroyed = true;
                if (component is MonoBehaviour behaviour && behaviour.awake)
                {
                    Engine.Send(behaviour, "OnDestroy");
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private readonly bool _prefab;

        public GameObject(string name) : this(name, false)
        {
        }

        private GameObject(string name, bool prefab)
        {
            this.name = name;
            _prefab = prefab;
            components.Add(new Transform { gameObject = this });
        }

        /// <summary>A prefab, or a child of one: its components never wake.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, true);

        public Transform transform => (Transform)components[0];

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (!_prefab)
            {
                Engine.Wake(component);
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>()))
                .ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            // Parent scale is ignored as well, where Unity applies both the parent's scale and its
            // rotation to localPosition.
            get => _parent is null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent is null ? value : value - _parent.position;
        }

        /// <summary>Keeps the world position, as the engine's SetParent does.</summary>
        public void SetParent(Transform parent)
        {
            Vector3 world = position;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            position = world;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awake;
        internal bool started;
    }

    public sealed class ParticleSystem : Component
    {
    }

    /// <summary>
    /// The engine's frame loop, which the host (the example or a test) drives in place of the game.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        internal static void Wake(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                behaviour.awake = true;
                Live.Add(behaviour);
                Send(behaviour, "Awake");
            }
        }

        /// <summary>One frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            Live.RemoveAll(b => b == null);
            foreach (MonoBehaviour behaviour in Live.ToArray())
            {
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
                if (behaviour != null)
                {
                    Send(behaviour, "Update");
                }
            }
        }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance
                    | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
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

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            Vector3 toTarget = target - current;
            float distance = toTarget.magnitude;
            return distance <= maxDistanceDelta ? target : current + toTarget * (maxDistanceDelta / distance);
        }

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    /// <summary>Rotations are carried along, never applied.</summary>
    public struct Quaternion
    {
        /// <summary>
        /// All four components are zero here, where Unity's identity is (0, 0, 0, 1).
        /// </summary>
        public static Quaternion identity => default;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static int Max(int a, int b) => Math.Max(a, b);
    }
}
