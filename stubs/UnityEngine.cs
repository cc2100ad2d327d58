// Stand-in for the engine (UnityEngine), which can't be had here: objects, a GameObject with its
// components and a parent/child hierarchy, and fonts. Only the members the plug-in and the
// example call; AddComponent calls the component's Awake as the engine does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }

    public class Object
    {
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>An object converts to false when it is null, as a destroyed object does.</summary>
        public static implicit operator bool(Object value) => !ReferenceEquals(value, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            for (Type type = typeof(T); type != null; type = type.BaseType)
            {
                MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake != null)
                {
                    // Unity calls Awake only once the GameObject is active; this stub has no
                    // active state and always calls it here.
                    awake.Invoke(component, null);
                    break;
                }
            }
            return component;
        }

        internal T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
                if (component is T found)
                    return found;
            return null;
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

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform node = transform; node != null; node = node.parent)
            {
                T found = node.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length == 0 ? null : found[0];
        }

        private static void Collect<T>(Transform node, List<T> found) where T : class
        {
            foreach (Component component in node.gameObject.components)
                if (component is T match)
                    found.Add(match);
            foreach (Transform child in node.children)
                Collect(child, found);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            if (parent != null)
                parent.children.Remove(this);
            parent = newParent;
            if (parent != null)
                parent.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Font : Object
    {
        private bool everyCharacter;

        /// <summary>A font that the game makes holds the Latin-1 characters only.</summary>
        public Font(string name)
        {
            this.name = name;
        }

        /// <summary>The OS font holds every character.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) =>
            new Font(fontNames[0]) { everyCharacter = true };

        public bool HasCharacter(char c) => everyCharacter || c <= '\u00ff';
    }
}
