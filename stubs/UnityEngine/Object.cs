// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, MonoBehaviour,
// Resources): live objects with names, instance ids and destruction, components found through a
// real parent/child hierarchy; a lookup by game-side type hands out a plain Component wrapper.
// Only the members the mod, the start and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32
    }

    public class Object : Il2CppSystem.Object
    {
        private static int _nextInstanceId = 1;

        /// <summary>
        /// Every object created and not yet destroyed, in creation order. Destroyed entries are
        /// skipped by every query and dropped on the next scene load.
        /// </summary>
        internal static readonly List<Object> Live = new List<Object>();

        private readonly int _instanceId;
        private string _name = string.Empty;
        internal bool Destroyed;

        public Object()
        {
            _instanceId = _nextInstanceId++;
            Live.Add(this);
        }

        /// <summary>
        /// A wrapper of an existing object under a base type: the same instance id, and no new
        /// live object.
        /// </summary>
        protected Object(Object native)
        {
            Native = native;
            _instanceId = native._instanceId;
        }

        private Object Self => (Object)(Native ?? this);

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// Destroys a GameObject with its children and components, or a single component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) c.gameObject.RemoveComponent(c);
            else if (obj != null) obj.Destroyed = true;
        }

        /// <summary>
        /// A destroyed object equals null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Self.Destroyed;
            bool bNull = b is null || b.Self.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a.Self, b.Self);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object obj) => obj is Object o ? this == o : obj is null && Destroyed;
        public override int GetHashCode() => _instanceId;

        internal static void DropDestroyed() => Live.RemoveAll(o => o.Destroyed);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        /// <summary>
        /// The object's Transform, always its first component.
        /// </summary>
        public Transform transform => (Transform)Components[0];

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _activeSelf = value;

        /// <summary>
        /// Adds a component. UI components, a Canvas or a RectTransform turn the Transform into a
        /// RectTransform first, keeping its place in the hierarchy; adding a RectTransform then
        /// returns that one.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform) || typeof(T) == typeof(Canvas) || typeof(UIBehaviour).IsAssignableFrom(typeof(T)))
            {
                transform.BecomeRectTransform();
                if (typeof(T) == typeof(RectTransform)) return (T)(Component)transform;
            }
            T comp = new T();
            Attach(comp);
            return comp;
        }

        internal void Attach(Component comp)
        {
            comp.gameObject = this;
            Components.Add(comp);
        }

        internal void RemoveComponent(Component comp)
        {
            Components.Remove(comp);
            comp.Destroyed = true;
        }

        public T GetComponent<T>() where T : class => FindOn(typeof(T)) as T;

        /// <summary>
        /// By game-side type, the component comes back as a plain Component, as the declared
        /// return type gives it.
        /// </summary>
        public Component GetComponent(Il2CppSystem.Type type) => FindOn(type.ManagedType)?.AsComponent();

        internal Component FindOn(Type type) => Components.FirstOrDefault(c => type.IsInstanceOfType(c));

        /// <summary>
        /// This object and its descendants, depth first in child order. Inactive objects and
        /// their subtrees are left out unless asked for.
        /// </summary>
        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
            {
                foreach (GameObject go in child.gameObject.Descendants(includeInactive)) yield return go;
            }
        }

        internal void DestroyTree()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (Component c in Components) c.Destroyed = true;
            Destroyed = true;
        }
    }

    public class Component : Object
    {
        public Component()
        {
        }

        private Component(Component native) : base(native)
        {
            gameObject = native.gameObject;
        }

        /// <summary>
        /// This component wrapped as a plain Component; TryCast gives it back as its own type.
        /// </summary>
        internal Component AsComponent() => new Component(this);

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>
        /// A component's name is its GameObject's name.
        /// </summary>
        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public Component GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type);

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentInChildren(typeof(T), includeInactive) as T;

        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive) => GetComponentInChildren(type.ManagedType, includeInactive)?.AsComponent();

        private Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return gameObject.Descendants(includeInactive).Select(go => go.FindOn(type)).FirstOrDefault(c => c != null);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            return gameObject.Descendants(includeInactive).SelectMany(go => go.Components.OfType<T>()).ToArray();
        }

        /// <summary>
        /// Searches this object, then each parent up to the root, among active objects.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                if (t.gameObject.FindOn(typeof(T)) is T found) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public static class Resources
    {
        /// <summary>
        /// Every live object of the type, assets and inactive objects included.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().Where(o => !o.Destroyed).ToArray();
        }
    }
}
