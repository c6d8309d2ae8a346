// Stand-in for Unity's ThreadPriority, for Application.backgroundLoadingPriority.
namespace UnityEngine
{
    public enum ThreadPriority
    {
        Low,
        BelowNormal,
        Normal,
        High
    }
}
