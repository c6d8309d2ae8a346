/*
 * Callbacks that AssetsChecker makes during a check: waiting, download progress with sizes as
 * formatted text, unpack progress, and then the outcome.
 */
namespace Blocks
{
    public interface IAssetsCheckListener
    {
        void OnWaittingUpdate();
        void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed);
        void OnDecompressFiles(string fileName, float progress);
        void OnCheckFinished(AssetsCheckError error, string errorMsg);
    }
}
