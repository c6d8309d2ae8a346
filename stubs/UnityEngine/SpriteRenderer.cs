// Stand-in for Unity's SpriteRenderer: nothing is drawn; its sprite and colour are kept.
namespace UnityEngine
{
    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = new Color(1, 1, 1, 1);
    }
}
