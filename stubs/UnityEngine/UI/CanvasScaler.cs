// Stand-in for Unity's CanvasScaler: nothing is drawn here.
namespace UnityEngine.UI
{
    public class CanvasScaler : Component
    {
    }
}
