// Stand-in for Unity's TouchInputModule: there is no input here.
namespace UnityEngine.EventSystems
{
    public class TouchInputModule : Component
    {
    }
}
