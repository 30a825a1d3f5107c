/*
 * Wraps a native stream index and turns the helpers' partial transfers into blocking reads and
 * writes. Each call is bounded by a timeout in milliseconds, where -1 means wait without limit.
 */
using System;
using UsbClient = Microsoft.SPOT.Hardware.UsbClient;
using System.Threading;

namespace RENVABEX.Premium.USBClient
{
    public class USBC_Stream
    {
        public const int NullEndpoint = 0;

        internal int streamIndex = 0;

        int writeTimeout = 500;
        int readTimeout = 500;

        #region Constructor 

        internal USBC_Stream(int streamIndex)
        {
            this.streamIndex = streamIndex;
        }
        #endregion

        public int WriteTimeout { get { return writeTimeout; } set { writeTimeout = value; } }

        public int ReadTimeout { get { return readTimeout; } set { readTimeout = value; } }

        public int Write(byte[] buffer, int offset, int count)
        {
            // The do-while makes at least one helper call even when count is 0. The timeout is
            // checked only after a call, so a timeout of 0 still tries once. With a 500 ms timeout
            // and a host that never reads, Write returns the partial count after at least 500 ms.
            int totalWritten = 0;
            int dataWritten;
            int ellapsed;
            long initialTicks = DateTime.Now.Ticks;

            do
            {
                dataWritten = USBClientController.Write_Helper(streamIndex, buffer, offset + totalWritten, count - totalWritten);
                totalWritten += dataWritten;
                if (writeTimeout != -1)
                {
                    ellapsed = (int)((DateTime.Now.Ticks - initialTicks) / TimeSpan.TicksPerMillisecond);
                    if (ellapsed >= writeTimeout) break;
                }
                // Yields the thread between attempts instead of retrying immediately.
                if (totalWritten < count) Thread.Sleep(0);
            } while (totalWritten < count);

            return totalWritten;
        }
       
        public int Read(byte[] buffer, int offset, int count)
        {
            int totalCopied = 0;
            int ellapsed;
            long initialTicks = DateTime.Now.Ticks;

            // Unlike Write, a count of 0 makes no helper call and returns 0 at once. Otherwise the
            // loop ends when count bytes have arrived or the timeout has passed.
            while (totalCopied != count)
            {
                totalCopied += USBClientController.Read_Helper(streamIndex, buffer, offset + totalCopied, count - totalCopied);
                if (readTimeout != -1)
                {
                    ellapsed = (int)((DateTime.Now.Ticks - initialTicks) / TimeSpan.TicksPerMillisecond);
                    if (ellapsed >= readTimeout) break;
                }
                if (totalCopied < count) Thread.Sleep(0);
            }

            return totalCopied;
        }
        public void Flush()
        {
            USBClientController.Flush_Helper(this.streamIndex);
        }
    }
}
