// Stand-in for Unity's AsyncOperation: a coroutine that yields it waits until isDone.
namespace UnityEngine
{
    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}
