// Stand-in for the game engine (UnityEngine and its SceneManagement, Networking and
// AddressableAssets namespaces): objects, components and the few engine services the plugin
// calls, with plain behaviour and no rendering, physics or networking.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live component, in creation order, for Resources.FindObjectsOfTypeAll.
        internal static readonly List<Component> live = new List<Component>();

        internal bool destroyed;

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        /// <summary>
        /// Unlike Unity, this stub copies only GameObjects, so anything else throws. It keeps the
        /// source's name without adding "(Clone)", and runs Awake on every copied component even
        /// when the copy is inactive.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject source)
            {
                var copy = new GameObject(source.name) { activeSelf = source.activeSelf };
                foreach (var component in source.components.Where(c => !(c is Transform)))
                {
                    copy.Attach(component.Clone());
                }
                copy.transform.position = source.transform.position;
                copy.transform.rotation = source.transform.rotation;
                foreach (var component in copy.components.ToList())
                {
                    component.Call("Awake");
                }
                return copy as T;
            }
            throw new NotSupportedException("Only GameObjects are instantiated here.");
        }

        /// <summary>
        /// Destruction here is immediate, and OnDestroy runs before Destroy returns; Unity defers
        /// both to the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }
            var components = obj is GameObject gameObject ? gameObject.components.ToList() : new List<Component> { (Component)obj };
            obj.destroyed = true;
            foreach (var component in components)
            {
                component.destroyed = true;
                live.Remove(component);
                component.gameObject.components.Remove(component);
                component.Call("OnDestroy");
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // Assets (prefabs) are not in a scene: their components are not live and do not wake.
        internal readonly bool isAsset;

        public string name;
        public bool activeSelf { get; internal set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject") : this(name, false)
        {
        }

        internal GameObject(string name, bool isAsset)
        {
            this.name = name;
            this.isAsset = isAsset;
            transform = new Transform();
            Attach(transform);
        }

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            if (!isAsset)
            {
                component.Call("Awake");
            }
            return component;
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            if (!isAsset)
            {
                live.Add(component);
            }
            return component;
        }

        public override string ToString() => name;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal virtual Component Clone() => (Component)MemberwiseClone();

        // Runs an engine message (Awake, OnDestroy) the way the engine finds it: by name, at any access.
        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation;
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

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    // Keeps the Euler angles it was made from; no rotation maths is needed here.
    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };

        public override string ToString() => eulerAngles.ToString();
    }

    public class Animator : Behaviour
    {
        private Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => bools[name] = value;

        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;

        internal override Component Clone()
        {
            var copy = (Animator)base.Clone();
            copy.bools = new Dictionary<string, bool>(bools);
            return copy;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Resources
    {
        /// <summary>
        /// Only components on non-asset objects are found here; Unity's version also returns
        /// objects on loaded assets such as prefabs.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = Object.live.Where(type.IsInstanceOfType).ToArray();
            var result = Array.CreateInstance(type, found.Length);
            Array.Copy(found, result, found.Length);
            return (Object[])result;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }

        public Scene(string name) => this.name = name;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active { get; set; }

        // What the server has spawned, for the host to list.
        public static readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// Spawn here only records the object; unlike the real server, nothing is sent to clients.
        /// </summary>
        public static void Spawn(GameObject obj) => spawned.Add(obj);
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        // The game's assets by key, each made once on first load and shared after that.
        private static readonly Dictionary<string, Func<object>> catalog = new Dictionary<string, Func<object>>
        {
            ["RoR2/DLC1/VoidSuppressor/VoidSuppressor.prefab"] = RoR2.VoidSuppressorBehavior.CreatePrefab,
        };
        private static readonly Dictionary<string, object> loaded = new Dictionary<string, object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            string path = key.ToString();
            if (!loaded.TryGetValue(path, out object asset))
            {
                // An unknown key throws KeyNotFoundException here, and the handle is already
                // complete; Unity's Addressables report a failed operation instead.
                asset = loaded[path] = catalog[path]();
            }
            return new AsyncOperationHandle<T>((T)asset);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        internal AsyncOperationHandle(T result) => this.result = result;

        public T WaitForCompletion() => result;
    }
}
