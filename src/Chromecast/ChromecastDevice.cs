using GoogleCast.Models.Media;
using GoogleCast.Models.Receiver;
using SollaVo.Chromecast;
using SollaVo.Player;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SollaVo.Chromecast
{
    class ChromecastDevice : IConnectedDevice
    {
        public string FriendlyName { get; }
        public bool EnableTranscoding { get; }
        public string Address { get; }
        public string Model { get; }
        public static Task<List<ChromecastDevice>> FindDevicesAsync() { throw new NotImplementedException(); }
        public Task<MediaStatus> LoadMedia(PlaylistItem playlistItem, float startTime) { throw new NotImplementedException(); }
        public Task<MediaStatus> QueueLoadMedia(RepeatMode repeatMode, Playlist playlist) { throw new NotImplementedException(); }
        public Task<MediaStatus> Pause() { throw new NotImplementedException(); }
        public Task<MediaStatus> Play() { throw new NotImplementedException(); }
        public Task<MediaStatus> Stop() { throw new NotImplementedException(); }
        public Task<MediaStatus> Seek(double seconds) { throw new NotImplementedException(); }
        public Task<ReceiverStatus> SetVolume(float volume) { throw new NotImplementedException(); }
        public void ResetDevice() { throw new NotImplementedException(); }
        public void Disconnect() { throw new NotImplementedException(); }
        public event EventHandler OnFinishedPlaying;
    }
}
