/*
 * Base for requests that a Unity coroutine waits on with `yield return`, until `IsDone` turns
 * true.
 */
using System.Collections;
using UnityEngine;

namespace Blocks.Net
{
    public abstract class AsyncRequest : IEnumerator
    {
        public object Current {
            get{return null;}
        }
        /// <summary>
        /// Unity keeps calling this every frame while it returns true, so the coroutine resumes on
        /// the first frame `IsDone` reports true.
        /// </summary>
        public virtual bool MoveNext(){ return !IsDone();}
        public void Reset(){}
        public abstract bool IsDone();
    }
}
