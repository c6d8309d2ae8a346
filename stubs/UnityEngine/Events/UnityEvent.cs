// Stand-in for Unity's UnityEvent: listeners called in the order they were added.
using System;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        Action m_Listeners;

        public void AddListener(Action call)
        {
            m_Listeners += call;
        }

        public void RemoveListener(Action call)
        {
            m_Listeners -= call;
        }

        public void Invoke()
        {
            m_Listeners?.Invoke();
        }
    }
}
