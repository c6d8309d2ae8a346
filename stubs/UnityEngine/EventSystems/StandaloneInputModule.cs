// Stand-in for Unity's StandaloneInputModule: there is no input here.
namespace UnityEngine.EventSystems
{
    public class StandaloneInputModule : Component
    {
    }
}
