// Stand-in for Zenject: [Inject] fields filled from a container's bindings, and prefabs instantiated
// through the container with their components injected before they awake.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class InjectAttribute : Attribute
    {
    }

    public class DiContainer
    {
        readonly Dictionary<Type, object> _bindings = new Dictionary<Type, object>();

        public DiContainer()
        {
            BindInstance(this);
        }

        /// <summary>
        /// Binds the instance under its own type.
        /// </summary>
        public void BindInstance<T>(T instance)
        {
            _bindings[instance.GetType()] = instance;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        object Resolve(Type type)
        {
            if (_bindings.TryGetValue(type, out var instance))
            {
                return instance;
            }
            var candidates = _bindings.Values.Where(type.IsInstanceOfType).ToList();
            if (candidates.Count != 1)
            {
                throw new InvalidOperationException("Unable to resolve " + type.Name);
            }
            return candidates[0];
        }

        /// <summary>
        /// Fills the [Inject] fields of the object's type and its bases.
        /// </summary>
        public void Inject(object injectable)
        {
            for (var type = injectable.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(InjectAttribute), false))
                    {
                        field.SetValue(injectable, Resolve(field.FieldType));
                    }
                }
            }
        }

        public void InjectGameObject(GameObject gameObject)
        {
            foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Inject(behaviour);
            }
        }

        /// <summary>
        /// Clones the prefab inactive, injects every component of the clone, then activates it.
        /// </summary>
        public T InstantiatePrefabForComponent<T>(UnityEngine.Object prefab, Transform parentTransform = null)
        {
            var prefabObject = prefab is Component component ? component.gameObject : (GameObject)prefab;
            var clone = ((Transform)Serialization.Clone(prefabObject.transform, parentTransform, false)).gameObject;
            InjectGameObject(clone);
            clone.SetActive(prefabObject.activeSelf);
            return clone.GetComponent<T>();
        }
    }
}
