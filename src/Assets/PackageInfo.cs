/*
 * Signing info shared through one static field.
 */
namespace Blocks
{
    public static class PackageInfo
    {
        public static SignInfo signInfo;
    }
}
