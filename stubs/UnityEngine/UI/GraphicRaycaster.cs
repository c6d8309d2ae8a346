// Stand-in for Unity's GraphicRaycaster: there is no input here.
namespace UnityEngine.UI
{
    public class GraphicRaycaster : Component
    {
    }
}
