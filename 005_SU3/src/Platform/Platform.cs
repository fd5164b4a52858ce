using System;
using System.Net;
using System.Net.Sockets;

namespace Platform
{
    public static class StringUtils
    {
        /// <summary>The last length characters of s, or all of it when it is shorter.</summary>
        public static string Right(string s, int length)
        {
            if (s == null)
                return null;

            return s.Length <= length ? s : s.Substring(s.Length - length);
        }
    }
}

namespace Platform.Network.Time
{
    /// <summary>
    /// One SNTP query (RFC 4330) to a time server on UDP port 123. Value is the offset of the
    /// server's clock from this one, or null when the server did not answer.
    /// </summary>
    public class NtpNetworkTimeClient
    {
        private const int Port = 123;
        private const int TimeoutMs = 3000;
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly string _host;

        public NtpNetworkTimeClient(string host)
        {
            _host = host;
        }

        public TimeSpan? Value { get; private set; }

        public void DoRun()
        {
            Value = null;
            byte[] packet = new byte[48];
            packet[0] = 0x1B; // no leap warning, version 3, client mode

            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = TimeoutMs;
                udp.Connect(_host, Port);
                DateTime sent = DateTime.UtcNow;
                udp.Send(packet, packet.Length);

                IPEndPoint remote = null;
                byte[] reply = udp.Receive(ref remote);
                DateTime received = DateTime.UtcNow;
                if (reply.Length < 48)
                    return;

                DateTime transmit = ReadTimestamp(reply, 40);
                DateTime serverReceive = ReadTimestamp(reply, 32);
                Value = TimeSpan.FromTicks(((serverReceive - sent) + (transmit - received)).Ticks / 2);
            }
        }

        private static DateTime ReadTimestamp(byte[] data, int offset)
        {
            ulong seconds = (ulong)data[offset] << 24 | (ulong)data[offset + 1] << 16 | (ulong)data[offset + 2] << 8 | data[offset + 3];
            ulong fraction = (ulong)data[offset + 4] << 24 | (ulong)data[offset + 5] << 16 | (ulong)data[offset + 6] << 8 | data[offset + 7];
            return Epoch.AddTicks((long)seconds * TimeSpan.TicksPerSecond + (long)(fraction * TimeSpan.TicksPerSecond >> 32));
        }
    }
}
