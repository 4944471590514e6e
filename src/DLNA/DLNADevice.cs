using GoogleCast.Models.Media;
using GoogleCast.Models.Receiver;
using log4net;
using SollaVo.Chromecast;
using SollaVo.Player;
using SollaVo.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SollaVo.DLNA
{
    /// <summary>
    /// A UPnP media renderer, driven by SOAP actions on its AVTransport and RenderingControl
    /// services. While media is loaded it polls the renderer every second and keeps the status
    /// that the load returned up to date.
    /// </summary>
    class DLNADevice : IConnectedDevice
    {
        #region Fields

        private const string MediaRendererType = "urn:schemas-upnp-org:device:MediaRenderer:1";
        private const string AVTransportType = "urn:schemas-upnp-org:service:AVTransport:";
        private const string RenderingControlType = "urn:schemas-upnp-org:service:RenderingControl:";
        private static readonly XNamespace DeviceNs = "urn:schemas-upnp-org:device-1-0";
        private static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly TimeSpan SearchTime = TimeSpan.FromSeconds(3);
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _avTransportType;
        private readonly string _renderingControlType;
        private MediaStatus _status;
        private CancellationTokenSource _polling;

        #endregion

        #region Constructor

        /// <summary>
        /// Reads a renderer's description: the device that holds the AVTransport service (the root
        /// or an embedded one) gives the names, and control URLs are resolved against URLBase when
        /// the description has one, else against the address it was fetched from.
        /// </summary>
        internal DLNADevice(Uri location, XDocument description)
        {
            var services = description.Descendants(DeviceNs + "service").ToList();
            var avTransport = services.FirstOrDefault(s => ((string)s.Element(DeviceNs + "serviceType"))?.StartsWith(AVTransportType) == true)
                ?? throw new InvalidDataException("The device at " + location + " has no AVTransport service");
            var renderingControl = services.FirstOrDefault(s => ((string)s.Element(DeviceNs + "serviceType"))?.StartsWith(RenderingControlType) == true);
            var device = avTransport.Parent.Parent;
            var urlBase = (string)description.Root.Element(DeviceNs + "URLBase");
            var baseUri = string.IsNullOrWhiteSpace(urlBase) ? location : new Uri(urlBase.Trim());

            FriendlyName = (string)device.Element(DeviceNs + "friendlyName");
            Model = (string)device.Element(DeviceNs + "modelName");
            Manufacturer = (string)device.Element(DeviceNs + "manufacturer");
            Address = location.Host;
            EnableTranscoding = true;
            _avTransportType = (string)avTransport.Element(DeviceNs + "serviceType");
            AVTransportUrl = new Uri(baseUri, ((string)avTransport.Element(DeviceNs + "controlURL")).Trim());
            if (renderingControl != null)
            {
                _renderingControlType = (string)renderingControl.Element(DeviceNs + "serviceType");
                RenderingControlUrl = new Uri(baseUri, ((string)renderingControl.Element(DeviceNs + "controlURL")).Trim());
            }
        }

        #endregion

        #region Properties

        public string FriendlyName { get; }
        public bool EnableTranscoding { get; }
        public string Address { get; }
        public string Model { get; }
        public string Manufacturer { get; }
        internal Uri AVTransportUrl { get; }

        /// <summary>
        /// Null when the renderer has no RenderingControl service; SetVolume then fails.
        /// </summary>
        internal Uri RenderingControlUrl { get; }

        #endregion

        #region Discovery

        /// <summary>
        /// Sends one SSDP M-SEARCH for media renderers and listens for answers for a few seconds.
        /// Each distinct LOCATION is fetched once; a renderer whose description can't be read or
        /// has no AVTransport is left out.
        /// </summary>
        public static async Task<List<DLNADevice>> FindDevicesAsync()
        {
            var locations = new HashSet<Uri>();
            using (var udp = new UdpClient(0))
            {
                var request = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + MediaRendererType + "\r\n\r\n");
                await udp.SendAsync(request, request.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
                var searchEnd = Task.Delay(SearchTime);
                while (true)
                {
                    var receive = udp.ReceiveAsync();
                    if (await Task.WhenAny(receive, searchEnd) == searchEnd)
                    {
                        // Disposing the client ends the pending receive; its fault is observed here.
                        _ = receive.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        break;
                    }
                    var location = ReadLocation(Encoding.ASCII.GetString((await receive).Buffer));
                    if (location != null)
                        locations.Add(location);
                }
            }

            var devices = new List<DLNADevice>();
            foreach (var location in locations)
            {
                try
                {
                    devices.Add(await LoadAsync(location));
                }
                catch (Exception e)
                {
                    log.Warn("Skipping the renderer at " + location, e);
                }
            }
            return devices;
        }

        /// <summary>
        /// The LOCATION header of an SSDP answer (the name in any case), or null when there is
        /// none or it is not an absolute URL.
        /// </summary>
        internal static Uri ReadLocation(string answer)
        {
            var value = answer.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Where(line => line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                .Select(line => line.Substring("LOCATION:".Length).Trim())
                .FirstOrDefault();
            return Uri.TryCreate(value, UriKind.Absolute, out var location) ? location : null;
        }

        /// <summary>
        /// Fetches the description at a LOCATION and makes the device from it.
        /// </summary>
        internal static async Task<DLNADevice> LoadAsync(Uri location)
        {
            return new DLNADevice(location, XDocument.Parse(await _http.GetStringAsync(location)));
        }

        #endregion

        #region IConnectedDevice

        /// <summary>
        /// Sets the item's address on the renderer, escaped (a file name may hold spaces or
        /// letters a URI can't), with DIDL-Lite metadata and plays it, then seeks to startTime
        /// when it is above 0. A renderer that refuses that early seek plays from the start. The
        /// returned status, whose ContentId is the address as it is, is updated by the polling
        /// until the next load.
        /// </summary>
        public async Task<MediaStatus> LoadMedia(PlaylistItem playlistItem, float startTime)
        {
            StopPolling();
            var address = playlistItem.NetworkPath;
            var uri = new Uri(address).AbsoluteUri;
            var title = playlistItem.FilePath != null ? Path.GetFileNameWithoutExtension(playlistItem.FilePath) : address;
            await SendAsync(AVTransportUrl, _avTransportType, "SetAVTransportURI",
                ("CurrentURI", uri), ("CurrentURIMetaData", GetMetadata(title, uri, AssetHelper.GetContentType(address))));
            await SendAsync(AVTransportUrl, _avTransportType, "Play", ("Speed", "1"));
            if (startTime > 0)
            {
                try
                {
                    await Seek(startTime);
                }
                catch (Exception e)
                {
                    log.Warn("The renderer refused to start at " + startTime + " s", e);
                }
            }

            _status = new MediaStatus { Media = new MediaInformation { ContentId = address } };
            StartPolling();
            return _status;
        }

        /// <summary>
        /// A renderer plays one item at a time: this loads the first item, and MediaPlayer's
        /// auto-advance plays the rest.
        /// </summary>
        public Task<MediaStatus> QueueLoadMedia(RepeatMode repeatMode, Playlist playlist)
        {
            return LoadMedia(playlist.PlaylistItems.First(), 0);
        }

        public async Task<MediaStatus> Pause()
        {
            await SendAsync(AVTransportUrl, _avTransportType, "Pause");
            return _status;
        }

        /// <summary>
        /// Resumes the loaded media; after a Stop this also starts the polling again.
        /// </summary>
        public async Task<MediaStatus> Play()
        {
            await SendAsync(AVTransportUrl, _avTransportType, "Play", ("Speed", "1"));
            if (_status != null && _polling == null)
                StartPolling();
            return _status;
        }

        /// <summary>
        /// Ends the polling before the renderer is told to stop, so this stop never counts as the
        /// media finishing.
        /// </summary>
        public async Task<MediaStatus> Stop()
        {
            StopPolling();
            await SendAsync(AVTransportUrl, _avTransportType, "Stop");
            return _status;
        }

        /// <summary>
        /// Seeks to a position from the start, sent as h:mm:ss (3725.4 s gives 1:02:05).
        /// </summary>
        public async Task<MediaStatus> Seek(double seconds)
        {
            var time = TimeSpan.FromSeconds(seconds);
            var target = string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds);
            await SendAsync(AVTransportUrl, _avTransportType, "Seek", ("Unit", "REL_TIME"), ("Target", target));
            return _status;
        }

        /// <summary>
        /// Sets the Master volume, 0 to 1 sent as 0 to 100.
        /// </summary>
        public async Task<ReceiverStatus> SetVolume(float volume)
        {
            await SendAsync(RenderingControlUrl, _renderingControlType, "SetVolume",
                ("Channel", "Master"), ("DesiredVolume", (int)Math.Round(volume * 100)));
            return new ReceiverStatus { Volume = volume };
        }

        /// <summary>
        /// Stops the polling and the renderer and forgets the loaded media. It waits for the Stop,
        /// so that the load that follows is not stopped by it; an unreachable renderer is only
        /// logged.
        /// </summary>
        public void ResetDevice()
        {
            StopPolling();
            _status = null;
            try
            {
                Task.Run(() => SendAsync(AVTransportUrl, _avTransportType, "Stop")).Wait();
            }
            catch (AggregateException e)
            {
                log.Warn("Stop on reset failed", e.InnerException);
            }
        }

        public void Disconnect()
        {
            StopPolling();
        }

        public event EventHandler OnFinishedPlaying;

        #endregion

        #region Polling

        private void StartPolling()
        {
            _polling = new CancellationTokenSource();
            _ = PollAsync(_status, _polling.Token);
        }

        private void StopPolling()
        {
            _polling?.Cancel();
            _polling = null;
        }

        /// <summary>
        /// Every second: CurrentTime from RelTime, Duration from TrackDuration when the renderer
        /// knows it (above 0), and OnFinishedPlaying when the state is STOPPED after PLAYING. A
        /// failed poll is logged and the next one tried.
        /// </summary>
        private async Task PollAsync(MediaStatus status, CancellationToken token)
        {
            var wasPlaying = false;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(1000, token);
                    var position = await SendAsync(AVTransportUrl, _avTransportType, "GetPositionInfo");
                    var state = (string)(await SendAsync(AVTransportUrl, _avTransportType, "GetTransportInfo")).Element("CurrentTransportState");
                    if (token.IsCancellationRequested)
                        return;
                    status.CurrentTime = ParseTime((string)position.Element("RelTime")) ?? status.CurrentTime;
                    var duration = ParseTime((string)position.Element("TrackDuration"));
                    if (duration > 0)
                        status.Media.Duration = duration;
                    if (state == "PLAYING")
                        wasPlaying = true;
                    else if (state == "STOPPED" && wasPlaying)
                    {
                        wasPlaying = false;
                        OnFinishedPlaying?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception e)
                {
                    log.Debug("Polling " + FriendlyName + " failed", e);
                }
            }
        }

        /// <summary>
        /// Seconds from h:mm:ss with optional fractions; null for anything else (NOT_IMPLEMENTED).
        /// </summary>
        private static double? ParseTime(string text)
        {
            var parts = text?.Split(':');
            if (parts?.Length != 3 || !int.TryParse(parts[0], out var hours) || !int.TryParse(parts[1], out var minutes)
                || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                return null;
            return hours * 3600 + minutes * 60 + seconds;
        }

        #endregion

        #region SOAP

        /// <summary>
        /// The DIDL-Lite item of a load: title, class (photo for image types, else video) and
        /// the address with protocolInfo http-get:*:(content type):*.
        /// </summary>
        private static string GetMetadata(string title, string address, string contentType)
        {
            XNamespace didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
            XNamespace dc = "http://purl.org/dc/elements/1.1/";
            XNamespace upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
            return new XElement(didl + "DIDL-Lite",
                new XAttribute("xmlns", didl.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "dc", dc.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "upnp", upnp.NamespaceName),
                new XElement(didl + "item", new XAttribute("id", "0"), new XAttribute("parentID", "-1"), new XAttribute("restricted", "1"),
                    new XElement(dc + "title", title),
                    new XElement(upnp + "class", contentType.StartsWith("image/") ? "object.item.imageItem.photo" : "object.item.videoItem"),
                    new XElement(didl + "res", new XAttribute("protocolInfo", "http-get:*:" + contentType + ":*"), address)))
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Posts one action (InstanceID 0, then the arguments in order) and returns the action's
        /// response element. A SOAP fault or any other failure status throws.
        /// </summary>
        private static async Task<XElement> SendAsync(Uri url, string serviceType, string action, params (string Name, object Value)[] arguments)
        {
            var envelope = new XElement(SoapNs + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", SoapNs.NamespaceName),
                new XAttribute(SoapNs + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(SoapNs + "Body",
                    new XElement(XName.Get(action, serviceType), new XAttribute(XNamespace.Xmlns + "u", serviceType),
                        new XElement("InstanceID", 0),
                        arguments.Select(a => new XElement(a.Name, a.Value)))));
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
            };
            request.Headers.Add("SOAPACTION", "\"" + serviceType + "#" + action + "\"");
            using (var response = await _http.SendAsync(request).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(action + " failed with " + (int)response.StatusCode + ": " + text);
                return XDocument.Parse(text).Descendants().First(e => e.Name.LocalName == action + "Response");
            }
        }

        #endregion
    }
}
