// Stand-in for Unity's Screen: the console is the screen, so the setting is only kept.
namespace UnityEngine
{
    public static class Screen
    {
        public static int sleepTimeout { get; set; }
    }
}
