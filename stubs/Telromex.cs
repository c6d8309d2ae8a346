// Stand-in for Telromex, an outside reporting service that can't be had here: Init does nothing.
public static class Telromex
{
    public static void Init()
    {
    }
}
