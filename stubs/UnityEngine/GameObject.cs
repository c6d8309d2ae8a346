// Stand-in for Unity's GameObject: components, activation and Awake as Unity runs them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();

        /// <summary>
        /// A plain field with no range check; Unity rejects layers outside 0 to 31.
        /// </summary>
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform {gameObject = this};
            m_Components.Add(transform);
            PlayerLoop.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (activeInHierarchy)
            {
                PlayerLoop.AwakeAll(this);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T) AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(required.m_Type) == null)
                {
                    AddComponent(required.m_Type);
                }
            }

            var component = (Component) Activator.CreateInstance(componentType);
            component.gameObject = this;
            m_Components.Add(component);
            if (activeInHierarchy)
            {
                PlayerLoop.Awake(component);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return (T) (object) GetComponent(typeof(T));
        }

        Component GetComponent(Type type)
        {
            foreach (var component in m_Components)
            {
                if (type.IsInstanceOfType(component) && !component.m_Destroyed)
                {
                    return component;
                }
            }
            return null;
        }
    }
}
