// Stand-in for Unity's GameObject/Component/Behaviour/MonoBehaviour, not the real UnityEngine: components on objects, active state, and the Awake/OnEnable/Start/Update/OnDisable/OnDestroy messages found by reflection.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid)
        {
            _valid = valid;
        }

        public bool IsValid()
        {
            return _valid;
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private readonly Transform _transform;
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, true, 0)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, true, 0)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        internal GameObject(string name, bool active, int layer)
        {
            this.name = name;
            _activeSelf = active;
            this.layer = layer;
            _transform = new Transform();
            AttachComponent(_transform);
        }

        private int _layer;

        public int layer
        {
            get => _layer;
            set
            {
                _layer = value;
                ColliderWorld.StructureVersion++;
            }
        }

        public Transform transform => _transform;

        internal List<Component> ComponentList => _components;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; t != null; t = t.parent)
                {
                    if (!t.gameObject._activeSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // Prefabs kept under an inactive root have no scene, as asset prefabs in Unity.
        public Scene scene => new Scene(_transform.root.gameObject._activeSelf);

        public void SetActive(bool value)
        {
            if (value == _activeSelf)
            {
                return;
            }
            bool was = activeInHierarchy;
            _activeSelf = value;
            ColliderWorld.StructureVersion++;
            bool now = activeInHierarchy;
            if (!was && now)
            {
                Activate(this);
            }
            else if (was && !now)
            {
                Deactivate(this);
            }
        }

        // Awake then OnEnable on every component of an object that just became active, parents first.
        internal static void Activate(GameObject go)
        {
            if (go._destroyed || !go._activeSelf)
            {
                return;
            }
            foreach (Component c in go._components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb._destroyed && go.activeInHierarchy)
                {
                    mb.ActivateMessages();
                }
            }
            foreach (Transform child in go._transform.Children.ToArray())
            {
                Activate(child.gameObject);
            }
        }

        // OnDisable on an object that just left the active hierarchy and on its children that were active.
        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
            {
                (c as MonoBehaviour)?.DisableMessage();
            }
            foreach (Transform child in go._transform.Children.ToArray())
            {
                if (child.gameObject._activeSelf)
                {
                    Deactivate(child.gameObject);
                }
            }
        }

        internal void AttachComponent(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            // Only the first type of each RequireComponent is added, though Unity honours all
            // three it can name. DisallowMultipleComponent is not checked, so a duplicate is added
            // where Unity refuses it.
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.m_Type0) == null)
                {
                    AddComponent(req.m_Type0);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.ActivateMessages();
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                mb.DisableMessage();
                mb.DestroyMessage();
            }
            c.OnRemoved();
            _components.Remove(c);
            Unregister(c);
        }

        internal void DestroyHierarchy()
        {
            if (activeInHierarchy)
            {
                Deactivate(this);
            }
            DestroyMessages();
            _transform.SetParentSilently(null, true);
            Unregister(this);
        }

        private void DestroyMessages()
        {
            foreach (Component c in _components.ToArray())
            {
                (c as MonoBehaviour)?.DestroyMessage();
            }
            foreach (Transform child in _transform.Children.ToArray())
            {
                child.gameObject.DestroyMessages();
            }
            foreach (Component c in _components.ToArray())
            {
                c.OnRemoved();
                Unregister(c);
            }
            foreach (Transform child in _transform.Children.ToArray())
            {
                Unregister(child.gameObject);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T match && !c._destroyed)
                {
                    return match;
                }
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in _components)
            {
                if (type.IsInstanceOfType(c) && !c._destroyed)
                {
                    return c;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            CollectInChildren(this, includeInactive, result);
            return result.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go._components)
            {
                if (c is T match && !c._destroyed)
                {
                    result.Add(match);
                }
            }
            foreach (Transform child in go._transform.Children)
            {
                CollectInChildren(child.gameObject, includeInactive, result);
            }
        }

        /// <summary>
        /// Parents are searched whether or not they are active, while Unity's GetComponentInParent
        /// without includeInactive skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Unity builds all six primitive types, but this stub builds only the cube and throws
            // NotSupportedException for the rest.
            if (type != PrimitiveType.Cube)
            {
                throw new NotSupportedException("Only cube primitives are built here");
            }
            var go = new GameObject("Cube");
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreateUnitCube();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public override string name
        {
            get => _gameObject.name;
            set => _gameObject.name = value;
        }

        // Lets engine components drop registrations (colliders, cameras) when removed.
        internal virtual void OnRemoved()
        {
        }

        public T GetComponent<T>()
        {
            return _gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return _gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return _gameObject.GetComponentInParent<T>();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        mb.ActivateMessages();
                    }
                    else
                    {
                        mb.DisableMessage();
                    }
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy;
        }

        private static readonly Dictionary<Type, Messages> _messageCache = new Dictionary<Type, Messages>();
        internal static readonly List<MonoBehaviour> _all = new List<MonoBehaviour>();

        private Messages _messages;
        private Action _update, _fixedUpdate, _lateUpdate;
        internal bool _awoken, _started, _onEnableCalled;

        public MonoBehaviour()
        {
            _messages = GetMessages(GetType());
            _update = Bind(_messages.Update);
            _fixedUpdate = Bind(_messages.FixedUpdate);
            _lateUpdate = Bind(_messages.LateUpdate);
            _all.Add(this);
        }

        private Action Bind(MethodInfo method)
        {
            return method == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), this, method);
        }

        private static Messages GetMessages(Type type)
        {
            if (!_messageCache.TryGetValue(type, out Messages m))
            {
                m = new Messages
                {
                    Awake = Find(type, "Awake"),
                    OnEnable = Find(type, "OnEnable"),
                    Start = Find(type, "Start"),
                    FixedUpdate = Find(type, "FixedUpdate"),
                    Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy")
                };
                _messageCache[type] = m;
            }
            return m;
        }

        private static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                // Start may have any return type, but Send only invokes it and drops the result. A
                // Start written as an IEnumerator coroutine therefore never runs its body, where
                // Unity would start it as a coroutine.
                if (method != null && (method.ReturnType == typeof(void) || name == "Start"))
                {
                    return method;
                }
            }
            return null;
        }

        private void Send(MethodInfo method)
        {
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException.ToString());
            }
        }

        internal void ActivateMessages()
        {
            if (!_awoken)
            {
                _awoken = true;
                Send(_messages.Awake);
            }
            if (enabled && !_onEnableCalled && !_destroyed && gameObject.activeInHierarchy)
            {
                _onEnableCalled = true;
                Send(_messages.OnEnable);
            }
        }

        internal void DisableMessage()
        {
            if (_onEnableCalled)
            {
                _onEnableCalled = false;
                Send(_messages.OnDisable);
            }
        }

        internal void DestroyMessage()
        {
            if (_awoken && !_destroyed)
            {
                Send(_messages.OnDestroy);
            }
            _all.Remove(this);
        }

        internal bool CanRun => !_destroyed && _onEnableCalled;

        internal void RunStart()
        {
            if (!_started)
            {
                _started = true;
                Send(_messages.Start);
            }
        }

        internal void RunPass(int pass)
        {
            Action action = pass == 0 ? _fixedUpdate : pass == 1 ? _update : _lateUpdate;
            if (action == null)
            {
                return;
            }
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }
    }
}
