using System.Net;

namespace ObriTo
{
    /// <summary>
    /// Where a wake-on-LAN packet goes: the UDP port and the IP address (empty: the broadcast
    /// address), and whether the socket may send to a broadcast address.
    /// </summary>
    public class CBroadCastData
    {
        public int Port { get; private set; }
        public bool Broadcast { get; private set; }
        public string Address { get; private set; }

        public CBroadCastData(int port, bool broadcast, string address)
        {
            Port = port;
            Broadcast = broadcast;
            Address = string.IsNullOrEmpty(address) ? IPAddress.Broadcast.ToString() : address.Trim();
        }

        public IPEndPoint GetEndPoint()
        {
            return new IPEndPoint(IPAddress.Parse(Address), Port);
        }
    }
}
