// Stand-in for Unity's engine (UnityEngine, UnityEngine.Events): a plain object tree with only the
// members this project calls, so its scripts run without Unity. Nothing is drawn here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;
        private static readonly List<GameObject> allObjects = new List<GameObject>();

        protected static void Register(GameObject go) => allObjects.Add(go);

        // False for null and for destroyed objects, as in Unity.
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        // Unlike Unity, the object leaves its parent at once, not at the end of the frame.
        public static void Destroy(Object o)
        {
            o.destroyed = true;
            if (o is GameObject go)
            {
                go.transform.SetParent(null);
                allObjects.Remove(go);
                foreach (var c in go.components) c.destroyed = true;
                foreach (Transform child in go.transform) Destroy(child.gameObject);
            }
        }

        // Copies the prefab's hierarchy with its components under parent.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var go = new GameObject(original.name);
            go.SetActive(original.activeSelf);
            foreach (var c in original.components.Skip(1)) go.Attach(c.Clone());
            go.transform.SetParent(parent);
            foreach (Transform child in original.transform) Instantiate(child.gameObject, go.transform);
            return go;
        }

        public static T FindObjectOfType<T>() where T : Component
        {
            // Looks through every object ever made, inactive ones and prefabs included, unlike
            // Unity, which finds only active objects in the scene.
            return allObjects.Select(go => go.GetComponent<T>()).FirstOrDefault(c => c != null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        // Every object here is a UI object, so its transform is a RectTransform.
        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new RectTransform());
            Register(this);
        }

        /// <summary>
        /// Only sets the flag: no OnEnable or OnDisable runs, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        // Depth first, this object included.
        public T GetComponentInChildren<T>() where T : Component => GetComponentsInChildren().OfType<T>().FirstOrDefault();

        internal IEnumerable<Component> GetComponentsInChildren()
        {
            // Includes inactive children, unlike Unity's GetComponentInChildren, which skips them
            // unless asked to include them.
            return components.Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren()));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();

        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public void SetParent(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];

        // Enumerates a copy, so a child can be destroyed inside foreach.
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the coroutine through at once; nothing here waits for a frame.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext()) { }
        }
    }

    public class WaitForEndOfFrame
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Application
    {
        public static string streamingAssetsPath => Path.Combine(Directory.GetCurrentDirectory(), "StreamingAssets");
        /// <summary>
        /// A folder under the current directory here; Unity uses a per-user folder chosen by the
        /// platform.
        /// </summary>
        public static string persistentDataPath => Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");

        public static event Action quitting;

        // Only raises quitting; the program that hosts the scripts ends the process.
        public static void Quit() => quitting?.Invoke();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction listeners;
        public void AddListener(UnityAction call) => listeners += call;
        public void RemoveAllListeners() => listeners = null;
        public void Invoke() => listeners?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> listeners;
        public void AddListener(UnityAction<T0> call) => listeners += call;
        public void RemoveAllListeners() => listeners = null;
        public void Invoke(T0 arg0) => listeners?.Invoke(arg0);
    }
}
