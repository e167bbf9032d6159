using System;
using System.Collections.Concurrent;
using System.Threading;
using WebSocketSharp;

namespace WebSocketClient
{
    /// <summary>
    /// Websocket client for the broker and the relay, optionally through an HTTP proxy.
    /// Text messages are queued for the string receives; binary frames are kept as a byte
    /// stream for the socket-like receives of the file transfer.
    /// </summary>
    public class RPCWebSocketClient
    {
        private readonly WebSocket socket;
        private readonly BlockingCollection<string> textMessages = new BlockingCollection<string>();

        public bool isConnected { get; set; }

        public event EventHandler onDisconnected;

        /// <param name="proxy">"" for a direct connection, else "http://host:port".</param>
        /// <param name="isBroker">A broker's binary frames are read as UTF-8 text messages; otherwise (the
        /// relay and print connections) they form the byte stream.</param>
        public RPCWebSocketClient(string url, string proxy, string proxyUser, string proxyPassword, bool isBroker = true)
        {
            socket = new WebSocket(url);
            if (url.StartsWith("wss", StringComparison.OrdinalIgnoreCase))
            {
                socket.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
            }
            if (!string.IsNullOrEmpty(proxy))
            {
                socket.SetProxy(proxy, proxyUser, proxyPassword);
            }
            socket.OnMessage += (sender, e) =>
            {
                if (e.IsText)
                {
                    textMessages.Add(e.Data);
                }
                else if (e.IsBinary && isBroker)
                {
                    textMessages.Add(System.Text.Encoding.UTF8.GetString(e.RawData));
                }
                else if (e.IsBinary)
                {
                    Stream.Append(e.RawData);
                }
            };
            socket.OnClose += (sender, e) => Disconnected();
            socket.OnError += (sender, e) =>
            {
                if (socket.ReadyState != WebSocketState.Open)
                {
                    Disconnected();
                }
            };
            try
            {
                socket.Connect();
            }
            catch (Exception)
            {
            }
            isConnected = socket.ReadyState == WebSocketState.Open;
        }

        /// <summary>The binary frames received, in order.</summary>
        public ByteStream Stream { get; } = new ByteStream();

        private void Disconnected()
        {
            bool wasConnected = isConnected;
            isConnected = false;
            Stream.Close();
            textMessages.Add("ConnectionClosed");
            if (wasConnected)
            {
                onDisconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool SendData(string text)
        {
            if (socket.ReadyState != WebSocketState.Open)
            {
                return false;
            }
            try
            {
                socket.Send(text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SendData(byte[] data, int size)
        {
            if (socket.ReadyState != WebSocketState.Open)
            {
                return false;
            }
            byte[] frame = new byte[size];
            Buffer.BlockCopy(data, 0, frame, 0, size);
            try
            {
                socket.Send(frame);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits for the next text message. Returns "ConnectionClosed" once the socket is closed,
        /// and "Ping Failed..." when the connection has been silent for a minute and no longer
        /// answers a ping.
        /// </summary>
        public string RecieveDataAsString()
        {
            while (true)
            {
                if (textMessages.TryTake(out string message, TimeSpan.FromSeconds(60)))
                {
                    return message;
                }
                if (socket.ReadyState != WebSocketState.Open)
                {
                    return "ConnectionClosed";
                }
                if (!socket.Ping())
                {
                    return "Ping Failed...";
                }
            }
        }

        /// <summary>The broker's next message, or "" when the connection is closed.</summary>
        public string ReceiveDataForBroker()
        {
            string message = RecieveDataAsString();
            return message == "ConnectionClosed" || message == "Ping Failed..." ? "" : message;
        }

        public void CloseConnection()
        {
            isConnected = false;
            try
            {
                socket.Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
