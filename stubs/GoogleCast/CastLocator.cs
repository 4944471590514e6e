// Replacement for the GoogleCast package's device discovery (no registry here serves the package).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace GoogleCast
{
    /// <summary>
    /// A Cast receiver that answered a discovery query.
    /// </summary>
    public class FoundReceiver
    {
        public string FriendlyName { get; set; }
        public string Model { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
    }

    /// <summary>
    /// Finds Cast receivers with an mDNS query for the _googlecast._tcp.local service. The query
    /// leaves from an ephemeral port, so receivers answer it straight back to that port (a
    /// legacy unicast answer, RFC 6762 section 6.7) and no multicast group is joined.
    /// </summary>
    public static class CastLocator
    {
        private const string ServiceName = "_googlecast._tcp.local";
        private const int TypeA = 1;
        private const int TypeTxt = 16;
        private const int TypeSrv = 33;
        private static readonly IPEndPoint MdnsGroup = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        /// <summary>
        /// Sends one query and reads answers for the given time; a receiver answering twice is
        /// listed once.
        /// </summary>
        public static async Task<List<FoundReceiver>> FindAsync(TimeSpan duration)
        {
            var found = new List<FoundReceiver>();
            using (var udpClient = new UdpClient(0))
            {
                var query = BuildQuery();
                await udpClient.SendAsync(query, query.Length, MdnsGroup);
                var end = DateTime.UtcNow + duration;
                while (true)
                {
                    var receive = udpClient.ReceiveAsync();
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || await Task.WhenAny(receive, Task.Delay(left)) != receive)
                        break;

                    FoundReceiver receiver;
                    try
                    {
                        receiver = ReadAnswer(receive.Result.Buffer, receive.Result.RemoteEndPoint.Address);
                    }
                    catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
                    {
                        continue;
                    }
                    if (receiver != null && !found.Any(r => r.Address == receiver.Address && r.Port == receiver.Port))
                        found.Add(receiver);
                }
            }
            return found;
        }

        /// <summary>
        /// Reads one mDNS answer: the port from the service's SRV record, fn (name) and md
        /// (model) from its TXT record, the address from an A record or else the answer's
        /// sender. Returns null when the answer holds no _googlecast SRV record.
        /// </summary>
        public static FoundReceiver ReadAnswer(byte[] packet, IPAddress sender)
        {
            var receiver = new FoundReceiver { Address = sender.ToString() };
            var questions = ReadUInt16(packet, 4);
            var records = ReadUInt16(packet, 6) + ReadUInt16(packet, 8) + ReadUInt16(packet, 10);
            var position = 12;
            for (var i = 0; i < questions; i++)
            {
                ReadName(packet, ref position);
                position += 4;
            }

            for (var i = 0; i < records; i++)
            {
                var name = ReadName(packet, ref position);
                var type = ReadUInt16(packet, position);
                var data = position + 10;
                var length = ReadUInt16(packet, position + 8);
                position = data + length;

                if (type == TypeA && length == 4)
                {
                    receiver.Address = new IPAddress(packet.Skip(data).Take(4).ToArray()).ToString();
                }
                else if (type == TypeSrv && name.EndsWith(ServiceName, StringComparison.OrdinalIgnoreCase))
                {
                    receiver.Port = ReadUInt16(packet, data + 4);
                }
                else if (type == TypeTxt)
                {
                    for (var entry = data; entry < data + length; entry += packet[entry] + 1)
                    {
                        var text = Encoding.UTF8.GetString(packet, entry + 1, packet[entry]);
                        if (text.StartsWith("fn="))
                            receiver.FriendlyName = text.Substring(3);
                        else if (text.StartsWith("md="))
                            receiver.Model = text.Substring(3);
                    }
                }
            }
            return receiver.Port != 0 ? receiver : null;
        }

        private static byte[] BuildQuery()
        {
            var query = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in ServiceName.Split('.'))
            {
                query.Add((byte)label.Length);
                query.AddRange(Encoding.ASCII.GetBytes(label));
            }
            // End of name, then type PTR (12) and class IN (1).
            query.AddRange(new byte[] { 0, 0, 12, 0, 1 });
            return query.ToArray();
        }

        /// <summary>
        /// Reads a name at position and moves past it. A label length with its two top bits set
        /// points to the rest of the name elsewhere in the packet.
        /// </summary>
        private static string ReadName(byte[] packet, ref int position)
        {
            var labels = new List<string>();
            var at = position;
            var jumped = false;
            while (packet[at] != 0)
            {
                if ((packet[at] & 0xC0) == 0xC0)
                {
                    if (!jumped)
                        position = at + 2;
                    jumped = true;
                    at = (packet[at] & 0x3F) << 8 | packet[at + 1];
                    continue;
                }
                labels.Add(Encoding.UTF8.GetString(packet, at + 1, packet[at]));
                at += packet[at] + 1;
            }
            if (!jumped)
                position = at + 1;
            return string.Join(".", labels);
        }

        private static int ReadUInt16(byte[] packet, int position)
        {
            return packet[position] << 8 | packet[position + 1];
        }
    }
}
