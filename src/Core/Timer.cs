/*
 * Runs a callback after a delay and passes it the id that AfterFunc returned, so one callback can
 * tell several timers apart.
 */
using System;
using System.Threading.Tasks;

namespace Blocks.Core
{
    public static class Timer
    {
        private static int nextId;

        public static int AfterFunc(float seconds, Action<int> func)
        {
            var id = ++nextId;
            CallAfter(seconds, func, id);
            return id;
        }

        /// <summary>
        /// Async void: the callback runs on whatever context resumes the delay, and an exception it
        /// throws never reaches the caller of AfterFunc.
        /// </summary>
        private static async void CallAfter(float seconds, Action<int> func, int id)
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds));
            func(id);
        }
    }
}
