// Stand-in for Unity's DefaultExecutionOrder: PlayerLoop sends Start, Update and LateUpdate in this order.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
