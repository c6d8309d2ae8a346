// Stand-in for Unity's Transform: only the hierarchy, enumerating its children.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> m_Children = new List<Transform>();

        /// <summary>
        /// Only SetParent changes parent here; Unity also has a public setter.
        /// </summary>
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            parent?.m_Children.Remove(this);
            parent = newParent;
            newParent?.m_Children.Add(this);
        }

        public IEnumerator GetEnumerator()
        {
            return m_Children.GetEnumerator();
        }
    }
}
