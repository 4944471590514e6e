using log4net;
using SollaVo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SollaVo.WebService
{
    /// <summary>
    /// The small HTTP server at NetworkHelper.GetAssetsApiAddress() from which the devices load
    /// each asset. It listens with a TcpListener on all interfaces, since HttpListener would need a
    /// URL reservation (administrator rights) on Windows. One request per connection, each on its
    /// own task.
    /// </summary>
    class AssetWebService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Matches only a single range "bytes=start-" or "bytes=start-end". Suffix ranges such as
        /// "bytes=-500" and lists of ranges do not match, and they get the whole file with 200.
        /// </summary>
        private static readonly Regex RangePattern = new Regex(@"^bytes=(\d+)-(\d*)$");
        private const int BufferSize = 64 * 1024;

        private TcpListener _listener;

        public static AssetWebService Instance { get; } = new AssetWebService();

        public void Start()
        {
            // A second Start while running does nothing.
            if (_listener != null)
                return;
            _listener = new TcpListener(IPAddress.Any, NetworkHelper.Port);
            _listener.Start();
            log.Info("Asset web service listening on port " + NetworkHelper.Port);
            // The loop keeps its own listener, so a Stop followed by a new Start does not hand the
            // new listener to the old loop.
            var listener = _listener;
            Task.Run(() => AcceptLoop(listener));
        }

        public void Stop()
        {
            _listener?.Stop();
            _listener = null;
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException || e is InvalidOperationException)
                {
                    // Stop closed the listener.
                    return;
                }
                // Not awaited, so the next connection is accepted while this one is served.
                _ = Task.Run(() => Handle(client));
            }
        }

        private void Handle(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // A client that sends no request within 10 s ends with an IOException instead
                    // of holding the task.
                    client.ReceiveTimeout = 10000;
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var requestLine = (reader.ReadLine() ?? string.Empty).Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string line;
                    // Headers end at the blank line, or at end of stream when ReadLine returns
                    // null.
                    while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        var colon = line.IndexOf(':');
                        if (colon > 0)
                            headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    // A request line without a path gets no response; the connection is just
                    // closed.
                    if (requestLine.Length < 2)
                        return;
                    headers.TryGetValue("Range", out var range);
                    Respond(stream, requestLine[0], requestLine[1], range);
                }
                catch (IOException e)
                {
                    // Devices drop connections all the time, for example when they seek.
                    log.Debug("Asset connection ended: " + e.Message);
                }
                catch (Exception e)
                {
                    log.Error("Asset request failed", e);
                }
            }
        }

        private static void Respond(NetworkStream stream, string method, string path, string range)
        {
            if (method != "GET" && method != "HEAD")
            {
                WriteHead(stream, "405 Method Not Allowed", "Allow: GET, HEAD\r\nContent-Length: 0\r\n");
                return;
            }
            var head = method == "HEAD";
            var asset = FindAsset(path, out var networkPath);
            // The converted file, when there is one, is served instead of the source.
            var convertedPath = asset?.ConvertedFilePath;
            var filePath = convertedPath ?? asset?.SourceFilePath;
            if (filePath == null || !File.Exists(filePath))
            {
                WriteHead(stream, "404 Not Found", "Content-Length: 0\r\n");
                return;
            }

            var contentType = "Content-Type: " + AssetHelper.GetContentType(networkPath) + "\r\n";
            // The sharing flags let ffmpeg keep writing the file and let the source be moved or
            // deleted while it is read.
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (convertedPath != null)
                {
                    // The length is unknown while ffmpeg writes: the body ends when the connection closes.
                    WriteHead(stream, "200 OK", contentType);
                    if (!head)
                        SendGrowingFile(file, stream, asset);
                    return;
                }

                // Example: with a length of 200000, "bytes=10-19" sends 10 bytes with
                // "Content-Range: bytes 10-19/200000", and "bytes=10-" sends up to byte 199999. An
                // end past the file is cut to the last byte. For an empty file, end is -1, so any
                // range gives 416.
                long length = file.Length, start = 0, end = length - 1;
                var status = "200 OK";
                var extra = contentType + "Accept-Ranges: bytes\r\n";
                var match = RangePattern.Match(range ?? string.Empty);
                if (match.Success)
                {
                    // A number too large for long throws, and Handle logs it as a failed request.
                    start = long.Parse(match.Groups[1].Value);
                    if (match.Groups[2].Value.Length > 0)
                        end = Math.Min(end, long.Parse(match.Groups[2].Value));
                    if (start > end)
                    {
                        WriteHead(stream, "416 Range Not Satisfiable", "Content-Range: bytes */" + length + "\r\nContent-Length: 0\r\n");
                        return;
                    }
                    status = "206 Partial Content";
                    extra += "Content-Range: bytes " + start + "-" + end + "/" + length + "\r\n";
                }
                WriteHead(stream, status, extra + "Content-Length: " + (end - start + 1) + "\r\n");
                if (head)
                    return;
                file.Position = start;
                Send(file, stream, end - start + 1, asset);
            }
        }

        /// <summary>
        /// Finds the asset under the server's own origin plus the request path: first as sent, then
        /// unescaped (devices send "%20" for a space) with '#' kept as "%23" the way
        /// TrackViewModel.NetworkPath stores it.
        /// </summary>
        private static IAsset FindAsset(string path, out string networkPath)
        {
            var origin = new Uri(NetworkHelper.GetAssetsApiAddress()).GetLeftPart(UriPartial.Authority);
            networkPath = origin + path;
            var asset = AssetHelper.GetAsset(networkPath);
            if (asset == null)
            {
                networkPath = origin + Uri.UnescapeDataString(path).Replace("#", "%23");
                asset = AssetHelper.GetAsset(networkPath);
            }
            return asset;
        }

        private static void WriteHead(NetworkStream stream, string status, string headers)
        {
            // Each connection carries one request, so every response says so.
            var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + headers + "Connection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void Send(Stream file, NetworkStream stream, long count, IAsset asset)
        {
            var buffer = new byte[BufferSize];
            int read;
            // The read size is capped at the buffer length, so the cast to int never overflows.
            // The loop stops early when the file ends.
            while (count > 0 && (read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) > 0)
            {
                stream.Write(buffer, 0, read);
                // Counts only bytes actually written, so a range adds just its own length.
                asset.StreamedData += read;
                count -= read;
            }
        }

        /// <summary>
        /// Follows the conversion's output as ffmpeg writes it. IsConverting is read before each
        /// pass, so the pass after the conversion ends still sends the file to its end.
        /// </summary>
        private static void SendGrowingFile(Stream file, NetworkStream stream, IAsset asset)
        {
            while (true)
            {
                var converting = ConversionManager.Instance.IsConverting;
                Send(file, stream, long.MaxValue, asset);
                if (!converting)
                    return;
                Thread.Sleep(200);
            }
        }
    }
}
