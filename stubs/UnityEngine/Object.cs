/*
 * Stand-in for the Unity engine (UnityEngine assembly): the object model. Objects, GameObjects
 * with their transform hierarchy and active state, components and behaviours with the engine's
 * messages (Awake, OnEnable, Start, Update, OnDisable, OnDestroy), destroyed objects comparing
 * equal to null, and the scene queries the plug-in makes. Only what the plug-in calls, plus the
 * host-side calls marked as the stand-in's own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool Destroyed;

        public Object() { EngineHost.Objects.Add(this); }

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : _name;
            set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else _name = value; }
        }

        public int GetInstanceID() => _id;

        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Destroyed;
        public override int GetHashCode() => _id;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.Destroyed, yNull = y is null || y.Destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object obj) => EngineHost.Destroy(obj);

        /// <summary>
        /// Unity keeps only root objects across loads and, for a child object, just logs a warning
        /// and leaves it in place; this stub instead detaches the object from its parent and moves
        /// it to the kept scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            go.transform.parent = null;
            go.SceneHandle = EngineHost.DontDestroyScene;
        }

        /// <summary>
        /// The sort mode is ignored here, so results come in the order EngineHost.Find returns
        /// them; Unity sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            => EngineHost.Find(type, findObjectsInactive == FindObjectsInactive.Include, sceneOnly: true);

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
            => EngineHost.Find(type, includeInactive, sceneOnly: true);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType(typeof(T), findObjectsInactive, sortMode).Cast<T>().ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal Scene SceneHandle = EngineHost.ActiveScene;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => !Destroyed && activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.parent is null ? SceneHandle : transform.root.gameObject.SceneHandle;

        /// <summary>Adds the component; Awake and OnEnable run at once when the object is active, as in the engine.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            component.gameObject = this;
            Components.Add(component);
            if (activeInHierarchy) EngineHost.Activate(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            var subtree = transform.Subtree().Select(t => (t.gameObject, before: t.gameObject.activeInHierarchy)).ToList();
            activeSelf = value;
            foreach (var (go, before) in subtree)
            {
                if (go.activeInHierarchy == before) continue;
                foreach (var component in go.Components.ToList())
                {
                    if (before) EngineHost.Deactivate(component);
                    else EngineHost.Activate(component);
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                foreach (var component in t.gameObject.Components)
                    if (type.IsInstanceOfType(component) && component != null) return component;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new();
        private Transform _parent;
        private Vector3 _localPosition;

        public Transform parent
        {
            get => _parent;
            set
            {
                var world = position;
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
                position = world;
            }
        }

        public Transform root => _parent is null ? this : _parent.root;

        /// <summary>
        /// Only the parents' positions are added here; Unity also applies their rotation and scale
        /// when converting between local and world position.
        /// </summary>
        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent is null ? value : value - _parent.position;
        }

        internal IEnumerable<Transform> Subtree() => new[] { this }.Concat(_children.ToList().SelectMany(c => c.Subtree()));
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool active = gameObject is not null && gameObject.activeInHierarchy;
                if (active && !value) EngineHost.Deactivate(this);
                _enabled = value;
                if (active && value) EngineHost.Activate(this);
            }
        }

        public bool isActiveAndEnabled => !Destroyed && _enabled && gameObject is not null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        internal bool Awoken;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is not null) routine.Done = true;
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) => EngineHost.Find(type, includeInactive: true, sceneOnly: false);

        /// <summary>Counted by the stand-in; the operation completes on the next frame.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            EngineHost.UnloadCount++;
            var operation = new AsyncOperation();
            EngineHost.PendingOperations.Add(operation);
            return operation;
        }
    }
}
