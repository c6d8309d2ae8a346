// Stand-in for Unity's UI Slider: only its value.
namespace UnityEngine.UI
{
    public class Slider : Component
    {
        public float value { get; set; }
    }
}
