// Stand-in for Unity's Coroutine: a stack of nested enumerators that PlayerLoop steps.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Coroutine
    {
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal MonoBehaviour m_Owner;
        internal object m_Wait;
        internal int m_Frame;
    }
}
