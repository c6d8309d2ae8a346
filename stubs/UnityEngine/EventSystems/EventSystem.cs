// Stand-in for Unity's EventSystem: there is no input here.
namespace UnityEngine.EventSystems
{
    public class EventSystem : Component
    {
    }
}
