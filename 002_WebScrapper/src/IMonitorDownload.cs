/*
 * Callbacks reporting a named file's download progress, completion or cancellation.
 */
namespace WebScrapper
{
    public interface IMonitorDownload
    {
        void OnProgressChanged(string filename, int progress);
        void OnComplete(string filename);
        void OnCancelled(string filename);

    
    }
}
