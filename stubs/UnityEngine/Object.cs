// Stand-in for Unity's UnityEngine.Object: a destroyed object compares equal to null, as in Unity.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_Destroyed;
        string m_Name;

        public virtual string name
        {
            get => m_Name;
            set => m_Name = value;
        }

        public static void Destroy(Object obj)
        {
            if (obj)
            {
                PlayerLoop.Destroy(obj);
            }
        }

        /// <summary>
        /// Does nothing in this stub, which holds a single scene; in Unity it keeps the object
        /// alive when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            var found = FindObjectsOfType<T>();
            return found.Length > 0 ? found[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in PlayerLoop.GameObjects())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                foreach (var component in go.m_Components)
                {
                    if (component is T t && !t.m_Destroyed)
                    {
                        found.Add(t);
                    }
                }
            }
            return found.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            var aNull = (object) a == null || a.m_Destroyed;
            var bNull = (object) b == null || b.m_Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return obj != null;
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && this == null;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
