// Stand-in for Unity's WaitForEndOfFrame: a coroutine resumes after LateUpdate and the frame's destructions.
namespace UnityEngine
{
    public sealed class WaitForEndOfFrame
    {
    }
}
