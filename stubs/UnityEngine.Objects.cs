// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform, ScriptableObject): a hierarchy of game objects holding
// components, with Unity's lifecycle calls, null check, Instantiate and Destroy. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        static int _nextInstanceId;

        readonly int _instanceId = ++_nextInstanceId;
        internal bool _destroyed;
        string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _instanceId;

        /// <summary>
        /// As Unity's null check: a destroyed object equals null.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other == null)
            {
                return _destroyed;
            }
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode() => _instanceId;

        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Serialization.Clone(original, parent, true);
        }

        /// <summary>
        /// Carried out at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                FrameLoop.QueueDestroy(obj);
            }
        }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            return FrameLoop.AllGameObjects()
                .Where(go => includeInactive || go.activeInHierarchy)
                .SelectMany(go => go._components.OfType<T>())
                .ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;

        public Transform transform { get; }

        public GameObject(string name, params Type[] components) : this(name, true, components) { }

        internal GameObject(string name, bool activeSelf, params Type[] components)
        {
            this.name = name;
            _activeSelf = activeSelf;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            FrameLoop.Register(this);
            foreach (var type in components.Where(t => t != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(required.requiredType) == null)
                {
                    AddComponent(required.requiredType);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Serialization.FillDefaults(component);
            _components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.Activate();
            }
            return component;
        }

        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>
        /// The object itself is always searched; its children unless they, or one on the way down
        /// to them, are inactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return transform.SelfAndDescendants(t => includeInactive || t.gameObject._activeSelf)
                .SelectMany(t => t.gameObject._components.OfType<T>())
                .ToArray();
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            var subtree = transform.SelfAndDescendants().Select(t => (t.gameObject, wasActive: t.gameObject.activeInHierarchy)).ToList();
            _activeSelf = value;
            foreach (var (go, wasActive) in subtree)
            {
                if (go.activeInHierarchy == wasActive)
                {
                    continue;
                }
                foreach (var behaviour in go._components.OfType<MonoBehaviour>().ToList())
                {
                    if (wasActive)
                    {
                        behaviour.Deactivate();
                    }
                    else
                    {
                        behaviour.Activate();
                    }
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool _enabled = true;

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
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy && behaviour._awoken)
                {
                    behaviour.SendMessageToSelf(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;

        public Coroutine StartCoroutine(IEnumerator routine) => FrameLoop.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => routine?.Stop();

        public void StopAllCoroutines() => FrameLoop.StopCoroutines(this);

        internal void Activate()
        {
            if (!_awoken)
            {
                _awoken = true;
                SendMessageToSelf("Awake");
            }
            if (enabled && !_destroyed)
            {
                SendMessageToSelf("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (_awoken && enabled)
            {
                SendMessageToSelf("OnDisable");
            }
            StopAllCoroutines();
        }

        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Finds the message on the runtime type or the nearest base that declares it, private ones
        /// included, and logs what it throws as Unity does.
        /// </summary>
        internal void SendMessageToSelf(string message)
        {
            var key = (GetType(), message);
            if (!_messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                _messages[key] = method;
            }
            if (method == null)
            {
                return;
            }
            try
            {
                var result = method.Invoke(this, null);
                // Any message whose method returns an IEnumerator runs as a coroutine here, Awake
                // and Update included. Unity allows a coroutine for Start but not for those.
                if (result is IEnumerator routine)
                {
                    StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get; set; }

        public Vector3 position
        {
            // World position is only the sum of local positions up the chain, ignoring each
            // parent's rotation and scale. Unity applies both.
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Vector3 eulerAngles
        {
            // Euler angles just add up the chain. Unity composes parent and child rotations as
            // quaternions, so its angles differ once more than one axis turns.
            get => _parent == null ? localEulerAngles : _parent.eulerAngles + localEulerAngles;
            set => localEulerAngles = _parent == null ? value : value - _parent.eulerAngles;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            // Only world position is kept when worldPositionStays is true. Unity also keeps world
            // rotation and scale.
            var worldPosition = position;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
            }
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            // relativeTo is ignored and the angles just add. Unity rotates about the world's axes
            // or the object's own axes.
            localEulerAngles += eulers;
        }

        internal IEnumerable<Transform> SelfAndDescendants(Func<Transform, bool> descendInto = null)
        {
            yield return this;
            foreach (var child in _children.ToList())
            {
                if (descendInto == null || descendInto(child))
                {
                    foreach (var descendant in child.SelfAndDescendants(descendInto))
                    {
                        yield return descendant;
                    }
                }
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // No Awake or OnEnable is sent to the new instance. Unity's CreateInstance calls both.
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            Serialization.FillDefaults(instance);
            return instance;
        }
    }

    public enum Space
    {
        World,
        Self,
    }

    /// <summary>
    /// What Unity's serializer does to a script's fields: defaults after creation, and the copy that
    /// Instantiate makes.
    /// </summary>
    internal static class Serialization
    {
        static readonly Dictionary<Type, FieldInfo[]> _fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Public fields that are not [NonSerialized], and [SerializeField] ones, of the type and its bases.
        /// </summary>
        internal static FieldInfo[] SerializedFields(Type type)
        {
            if (!_fields.TryGetValue(type, out var fields))
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        bool serialized = field.IsPublic ? !field.IsNotSerialized : field.IsDefined(typeof(SerializeField), false);
                        if (serialized && !field.IsInitOnly)
                        {
                            list.Add(field);
                        }
                    }
                }
                _fields[type] = fields = list.ToArray();
            }
            return fields;
        }

        static bool IsSerializableClass(Type type)
        {
            return type.IsClass && !typeof(Object).IsAssignableFrom(type) && type.IsDefined(typeof(SerializableAttribute), false)
                && !typeof(Delegate).IsAssignableFrom(type);
        }

        static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        /// <summary>
        /// Null events, arrays, lists, strings and [Serializable] classes become empty or new ones.
        /// </summary>
        internal static void FillDefaults(object target, int depth = 0)
        {
            // Nesting stops after depth 7 here, and CopyValue stops at the same depth. Unity's
            // serializer goes up to 10 levels.
            if (depth > 7)
            {
                return;
            }
            foreach (var field in SerializedFields(target.GetType()))
            {
                if (field.GetValue(target) != null)
                {
                    continue;
                }
                var type = field.FieldType;
                object value = null;
                if (type == typeof(string))
                {
                    value = "";
                }
                else if (type.IsArray)
                {
                    value = Array.CreateInstance(type.GetElementType(), 0);
                }
                else if (IsList(type) || typeof(UnityEventBase).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    value = Activator.CreateInstance(type);
                }
                else if (IsSerializableClass(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                {
                    value = Activator.CreateInstance(type, true);
                    FillDefaults(value, depth + 1);
                }
                if (value != null)
                {
                    field.SetValue(target, value);
                }
            }
        }

        internal static Object Clone(Object original, Transform parent, bool activate)
        {
            var originalObject = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var root = CloneHierarchy(originalObject, parent, map);
            root.name = originalObject.name + "(Clone)";
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component source && !(source is Transform))
                {
                    foreach (var field in SerializedFields(source.GetType()))
                    {
                        field.SetValue(pair.Value, CopyValue(field.GetValue(source), map, 0));
                    }
                }
            }
            if (activate)
            {
                root.SetActive(originalObject._activeSelf);
            }
            return map[original];
        }

        /// <summary>
        /// The root is made inactive, so nothing awakes before its fields are copied.
        /// </summary>
        static GameObject CloneHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            bool isRoot = map.Count == 0;
            var clone = new GameObject(source.name, !isRoot && source._activeSelf, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.SetParent(parent, false);
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localScale = source.transform.localScale;
            clone.transform.localEulerAngles = source.transform.localEulerAngles;
            if (source.transform is RectTransform rect)
            {
                ((RectTransform)clone.transform).sizeDelta = rect.sizeDelta;
            }
            foreach (var component in source._components.Where(c => !(c is Transform)))
            {
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.gameObject = clone;
                clone._components.Add(copy);
                map[component] = copy;
            }
            foreach (var child in source.transform._children)
            {
                CloneHierarchy(child.gameObject, clone.transform, map);
            }
            return clone;
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object reference:
                    return map.TryGetValue(reference, out var mapped) ? mapped : reference;
                case UnityEventBase unityEvent:
                    return unityEvent.CloneWithPersistentListeners(target => (Object)CopyValue(target, map, depth));
                case string _:
                    return value;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                    }
                    return arrayCopy;
            }
            var type = value.GetType();
            if (type.IsValueType)
            {
                return value;
            }
            if (IsList(type))
            {
                var listCopy = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value)
                {
                    listCopy.Add(CopyValue(item, map, depth));
                }
                return listCopy;
            }
            if (IsSerializableClass(type) && depth < 7)
            {
                var copy = Activator.CreateInstance(type, true);
                foreach (var field in SerializedFields(type))
                {
                    field.SetValue(copy, CopyValue(field.GetValue(value), map, depth + 1));
                }
                return copy;
            }
            // A public field of a class that is not [Serializable] and not a List, such as a
            // dictionary, is passed on by reference, so clone and original share one instance.
            // Unity's Instantiate does not copy such a field, so the clone keeps what its own
            // initializer set.
            return value;
        }
    }
}
