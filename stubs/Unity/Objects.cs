// Stand-in for Unity's object model (UnityEngine): Object with Unity's null check, GameObject, Component, Behaviour, MonoBehaviour, Transform, Rigidbody.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        private string _name = "";

        /// <summary>Live components, for FindObjectsByType.</summary>
        internal static readonly List<Component> Live = new List<Component>();

        internal bool Destroyed { get; private set; }

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destroy takes effect at once here, so the object compares equal to null straight away;
        /// Unity defers Destroy to the end of the frame and only DestroyImmediate acts at once.
        /// </summary>
        public static void Destroy(Object obj) => obj?.MarkDestroyed();

        public static void DestroyImmediate(Object obj) => obj?.MarkDestroyed();

        internal virtual void MarkDestroyed() => Destroyed = true;

        /// <summary>
        /// Both arguments are ignored and only live components are returned, never GameObjects;
        /// Unity honours FindObjectsInactive and the InstanceID sort.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().ToArray();

        // Unity's null check: a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.Destroyed;
            bool yNull = (object)y == null || y.Destroyed;
            if ((object)x == null || (object)y == null) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object obj) => obj != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => _id;

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>();
            component.gameObject = this;
            _components.Add(component);
            Live.Add(component);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Only this object's own components are returned and includeInactive is ignored; Unity
        /// also searches the children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _components.OfType<T>().ToArray();

        internal void Remove(Component component) => _components.Remove(component);

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            foreach (var component in _components.ToList()) component.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            gameObject.Remove(this);
            Live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Position and rotation are kept in world space.</summary>
    public class Transform : Component
    {
        public Vector3 position { get; set; }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        public Vector3 angularVelocity { get; set; }
    }
}
