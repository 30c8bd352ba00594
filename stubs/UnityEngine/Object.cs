// Stand-in for Unity's UnityEngine.Object, not the real UnityEngine: identity, a registry of live objects, Unity's null semantics for destroyed objects, Instantiate (hierarchy clone with serialization-like field copy) and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;

        /// <summary>
        /// Only a single required type can be given in this stub; Unity also has constructors that
        /// take two or three types, kept in m_Type1 and m_Type2.
        /// </summary>
        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public class Object
    {
        private static int _nextId;
        // Scene objects (GameObjects, components) live until destroyed; assets live while referenced.
        internal static readonly Dictionary<int, Object> _sceneObjects = new Dictionary<int, Object>();
        private static readonly ConditionalWeakTable<Object, object> _assets = new ConditionalWeakTable<Object, object>();
        private static readonly List<(float time, Object obj)> _delayedDestroys = new List<(float, Object)>();

        private readonly int _instanceId;
        private string _name = "";
        internal bool _destroyed;

        public Object()
        {
            _instanceId = ++_nextId;
            if (this is GameObject || this is Component)
            {
                _sceneObjects[_instanceId] = this;
            }
            else
            {
                _assets.Add(this, null);
            }
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public override bool Equals(object other)
        {
            // Equality here is by reference only, so a destroyed object's Equals(null) is false in
            // this stub; Unity's Equals uses the same null test as == and returns true.
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }

        internal static bool IsAlive(Object o)
        {
            return (object)o != null && !o._destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aAlive = IsAlive(a);
            bool bAlive = IsAlive(b);
            if (!aAlive || !bAlive)
            {
                return aAlive == bAlive;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return IsAlive(o);
        }

        // Assets that can be instantiated (Mesh, Material) override this to copy themselves.
        internal virtual Object CloneAsset()
        {
            // Unity can instantiate any Object, ScriptableObject included; in this stub every type
            // that does not override this method throws instead.
            throw new NotSupportedException("Instantiate is not supported for " + GetType().Name);
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)InstantiateCore(original, null, null, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)InstantiateCore(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)InstantiateCore(original, null, null, parent);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)InstantiateCore(original, position, rotation, parent);
        }

        private static Object InstantiateCore(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (!IsAlive(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = Cloner.CloneHierarchy(sourceGo, map);
            clone.name = sourceGo.name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null)
            {
                t.SetParentSilently(parent, false);
            }
            if (position.HasValue)
            {
                t.SetPositionAndRotation(position.Value, rotation.Value);
            }
            Cloner.CopyFields(map);
            if (clone.activeInHierarchy)
            {
                GameObject.Activate(clone);
            }
            return map[original];
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj))
            {
                return;
            }
            if (t > 0f)
            {
                _delayedDestroys.Add((Time.time + t, obj));
                return;
            }
            // Destruction happens at once in this stub, so the object tests as null straight after
            // the call; Unity delays the actual destruction until after the current Update loop.
            DestroyNow(obj);
        }

        private static void DestroyNow(Object obj)
        {
            switch (obj)
            {
                case GameObject go:
                    go.DestroyHierarchy();
                    break;
                case Transform tr:
                    Debug.LogError("Can't destroy Transform component of '" + tr.gameObject.name + "'.");
                    break;
                case Component c:
                    c.gameObject.RemoveComponent(c);
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        internal static void Unregister(Object obj)
        {
            obj._destroyed = true;
            _sceneObjects.Remove(obj._instanceId);
        }

        internal static void RunDelayedDestroys()
        {
            List<Object> due = null;
            for (int i = _delayedDestroys.Count - 1; i >= 0; i--)
            {
                if (_delayedDestroys[i].time <= Time.time)
                {
                    (due ??= new List<Object>()).Add(_delayedDestroys[i].obj);
                    _delayedDestroys.RemoveAt(i);
                }
            }
            if (due != null)
            {
                for (int i = due.Count - 1; i >= 0; i--)
                {
                    Destroy(due[i]);
                }
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // One scene that never unloads: nothing to keep apart.
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var result = new List<T>();
            foreach (Object o in _sceneObjects.Values)
            {
                if (o is T match && !o._destroyed)
                {
                    GameObject go = o as GameObject ?? ((Component)(object)o).gameObject;
                    if (go.activeInHierarchy)
                    {
                        result.Add(match);
                    }
                }
            }
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                result.Sort((a, b) => a._instanceId.CompareTo(b._instanceId));
            }
            return result.ToArray();
        }

        internal static List<T> FindAll<T>()
        {
            var result = new List<T>();
            foreach (Object o in _sceneObjects.Values)
            {
                if (o is T match && !o._destroyed)
                {
                    result.Add(match);
                }
            }
            foreach (KeyValuePair<Object, object> entry in _assets)
            {
                if (entry.Key is T match && !entry.Key._destroyed)
                {
                    result.Add(match);
                }
            }
            return result;
        }

        internal static IEnumerable<FieldInfo> AllInstanceFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return f;
                }
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindAll<T>().ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // Only the constructor runs in this stub; Unity's CreateInstance also sends Awake and
            // OnEnable to the new instance.
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    // Copies components the way Unity serialization does when instantiating a hierarchy.
    internal static class Cloner
    {
        private static readonly Assembly Engine = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> _fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name, source.activeSelf, source.layer);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.CopyLocalFrom(source.transform);
            foreach (Component c in source.ComponentList)
            {
                if (c is Transform)
                {
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.AttachComponent(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform)
            {
                GameObject childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParentSilently(clone.transform, false);
            }
            return clone;
        }

        internal static void CopyFields(Dictionary<Object, Object> map)
        {
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component source && !(source is Transform))
                {
                    foreach (FieldInfo field in CopiedFields(source.GetType()))
                    {
                        object value = CopyValue(field.GetValue(source), map, field.DeclaringType.Assembly == Engine, 0);
                        if (value != Skip)
                        {
                            field.SetValue(pair.Value, value);
                        }
                    }
                }
            }
        }

        private static FieldInfo[] CopiedFields(Type type)
        {
            if (_fieldCache.TryGetValue(type, out FieldInfo[] fields))
            {
                return fields;
            }
            var list = new List<FieldInfo>();
            foreach (FieldInfo f in Object.AllInstanceFields(type))
            {
                Type owner = f.DeclaringType;
                if (owner == typeof(Object) || owner == typeof(Component) || owner == typeof(MonoBehaviour) || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false))
                {
                    continue;
                }
                if (owner.Assembly == Engine || IsSerialized(f))
                {
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            _fieldCache[type] = fields;
            return fields;
        }

        private static bool IsSerialized(FieldInfo f)
        {
            return !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));
        }

        private static readonly object Skip = new object();

        // engine: state of our own stand-in types, copied whole (arrays copied, other classes shared).
        internal static object CopyValue(object value, Dictionary<Object, Object> map, bool engine, int depth)
        {
            switch (value)
            {
                case null:
                    // A null field stays null in the clone here; Unity's serializer writes a fresh
                    // instance into a null field whose type is a plain [Serializable] class.
                    return null;
                case Object o:
                    return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        object item = CopyValue(array.GetValue(i), map, engine, depth + 1);
                        copy.SetValue(item == Skip ? null : item, i);
                    }
                    return copy;
                }
            }
            Type type = value.GetType();
            // Beyond depth 8 a reference-type value is handed back as is, so the source and the
            // clone share it; Unity's serializer stops at a depth of 10 and drops what lies
            // deeper.
            if (type.IsValueType || depth > 8)
            {
                return value;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var source = (IList)value;
                var copy = (IList)Activator.CreateInstance(type, source.Count);
                foreach (object item in source)
                {
                    object copied = CopyValue(item, map, engine, depth + 1);
                    copy.Add(copied == Skip ? null : copied);
                }
                return copy;
            }
            // Unity serializes only user [Serializable] classes, not BCL collections or delegates.
            if (!type.IsDefined(typeof(SerializableAttribute), false) || value is Delegate || type.Namespace?.StartsWith("System") == true)
            {
                return engine ? value : Skip;
            }
            object clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            foreach (FieldInfo f in Object.AllInstanceFields(type))
            {
                object copied = IsSerialized(f) ? CopyValue(f.GetValue(value), map, engine, depth + 1) : Skip;
                if (copied != Skip)
                {
                    f.SetValue(clone, copied);
                }
            }
            return clone;
        }
    }
}
