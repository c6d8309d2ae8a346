/*
 * Streams a download into a file and resumes from whatever the file already holds. Opening the
 * file in append mode gives the number of bytes already saved, and a Range header asks the server
 * for the rest. The handler tracks the total size, the bytes held and the speed of this session in
 * public fields that a caller can poll.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Blocks
{
    public class ContinuableDownloadHandler : DownloadHandlerScript
    {
        public long downloaded;
        public long contentLength;
        public float speed;

        private readonly FileStream file;
        private readonly long begin;
        private readonly float beginTime;

        /// <summary>
        /// Must be created before the request is sent, because it sets the Range header; a 500-byte
        /// file asks for "bytes=500-".
        /// </summary>
        public ContinuableDownloadHandler(UnityWebRequest request, string path)
        {
            file = new FileStream(path, FileMode.Append);
            begin = downloaded = file.Length;
            beginTime = Time.realtimeSinceStartup;
            if (begin > 0)
            {
                request.SetRequestHeader("Range", "bytes=" + begin + "-");
            }
        }

        protected override void ReceiveContentLengthHeader(ulong length)
        {
            // The Content-Length of a ranged reply counts only the remaining bytes, so the bytes
            // already on disk are added back.
            contentLength = begin + (long) length;
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            file.Write(data, 0, dataLength);
            downloaded += dataLength;
            // Speed counts only the bytes of this session: 1,000,000 new bytes in 4 s gives
            // 250,000 bytes per second.
            speed = (downloaded - begin) / Math.Max(Time.realtimeSinceStartup - beginTime, 0.001f);
            return true;
        }

        protected override void CompleteContent()
        {
            file.Close();
        }

        public override void Dispose()
        {
            // The file is closed at completion and again on dispose; closing a FileStream a second
            // time does nothing.
            file.Close();
            base.Dispose();
        }
    }
}
