// Replacement for the GoogleCast package's sender side (no registry here serves the package).
using GoogleCast.Models.Media;
using GoogleCast.Models.Receiver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace GoogleCast
{
    /// <summary>
    /// A sender's connection to one Cast receiver, with the default media receiver app launched
    /// on it. Requests carry a requestId and wait for the answer with that id. Every MEDIA_STATUS
    /// of the loaded media session updates the MediaStatus that the load returned, so that
    /// object stays live.
    /// </summary>
    public class CastChannel : IDisposable
    {
        private const string ConnectionNamespace = "urn:x-cast:com.google.cast.tp.connection";
        private const string HeartbeatNamespace = "urn:x-cast:com.google.cast.tp.heartbeat";
        private const string ReceiverNamespace = "urn:x-cast:com.google.cast.receiver";
        private const string MediaNamespace = "urn:x-cast:com.google.cast.media";
        private const string DefaultMediaReceiver = "CC1AD845";
        private const string SenderId = "sender-0";
        private const string ReceiverId = "receiver-0";
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        private static readonly JsonSerializer _json = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        });

        private readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _pendingRequests = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        private readonly object _writeLock = new object();
        private readonly TcpClient _tcpClient = new TcpClient();
        private SslStream _stream;
        private string _transportId;
        private int _lastRequestId;
        private volatile bool _isConnected;

        private CastChannel()
        {
        }

        public bool IsConnected => _isConnected;

        /// <summary>
        /// The status of the media that the last load started; null before any load.
        /// </summary>
        public MediaStatus MediaStatus { get; private set; }

        /// <summary>
        /// Raised when the loaded media goes IDLE with idleReason FINISHED. It is raised on the
        /// thread pool, so a handler can't hold up the reading of the connection.
        /// </summary>
        public event EventHandler MediaFinished;

        /// <summary>
        /// Opens TLS to the receiver (its self-signed certificate is accepted), connects to it,
        /// launches the default media receiver and connects to that app's transportId.
        /// </summary>
        public static async Task<CastChannel> ConnectAsync(string host, int port)
        {
            var channel = new CastChannel();
            try
            {
                await channel.OpenAsync(host, port);
                return channel;
            }
            catch
            {
                channel.Dispose();
                throw;
            }
        }

        private async Task OpenAsync(string host, int port)
        {
            await _tcpClient.ConnectAsync(host, port);
            _stream = new SslStream(_tcpClient.GetStream(), false, (sender, certificate, chain, errors) => true);
            await _stream.AuthenticateAsClientAsync(host, null, SslProtocols.Tls12, false);
            _isConnected = true;
            _ = ReceiveAsync();

            Send(ConnectionNamespace, ReceiverId, new JObject { ["type"] = "CONNECT" });
            var answer = await RequestAsync(ReceiverNamespace, ReceiverId, new JObject { ["type"] = "LAUNCH", ["appId"] = DefaultMediaReceiver }, "RECEIVER_STATUS");
            var app = answer["status"]?["applications"]?.FirstOrDefault(a => (string)a["appId"] == DefaultMediaReceiver);
            _transportId = (string)app?["transportId"] ?? throw new InvalidOperationException("The receiver did not start the default media receiver.");
            Send(ConnectionNamespace, _transportId, new JObject { ["type"] = "CONNECT" });
        }

        /// <summary>
        /// Loads one item and starts it at currentTime (in seconds).
        /// </summary>
        public Task<MediaStatus> LoadAsync(MediaInformation media, double currentTime)
        {
            return LoadAsync(new JObject
            {
                ["type"] = "LOAD",
                ["media"] = JObject.FromObject(media, _json),
                ["currentTime"] = currentTime,
                ["autoplay"] = true
            }, media);
        }

        /// <summary>
        /// Loads the items as the receiver's queue, starting with the first.
        /// </summary>
        public Task<MediaStatus> QueueLoadAsync(IEnumerable<MediaInformation> items, RepeatMode repeatMode)
        {
            var list = items.ToList();
            return LoadAsync(new JObject
            {
                ["type"] = "QUEUE_LOAD",
                ["items"] = new JArray(list.Select(m => new JObject { ["media"] = JObject.FromObject(m, _json), ["autoplay"] = true })),
                ["startIndex"] = 0,
                ["repeatMode"] = repeatMode == RepeatMode.RepeatAll ? "REPEAT_ALL" : "REPEAT_OFF"
            }, list.FirstOrDefault());
        }

        /// <summary>
        /// The answer's status becomes the live MediaStatus. A receiver may leave the media out of
        /// it, then the media sent stands in.
        /// </summary>
        private async Task<MediaStatus> LoadAsync(JObject request, MediaInformation media)
        {
            var answer = await RequestAsync(MediaNamespace, _transportId, request, "MEDIA_STATUS");
            var status = answer["status"]?.FirstOrDefault()?.ToObject<MediaStatus>(_json)
                ?? throw new InvalidOperationException("The receiver reported no media after " + request["type"] + ".");
            status.Media = status.Media ?? media;
            MediaStatus = status;
            return status;
        }

        public Task<MediaStatus> PlayAsync() => MediaRequestAsync(new JObject { ["type"] = "PLAY" });

        public Task<MediaStatus> PauseAsync() => MediaRequestAsync(new JObject { ["type"] = "PAUSE" });

        public Task<MediaStatus> StopAsync() => MediaRequestAsync(new JObject { ["type"] = "STOP" });

        public Task<MediaStatus> SeekAsync(double seconds) => MediaRequestAsync(new JObject { ["type"] = "SEEK", ["currentTime"] = seconds });

        /// <summary>
        /// Asks for the media status; the answer updates MediaStatus like any MEDIA_STATUS.
        /// </summary>
        public Task<MediaStatus> GetMediaStatusAsync() => MediaRequestAsync(new JObject { ["type"] = "GET_STATUS" });

        /// <summary>
        /// Sends a request on the loaded media session and returns the live MediaStatus, which
        /// the answer has updated.
        /// </summary>
        private async Task<MediaStatus> MediaRequestAsync(JObject request)
        {
            var status = MediaStatus ?? throw new InvalidOperationException("No media is loaded.");
            request["mediaSessionId"] = status.MediaSessionId;
            await RequestAsync(MediaNamespace, _transportId, request, "MEDIA_STATUS");
            return status;
        }

        /// <summary>
        /// Sets the receiver's volume, from 0 to 1.
        /// </summary>
        public async Task<ReceiverStatus> SetVolumeAsync(float level)
        {
            var answer = await RequestAsync(ReceiverNamespace, ReceiverId, new JObject { ["type"] = "SET_VOLUME", ["volume"] = new JObject { ["level"] = level } }, "RECEIVER_STATUS");
            return new ReceiverStatus { Volume = (float)answer["status"]["volume"]["level"] };
        }

        /// <summary>
        /// Ends the virtual connections with CLOSE, then the TLS connection. A connection that
        /// is already gone is just released.
        /// </summary>
        public void Close()
        {
            try
            {
                if (_transportId != null)
                    Send(ConnectionNamespace, _transportId, new JObject { ["type"] = "CLOSE" });
                Send(ConnectionNamespace, ReceiverId, new JObject { ["type"] = "CLOSE" });
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            Dispose();
        }

        public void Dispose()
        {
            _isConnected = false;
            _stream?.Dispose();
            _tcpClient.Dispose();
        }

        private async Task<JObject> RequestAsync(string ns, string destinationId, JObject request, string answerType)
        {
            var requestId = Interlocked.Increment(ref _lastRequestId);
            var answer = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingRequests[requestId] = answer;
            request["requestId"] = requestId;
            try
            {
                Send(ns, destinationId, request);
                if (await Task.WhenAny(answer.Task, Task.Delay(RequestTimeout)) != answer.Task)
                    throw new TimeoutException("The receiver did not answer " + request["type"] + ".");
            }
            finally
            {
                _pendingRequests.TryRemove(requestId, out _);
            }

            var message = await answer.Task;
            if ((string)message["type"] != answerType)
                throw new InvalidOperationException("The receiver answered " + request["type"] + " with " + message["type"] + ".");
            return message;
        }

        private void Send(string ns, string destinationId, JObject payload)
        {
            var frame = new CastMessage
            {
                SourceId = SenderId,
                DestinationId = destinationId,
                Namespace = ns,
                Payload = payload.ToString(Formatting.None)
            }.ToFrame();
            lock (_writeLock)
            {
                _stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>
        /// Reads messages until the connection ends; then every waiting request fails.
        /// </summary>
        private async Task ReceiveAsync()
        {
            Exception error = null;
            try
            {
                CastMessage message;
                while ((message = await CastMessage.ReadAsync(_stream)) != null)
                    Dispatch(message);
            }
            catch (Exception e)
            {
                error = e;
            }

            _isConnected = false;
            foreach (var request in _pendingRequests.Values)
                request.TrySetException(new IOException("The connection to the receiver ended.", error));
        }

        private void Dispatch(CastMessage message)
        {
            var payload = JObject.Parse(message.Payload);
            var type = (string)payload["type"];
            if (message.Namespace == HeartbeatNamespace && type == "PING")
                Send(HeartbeatNamespace, message.SourceId, new JObject { ["type"] = "PONG" });
            else if (message.Namespace == ConnectionNamespace && type == "CLOSE")
                Dispose();
            else if (message.Namespace == MediaNamespace && type == "MEDIA_STATUS")
                UpdateMediaStatus(payload);

            if (_pendingRequests.TryGetValue((int?)payload["requestId"] ?? 0, out var request))
                request.TrySetResult(payload);
        }

        /// <summary>
        /// Only statuses of the loaded media session are taken; fields a status leaves out keep
        /// their value.
        /// </summary>
        private void UpdateMediaStatus(JObject payload)
        {
            var status = MediaStatus;
            var entry = payload["status"]?.FirstOrDefault(s => status != null && (long?)s["mediaSessionId"] == status.MediaSessionId);
            if (entry == null)
                return;

            var wasIdle = status.PlayerState == "IDLE";
            _json.Populate(entry.CreateReader(), status);
            if (!wasIdle && status.PlayerState == "IDLE" && status.IdleReason == "FINISHED")
                Task.Run(() => MediaFinished?.Invoke(this, EventArgs.Empty));
        }
    }
}
