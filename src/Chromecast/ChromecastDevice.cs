using GoogleCast;
using GoogleCast.Models.Media;
using GoogleCast.Models.Receiver;
using log4net;
using SollaVo.Chromecast;
using SollaVo.Player;
using SollaVo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace SollaVo.Chromecast
{
    /// <summary>
    /// A Chromecast on the network. The connection, with the default media receiver launched,
    /// starts on first use. A receiver reports only changes, so while media is loaded the device
    /// asks for its status once a second: the MediaStatus a load returns follows the playback.
    /// </summary>
    class ChromecastDevice : IConnectedDevice
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly object _channelLock = new object();
        private readonly int _port;
        private Task<CastChannel> _channel;

        public ChromecastDevice(string friendlyName, string address, int port, string model)
        {
            FriendlyName = friendlyName;
            Address = address;
            _port = port;
            Model = model;
        }

        public string FriendlyName { get; }

        /// <summary>
        /// A Chromecast plays few formats; the rest is converted for it.
        /// </summary>
        public bool EnableTranscoding => true;
        public string Address { get; }
        public string Model { get; }

        /// <summary>
        /// Asks the network for Chromecasts and collects the answers for three seconds.
        /// </summary>
        public static async Task<List<ChromecastDevice>> FindDevicesAsync()
        {
            var receivers = await CastLocator.FindAsync(TimeSpan.FromSeconds(3));
            return receivers.Select(r => new ChromecastDevice(r.FriendlyName, r.Address, r.Port, r.Model)).ToList();
        }

        public async Task<MediaStatus> LoadMedia(PlaylistItem playlistItem, float startTime)
        {
            var channel = await GetChannelAsync();
            return await channel.LoadAsync(ToMediaInformation(playlistItem), startTime);
        }

        public async Task<MediaStatus> QueueLoadMedia(RepeatMode repeatMode, Playlist playlist)
        {
            var channel = await GetChannelAsync();
            return await channel.QueueLoadAsync(playlist.PlaylistItems.Select(ToMediaInformation), repeatMode);
        }

        public async Task<MediaStatus> Pause()
        {
            return await (await GetChannelAsync()).PauseAsync();
        }

        public async Task<MediaStatus> Play()
        {
            return await (await GetChannelAsync()).PlayAsync();
        }

        public async Task<MediaStatus> Stop()
        {
            return await (await GetChannelAsync()).StopAsync();
        }

        public async Task<MediaStatus> Seek(double seconds)
        {
            return await (await GetChannelAsync()).SeekAsync(seconds);
        }

        public async Task<ReceiverStatus> SetVolume(float volume)
        {
            return await (await GetChannelAsync()).SetVolumeAsync(volume);
        }

        public void ResetDevice()
        {
            DropChannel(channel => channel.Dispose());
        }

        public void Disconnect()
        {
            DropChannel(channel => channel.Close());
        }

        public event EventHandler OnFinishedPlaying;

        /// <summary>
        /// Connects when there is no connection yet, or when the last one failed or ended.
        /// Callers arriving during a connect share it.
        /// </summary>
        private Task<CastChannel> GetChannelAsync()
        {
            lock (_channelLock)
            {
                if (_channel == null || _channel.IsFaulted || (_channel.Status == TaskStatus.RanToCompletion && !_channel.Result.IsConnected))
                    _channel = ConnectAsync();
                return _channel;
            }
        }

        private async Task<CastChannel> ConnectAsync()
        {
            log.Info($"Connecting to {FriendlyName} at {Address}:{_port}");
            var channel = await CastChannel.ConnectAsync(Address, _port);
            channel.MediaFinished += (sender, e) => OnFinishedPlaying?.Invoke(this, EventArgs.Empty);
            _ = PollMediaStatusAsync(channel);
            return channel;
        }

        /// <summary>
        /// Runs as long as the connection: once a second it asks for the status of media that
        /// is loaded and not IDLE. A failed ask is logged and tried again.
        /// </summary>
        private async Task PollMediaStatusAsync(CastChannel channel)
        {
            while (channel.IsConnected)
            {
                await Task.Delay(1000);
                if (!channel.IsConnected || channel.MediaStatus == null || channel.MediaStatus.PlayerState == "IDLE")
                    continue;
                try
                {
                    await channel.GetMediaStatusAsync();
                }
                catch (Exception e)
                {
                    log.Warn($"Media status of {FriendlyName}: {e.Message}");
                }
            }
        }

        private void DropChannel(Action<CastChannel> end)
        {
            Task<CastChannel> channel;
            lock (_channelLock)
            {
                channel = _channel;
                _channel = null;
            }
            // A finished connect ends here and now; one under way ends when it is done.
            channel?.ContinueWith(t => end(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Pictures carry photo metadata with their size. A web link has no file path, and
        /// PlaylistItem.IsImage needs one.
        /// </summary>
        private static MediaInformation ToMediaInformation(PlaylistItem playlistItem)
        {
            return new MediaInformation
            {
                ContentId = playlistItem.NetworkPath,
                ContentType = AssetHelper.GetContentType(playlistItem.NetworkPath),
                Metadata = playlistItem.FilePath != null && playlistItem.IsImage
                    ? new MediaMetadata { MetadataType = MediaMetadata.PhotoType, Width = playlistItem.ImageWidth, Height = playlistItem.ImageHeight }
                    : null
            };
        }
    }
}
