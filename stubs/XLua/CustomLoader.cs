// Stand-in for xLua's CustomLoader: gives a module's bytes for its name, or null.
namespace XLua
{
    public delegate byte[] CustomLoader(ref string filepath);
}
