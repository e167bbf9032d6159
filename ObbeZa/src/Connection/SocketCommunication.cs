using System;
using System.IO;
using System.Net.Sockets;
using WebSocketClient;
using WebSocketClient_Con2;

namespace ObbeZa
{
    /// <summary>
    /// The one channel the window and the transfer engine talk to the host through: the
    /// accepted LAN socket or the relay websocket as the main connection (con 0), and the second
    /// LAN socket or second websocket as the second stream of a two-stream transfer (con 1).
    /// A receive returns only once all the bytes asked for have arrived. A closed or failed
    /// connection, or a receive that times out, is reported as a SocketException (the callers'
    /// retry logic listens for it).
    /// </summary>
    public class SocketCommunication
    {
        /// <summary>Wait of a receive that passes no time-out (0), in milliseconds.</summary>
        private const int DefaultReceiveTimeout = 60000;

        private static readonly SocketCommunication instance = new SocketCommunication();

        private readonly object sync = new object();
        private Socket mainSocket;
        private RPCWebSocketClient mainWebSocket;
        private Socket secondSocket;
        private RPCWebSocketClient_Con2 secondWebSocket;

        private SocketCommunication()
        {
        }

        public static SocketCommunication GetInstance
        {
            get { return instance; }
        }

        /// <summary>The accepted LAN connection becomes the main connection.</summary>
        public void SetSocketObject(Socket socket)
        {
            lock (sync)
            {
                mainSocket = socket;
                mainWebSocket = null;
            }
        }

        /// <summary>The relay websocket becomes the main connection.</summary>
        public void SetSocketObject(RPCWebSocketClient webSocket)
        {
            lock (sync)
            {
                mainWebSocket = webSocket;
                mainSocket = null;
            }
        }

        /// <summary>The second LAN connection becomes the second stream.</summary>
        public void SetSocketSecondObject(Socket socket)
        {
            lock (sync)
            {
                secondSocket = socket;
                secondWebSocket = null;
            }
        }

        /// <summary>The second relay websocket becomes the second stream.</summary>
        public void SetSocketSecondObject(RPCWebSocketClient_Con2 webSocket)
        {
            lock (sync)
            {
                secondWebSocket = webSocket;
                secondSocket = null;
            }
        }

        /// <summary>Whether the main connection is open.</summary>
        public bool CheckIfConnected()
        {
            lock (sync)
            {
                if (mainWebSocket != null)
                {
                    return mainWebSocket.isConnected;
                }
                if (mainSocket != null)
                {
                    try
                    {
                        // Readable with nothing to read means the peer has closed the connection.
                        return mainSocket.Connected && !(mainSocket.Poll(0, SelectMode.SelectRead) && mainSocket.Available == 0);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                return false;
            }
        }

        public void Send(byte[] data, int size)
        {
            Send(data, size, 0);
        }

        public void Send(byte[] data, int size, SocketFlags flags)
        {
            Send(data, size, 0, flags);
        }

        public void Send(byte[] data, int size, int con)
        {
            Send(data, size, con, SocketFlags.None);
        }

        public int Receive(ref byte[] buffer, int size)
        {
            return Receive(ref buffer, size, 0, 0);
        }

        public int Receive(ref byte[] buffer, int size, SocketFlags flags)
        {
            return Receive(ref buffer, size, 0, 0);
        }

        /// <summary>
        /// Reads exactly size bytes from the connection con (0 main, 1 second). timeout: 0 for
        /// the default wait, -1 to wait without end, else milliseconds.
        /// </summary>
        public int Receive(ref byte[] buffer, int size, int timeout, int con)
        {
            if (size <= 0)
            {
                return 0;
            }
            if (buffer == null || buffer.Length < size)
            {
                buffer = new byte[size];
            }
            int wait = timeout == 0 ? DefaultReceiveTimeout : timeout;
            Socket socket;
            ByteStream stream;
            GetChannel(con, out socket, out stream);

            int received = 0;
            if (stream != null)
            {
                while (received < size)
                {
                    int count;
                    try
                    {
                        count = stream.Read(buffer, received, size - received, wait < 0 ? -1 : wait);
                    }
                    catch (IOException)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    if (count == 0)
                    {
                        throw new SocketException((int)SocketError.TimedOut);
                    }
                    received += count;
                }
                return received;
            }

            socket.ReceiveTimeout = wait < 0 ? 0 : wait;
            while (received < size)
            {
                int count = socket.Receive(buffer, received, size - received, SocketFlags.None);
                if (count == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                received += count;
            }
            return received;
        }

        private void Send(byte[] data, int size, int con, SocketFlags flags)
        {
            Socket socket;
            ByteStream stream;
            GetChannel(con, out socket, out stream);
            if (stream != null)
            {
                bool sent;
                lock (sync)
                {
                    sent = con == 0 ? mainWebSocket.SendData(data, size) : secondWebSocket.SendData(data, size);
                }
                if (!sent)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                return;
            }
            int offset = 0;
            while (offset < size)
            {
                offset += socket.Send(data, offset, size - offset, flags);
            }
        }

        /// <summary>The LAN socket or the websocket's byte stream of the connection con.</summary>
        private void GetChannel(int con, out Socket socket, out ByteStream stream)
        {
            lock (sync)
            {
                socket = null;
                stream = null;
                if (con == 0)
                {
                    socket = mainSocket;
                    stream = mainWebSocket != null ? mainWebSocket.Stream : null;
                }
                else
                {
                    socket = secondSocket;
                    stream = secondWebSocket != null ? secondWebSocket.Stream : null;
                }
            }
            if (socket == null && stream == null)
            {
                throw new SocketException((int)SocketError.NotConnected);
            }
        }
    }
}
