// Stand-in for the Unity engine: objects with a MonoBehaviour lifecycle as Unity runs it (Awake when
// added, Update each frame, OnDestroy when destroyed), object search, the application's version and
// quit flow, and the system clipboard. Only what the plugin and the game stand-in call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public enum KeyCode { None, Mouse0 }

    public class Object
    {
        private static readonly List<Object> Live = new();
        public string name { get; set; } = "";

        protected Object() { lock (Live) Live.Add(this); }

        internal static Object[] LiveObjects() { lock (Live) return Live.ToArray(); }

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);

        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object =>
            (T)FindFirstObjectByType(typeof(T), inactive);

        public static Object FindFirstObjectByType(Type type, FindObjectsInactive inactive) =>
            LiveObjects().FirstOrDefault(item => type.IsInstanceOfType(item) &&
                (inactive == FindObjectsInactive.Include || item is not Behaviour { enabled: false }));

        /// <summary>Removes the object; a MonoBehaviour gets its OnDestroy first.</summary>
        public static void Destroy(Object item)
        {
            lock (Live) if (!Live.Remove(item)) return;
            (item as MonoBehaviour)?.Send("OnDestroy");
        }
    }

    public class Component : Object { }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    /// <summary>Holds components; AddComponent runs Awake at once, as Unity does.</summary>
    public sealed class GameObject : Object
    {
        private readonly List<MonoBehaviour> _components = new();

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : MonoBehaviour => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (MonoBehaviour)Activator.CreateInstance(type, true)!;
            _components.Add(component);
            component.Send("Awake");
            return component;
        }

        /// <summary>One frame: Update on every live, enabled behaviour.</summary>
        public static void UpdateAll()
        {
            foreach (var behaviour in LiveObjects().OfType<MonoBehaviour>())
                if (behaviour.enabled) behaviour.Send("Update");
        }

        /// <summary>Destroys every live object, as Unity does when the player shuts down.</summary>
        public static void DestroyAll()
        {
            foreach (var item in LiveObjects()) Destroy(item);
        }
    }

    public static class Application
    {
        public static string version { get; set; } = "1.2.0-rc3";
        public static event Func<bool> wantsToQuit;
        /// <summary>Set once a quit was asked for and no wantsToQuit handler refused it.</summary>
        public static bool IsQuitting { get; private set; }

        public static void Quit()
        {
            foreach (Func<bool> handler in wantsToQuit?.GetInvocationList() ?? Array.Empty<Delegate>())
                if (!handler()) return;
            IsQuitting = true;
        }
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public sealed class Sprite : Object { }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
    }
}

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public static class math
    {
        public static float distancesq(float2 a, float2 b) => (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y);
    }
}
