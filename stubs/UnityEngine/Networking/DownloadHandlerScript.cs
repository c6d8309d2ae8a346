// Stand-in for Unity's DownloadHandlerScript: a handler whose subclass takes the body as it arrives.
namespace UnityEngine.Networking
{
    public class DownloadHandlerScript : DownloadHandler
    {
    }
}
