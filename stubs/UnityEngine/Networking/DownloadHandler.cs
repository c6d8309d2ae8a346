// Stand-in for Unity's DownloadHandler: UnityWebRequest hands it the response on the player loop's thread.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public byte[] data => GetData();

        public string text
        {
            get
            {
                var bytes = GetData();
                // Always decodes as UTF-8 here; Unity takes the charset from the Content-Type
                // header.
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }
        }

        protected virtual byte[] GetData()
        {
            return null;
        }

        protected virtual void ReceiveContentLengthHeader(ulong contentLength)
        {
        }

        protected virtual bool ReceiveData(byte[] data, int dataLength)
        {
            return true;
        }

        protected virtual void CompleteContent()
        {
        }

        public virtual void Dispose()
        {
        }

        internal void OnContentLength(ulong contentLength)
        {
            ReceiveContentLengthHeader(contentLength);
        }

        internal bool OnData(byte[] bytes, int length)
        {
            return ReceiveData(bytes, length);
        }

        internal void OnComplete()
        {
            CompleteContent();
        }
    }
}
