// Stand-in for Unity's RuntimePlatform: the platforms that the scripts name.
namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor,
        WindowsEditor,
        LinuxEditor,
        LinuxPlayer,
        Android,
        IPhonePlayer
    }
}
