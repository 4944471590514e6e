// Replacement for the GoogleCast package's sender side (no registry here serves the package).
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace GoogleCast
{
    /// <summary>
    /// One Cast v2 message: a protobuf CastMessage with a text payload, framed on the wire by its
    /// length as 4 big-endian bytes. The six fields are encoded by hand; binary payloads are not
    /// used by the media protocol and are skipped when read.
    /// </summary>
    internal class CastMessage
    {
        public string SourceId { get; set; }
        public string DestinationId { get; set; }
        public string Namespace { get; set; }
        public string Payload { get; set; }

        /// <summary>
        /// The frame to send. protocol_version (field 1) and payload_type (field 5) are written
        /// as 0: CASTV2_1_0 and STRING.
        /// </summary>
        public byte[] ToFrame()
        {
            var body = new MemoryStream();
            body.Write(new byte[] { 1 << 3, 0 }, 0, 2);
            WriteString(body, 2, SourceId);
            WriteString(body, 3, DestinationId);
            WriteString(body, 4, Namespace);
            body.Write(new byte[] { 5 << 3, 0 }, 0, 2);
            WriteString(body, 6, Payload);

            var length = (int)body.Length;
            var frame = new byte[4 + length];
            frame[0] = (byte)(length >> 24);
            frame[1] = (byte)(length >> 16);
            frame[2] = (byte)(length >> 8);
            frame[3] = (byte)length;
            body.Position = 0;
            body.Read(frame, 4, length);
            return frame;
        }

        /// <summary>
        /// Reads the next frame. Returns null when the stream ends.
        /// </summary>
        public static async Task<CastMessage> ReadAsync(Stream stream)
        {
            var header = await ReadExactlyAsync(stream, 4);
            if (header == null)
                return null;
            var body = await ReadExactlyAsync(stream, header[0] << 24 | header[1] << 16 | header[2] << 8 | header[3]);
            if (body == null)
                return null;

            var message = new CastMessage();
            var position = 0;
            while (position < body.Length)
            {
                var key = ReadVarint(body, ref position);
                if ((key & 7) == 0)
                {
                    ReadVarint(body, ref position);
                    continue;
                }
                if ((key & 7) != 2)
                    throw new InvalidDataException("Unexpected protobuf wire type " + (key & 7));

                var length = (int)ReadVarint(body, ref position);
                var text = Encoding.UTF8.GetString(body, position, length);
                position += length;
                switch (key >> 3)
                {
                    case 2: message.SourceId = text; break;
                    case 3: message.DestinationId = text; break;
                    case 4: message.Namespace = text; break;
                    case 6: message.Payload = text; break;
                }
            }
            return message;
        }

        private static void WriteString(Stream stream, int field, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            stream.WriteByte((byte)(field << 3 | 2));
            for (var length = (uint)bytes.Length; ; length >>= 7)
            {
                if (length < 0x80)
                {
                    stream.WriteByte((byte)length);
                    break;
                }
                stream.WriteByte((byte)(length | 0x80));
            }
            stream.Write(bytes, 0, bytes.Length);
        }

        private static ulong ReadVarint(byte[] buffer, ref int position)
        {
            ulong value = 0;
            for (var shift = 0; ; shift += 7)
            {
                var b = buffer[position++];
                value |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80)
                    return value;
            }
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }
    }
}
