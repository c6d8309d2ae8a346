/*
 * Outcome codes passed to IAssetsCheckListener.OnCheckFinished.
 */
namespace Blocks
{
    public enum AssetsCheckError
    {
        Finished,
        IOSLoseFocus,
        DecompressError,
        DownloadError
    }
}
