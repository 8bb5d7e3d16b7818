// Stand-in for the maker's library MSMQHandler, which no registry serves. Windows' message queue
// does not run here: a queue is a folder, and each message is the next numbered file in it.
using System;
using System.IO;
using System.Linq;

namespace MSMQHandler
{
    public enum MessageFormat
    {
        BYTEARRAY = 1
    }

    public class OrdrEQueuewriter
    {
        private string strQueuePath;
        private static readonly object objLock = new object();

        public OrdrEQueuewriter(string strQueuePath, MessageFormat enmFormat, int intOption)
        {
            this.strQueuePath = strQueuePath;
        }

        /// <summary>Stores the message's bytes unchanged as the queue's next file.</summary>
        public void WriteMessage(byte[] bMessage)
        {
            lock (objLock)
            {
                Directory.CreateDirectory(strQueuePath);
                long lngLast = Directory.GetFiles(strQueuePath, "*.msg")
                    .Select(strFile => Convert.ToInt64(Path.GetFileNameWithoutExtension(strFile))).DefaultIfEmpty(0).Max();
                File.WriteAllBytes(Path.Combine(strQueuePath, (lngLast + 1).ToString("D10") + ".msg"), bMessage);
            }
        }
    }
}
