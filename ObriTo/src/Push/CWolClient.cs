using System;
using System.Globalization;
using System.Net.Sockets;

namespace ObriTo
{
    /// <summary>
    /// Sends the wake-on-LAN "magic packet" for one network card: 6 bytes of 0xFF followed by the
    /// card's 6-byte MAC address repeated 16 times, as one UDP datagram.
    /// </summary>
    public class CWolClient
    {
        private readonly byte[] macAddress;

        /// <param name="mac">12 hex digits, with or without ':', '-' or '.' separators.</param>
        public CWolClient(string mac)
        {
            string hex = (mac ?? string.Empty).Replace(":", "").Replace("-", "").Replace(".", "").Replace(" ", "");
            if (hex.Length != 12)
            {
                throw new ArgumentException("Invalid MAC address [" + mac + "]");
            }
            macAddress = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                macAddress[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
        }

        public void BroadcastMagicPacket(ref CBroadCastData data)
        {
            byte[] packet = new byte[6 + 16 * 6];
            for (int i = 0; i < 6; i++)
            {
                packet[i] = 0xFF;
            }
            for (int i = 0; i < 16; i++)
            {
                Buffer.BlockCopy(macAddress, 0, packet, 6 + i * 6, 6);
            }
            using (UdpClient client = new UdpClient())
            {
                client.EnableBroadcast = data.Broadcast;
                client.Send(packet, packet.Length, data.GetEndPoint());
            }
            RPCSuiteLog.WriteLogFile("WOL magic packet sent to " + data.Address + ":" + data.Port);
        }
    }
}
