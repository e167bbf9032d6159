using System.Net;
using System.Net.Sockets;

namespace ObriTo
{
    /// <summary>
    /// Where a wake-on-LAN packet goes: the UDP port and the address (a broadcast address, an
    /// IP address or a host name), and whether the socket may send to a broadcast address.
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

        /// <summary>The address as an IP end point; a host name is resolved to its first IPv4 address.</summary>
        public IPEndPoint GetEndPoint()
        {
            IPAddress ip;
            if (!IPAddress.TryParse(Address, out ip))
            {
                ip = IPAddress.Broadcast;
                foreach (IPAddress candidate in Dns.GetHostAddresses(Address))
                {
                    if (candidate.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ip = candidate;
                        break;
                    }
                }
            }
            return new IPEndPoint(ip, Port);
        }
    }
}
