using System;
using System.IO;
using System.Threading;

namespace WebSocketClient
{
    /// <summary>
    /// Bytes received over a websocket, read like a socket: a read waits until data arrives,
    /// and fails once the connection is closed and nothing is left.
    /// </summary>
    public class ByteStream
    {
        private readonly object sync = new object();
        private byte[] data = new byte[0];
        private int start;
        private bool closed;

        public void Append(byte[] bytes)
        {
            lock (sync)
            {
                byte[] joined = new byte[data.Length - start + bytes.Length];
                Buffer.BlockCopy(data, start, joined, 0, data.Length - start);
                Buffer.BlockCopy(bytes, 0, joined, data.Length - start, bytes.Length);
                data = joined;
                start = 0;
                Monitor.PulseAll(sync);
            }
        }

        public void Close()
        {
            lock (sync)
            {
                closed = true;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Copies up to <paramref name="size"/> bytes once any are there. Waits at most
        /// <paramref name="timeout"/> ms (-1 or 0: without end) and returns 0 on a time-out.
        /// </summary>
        public int Read(byte[] buffer, int offset, int size, int timeout)
        {
            lock (sync)
            {
                DateTime end = DateTime.Now.AddMilliseconds(timeout);
                while (data.Length - start == 0)
                {
                    if (closed)
                    {
                        throw new IOException("The websocket connection is closed.");
                    }
                    if (timeout > 0)
                    {
                        int left = (int)(end - DateTime.Now).TotalMilliseconds;
                        if (left <= 0 || !Monitor.Wait(sync, left))
                        {
                            if (data.Length - start == 0)
                            {
                                return 0;
                            }
                        }
                    }
                    else
                    {
                        Monitor.Wait(sync);
                    }
                }
                int count = Math.Min(size, data.Length - start);
                Buffer.BlockCopy(data, start, buffer, offset, count);
                start += count;
                return count;
            }
        }
    }
}
