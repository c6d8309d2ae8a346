// Stand-in for Unity's DownloadHandlerBuffer: keeps the body in memory.
using System.IO;

namespace UnityEngine.Networking
{
    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream m_Buffer = new MemoryStream();

        protected override byte[] GetData()
        {
            return m_Buffer.ToArray();
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            m_Buffer.Write(data, 0, dataLength);
            return true;
        }
    }
}
