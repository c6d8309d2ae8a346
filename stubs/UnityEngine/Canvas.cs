// Stand-in for Unity's Canvas: nothing is drawn; a canvas with no canvas above it is a root canvas.
namespace UnityEngine
{
    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    if (t.GetComponent<Canvas>() != null)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
