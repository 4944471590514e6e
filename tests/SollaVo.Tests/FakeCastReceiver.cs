// Stand-in for a Cast receiver: TLS on loopback, answers from what it receives, records it all.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace SollaVo.Tests
{
    /// <summary>
    /// Accepts TLS connections on a loopback port and parses Cast frames. It records each message
    /// together with its target in Got, and answers launch, volume and media requests with statuses
    /// built from what it was last sent.
    /// </summary>
    class FakeCastReceiver : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back through Port.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly List<JObject> _got = new();
        /// <summary>
        /// A self-signed ECDSA certificate valid for one hour from creation.
        /// </summary>
        readonly X509Certificate2 _cert = new CertificateRequest("CN=cast", ECDsa.Create(), HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddHours(1));
        /// <summary>
        /// This holds the latest accepted connection, so Send and Push write only to the most
        /// recent client.
        /// </summary>
        Stream _ssl;
        /// <summary>
        /// These hold the last content id and player state, which later statuses report again.
        /// </summary>
        string _contentId, _state;
        /// <summary>
        /// Time is the position reported in MEDIA_STATUS. Tests set it, and LOAD and SEEK messages
        /// overwrite it with their currentTime.
        /// </summary>
        public double Time;

        public FakeCastReceiver()
        {
            _listener.Start();
            // Serve is not awaited and keeps accepting until the listener stops.
            _ = Serve();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        /// <summary>
        /// Returns a copy taken under the lock, so tests can enumerate it while the read task keeps
        /// adding.
        /// </summary>
        public List<JObject> Got { get { lock (_got) return _got.ToList(); } }
        /// <summary>
        /// Throws if no message of that type has arrived.
        /// </summary>
        public JObject Last(string type) => Got.Last(m => (string)m["type"] == type);

        async Task Serve()
        {
            while (true)
            {
                var ssl = new SslStream((await _listener.AcceptTcpClientAsync()).GetStream());
                await ssl.AuthenticateAsServerAsync(_cert);
                _ssl = ssl;
                _ = Read(ssl);
            }
        }

        async Task Read(Stream s)
        {
            // Each frame starts with a 4-byte big-endian length, but only the low two bytes are
            // read, so a body is at most 65535 bytes.
            var head = new byte[4];
            while (true)
            {
                await s.ReadExactlyAsync(head);
                var body = new byte[head[2] << 8 | head[3]];
                await s.ReadExactlyAsync(body);
                // Holds the string fields by field number: 2 is the source, 3 the destination, 4
                // the namespace and 6 the JSON payload. Field numbers above 6 would overflow the
                // array.
                var f = new string[7];
                for (int p = 0, n; p < body.Length; p += n)
                {
                    // The key byte carries the field number in its high bits and the wire type in
                    // its low three. For wire type 0 the byte already read is the value, so it is
                    // skipped.
                    int key = body[p++];
                    n = body[p++];
                    if ((key & 7) == 0) { n = 0; continue; }
                    // Two-byte length varint: for example 0x96 0x01 gives 150 - 128 + (1 << 7) =
                    // 150. Lengths up to 16383 fit.
                    if (n > 127) n = n - 128 + (body[p++] << 7);
                    f[key >> 3] = Encoding.UTF8.GetString(body, p, n);
                }
                Answer(f[2], f[3], f[4], JObject.Parse(f[6]));
            }
        }

        void Answer(string from, string to, string ns, JObject m)
        {
            // The destination is stored with the message so tests can tell whether it went to
            // receiver-0 or to the app's transport.
            m["to"] = to;
            lock (_got) _got.Add(m);
            var id = m["requestId"];
            var type = (string)m["type"];
            // LAUNCH is answered with a receiver status listing the requested app under transport
            // "web-5".
            if (type == "LAUNCH")
                Send(ns, new { type = "RECEIVER_STATUS", requestId = id, status = new { applications = new[] { new { appId = m["appId"], transportId = "web-5" } } } }, to);
            else if (type == "SET_VOLUME")
                Send(ns, new { type = "RECEIVER_STATUS", requestId = id, status = new { volume = m["volume"] } }, to);
            else if (ns.EndsWith("media"))
            {
                // LOAD carries media and QUEUE_LOAD carries items, whose first entry supplies the
                // content id. Messages with neither keep the previous id.
                var media = m["media"] ?? m["items"]?[0]["media"];
                _contentId = (string)media?["contentId"] ?? _contentId;
                Time = (double?)m["currentTime"] ?? Time;
                // PAUSE reports PAUSED, GET_STATUS repeats the last state and any other media
                // request reports PLAYING, each echoing the request id.
                Push(type == "PAUSE" ? "PAUSED" : type == "GET_STATUS" ? _state : "PLAYING", null, id);
            }
        }

        public void Push(string state = "PLAYING", string reason = null, JToken id = null)
        {
            // _state = state keeps the pushed state for later GET_STATUS answers. The session id
            // is always 7, and the lock is reentrant with the one in Send.
            lock (_got)
                Send("urn:x-cast:com.google.cast.media", new { type = "MEDIA_STATUS", requestId = id ?? 0, status = new[] { new { mediaSessionId = 7, playerState = _state = state, idleReason = reason, currentTime = Time, media = new { contentId = _contentId } } } });
        }

        public void Send(string ns, object payload, string from = "web-5")
        {
            var body = new MemoryStream();
            // Fixed leading fields come first: 8 is field 1 and 40 is field 5, both wire type 0
            // with value 0.
            body.Write(new byte[] { 8, 0, 40, 0 });
            foreach (var (k, v) in new[] { (2, from), (3, "sender-0"), (4, ns), (6, JsonConvert.SerializeObject(payload)) })
            {
                var b = Encoding.UTF8.GetBytes(v);
                // Wire type 2 marks a length-delimited field.
                body.WriteByte((byte)(k << 3 | 2));
                // A length over 127 takes two varint bytes: the low 7 bits with the continuation
                // bit set, then the rest. For example 300 gives 0xAC 0x02.
                if (b.Length > 127) body.WriteByte((byte)(b.Length | 128));
                body.WriteByte((byte)(b.Length >> (b.Length > 127 ? 7 : 0)));
                body.Write(b);
            }
            // The body gets a 4-byte big-endian length prefix. The lock stops pushes and answers
            // from interleaving their frames.
            lock (_got) _ssl.Write(new byte[] { 0, 0, (byte)(body.Length >> 8), (byte)body.Length }.Concat(body.ToArray()).ToArray());
        }

        public void Dispose()
        {
            _listener.Stop();
            // _ssl is null if no client ever connected.
            _ssl?.Dispose();
        }
    }
}
