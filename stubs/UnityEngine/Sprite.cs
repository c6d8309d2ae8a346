// Stand-in for Unity's Sprite: there is no art here; a sprite is a plain object.
namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
