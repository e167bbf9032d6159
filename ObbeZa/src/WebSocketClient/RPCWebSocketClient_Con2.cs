using System;
using WebSocketClient;

namespace WebSocketClient_Con2
{
    /// <summary>
    /// The relay websocket of the second transfer stream. It is the same client as the main
    /// connection, under the members the second stream is reached by.
    /// </summary>
    public class RPCWebSocketClient_Con2
    {
        private readonly RPCWebSocketClient client;

        public event EventHandler onDisconnected_Con2;

        public RPCWebSocketClient_Con2(string url, string proxy, string proxyUser, string proxyPassword, bool isBroker = false)
        {
            client = new RPCWebSocketClient(url, proxy, proxyUser, proxyPassword, isBroker);
            client.onDisconnected += (sender, e) => onDisconnected_Con2?.Invoke(this, e);
        }

        public bool isConnected_Con2
        {
            get { return client.isConnected; }
            set { client.isConnected = value; }
        }

        /// <summary>The binary frames received, in order.</summary>
        public ByteStream Stream
        {
            get { return client.Stream; }
        }

        public bool SendData(byte[] data, int size)
        {
            return client.SendData(data, size);
        }

        public void CloseConnection()
        {
            client.CloseConnection();
        }
    }
}
