// Stand-in for Unity's UnityWebRequestAsyncOperation: done when its request is.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }
}
