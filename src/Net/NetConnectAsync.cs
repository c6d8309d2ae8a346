/*
 * Tracks one connection attempt as a coroutine-waitable request. It finishes when the session
 * calls `SetDone` with the outcome, or with `connectResult` false once `timeOut` seconds have
 * passed. The deadline is only checked while the coroutine polls `MoveNext`.
 */
using UnityEngine;

namespace Blocks.Net
{
    public class NetConnectAsync : AsyncRequest
    {
        bool isDone;
        public bool connectResult;
        float beginTime;
        float timeOut;

        public NetConnectAsync(float timeOut)
        {
            this.beginTime = Time.realtimeSinceStartup;
            this.timeOut = timeOut;
        }

        public override bool IsDone()
        {
            return isDone;
        }

        public override bool MoveNext()
        {
            // The timeout applies only if nothing has called `SetDone` yet, so a result that is
            // already set is never overwritten with failure.
            if (!isDone && Time.realtimeSinceStartup - beginTime >= timeOut)
            {
                SetDone(false);
            }
            return base.MoveNext();
        }

        /// <summary>
        /// Marks the attempt finished. `connectResult` is what `NetWork.IConnect` checks before
        /// running its callback.
        /// </summary>
        public void SetDone(bool succ)
        {
            isDone = true;
            connectResult = succ;
        }
    }

}
