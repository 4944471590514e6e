// Test stand-in: a device with EnableTranscoding; its calls do nothing.
using GoogleCast.Models.Media;
using GoogleCast.Models.Receiver;
using SollaVo.Chromecast;
using SollaVo.Player;
using System;
using System.Threading.Tasks;

namespace SollaVo.Tests
{
    /// <summary>
    /// Only FriendlyName and EnableTranscoding return values. Every media call returns a null task,
    /// so awaiting one throws, and reset and disconnect do nothing.
    /// </summary>
    class TranscodingDevice : IConnectedDevice
    {
        public string FriendlyName => "Test";
        public bool EnableTranscoding => true;
        public Task<MediaStatus> LoadMedia(PlaylistItem item, float time) => null;
        public Task<MediaStatus> QueueLoadMedia(RepeatMode mode, Playlist list) => null;
        public Task<MediaStatus> Pause() => null;
        public Task<MediaStatus> Play() => null;
        public Task<MediaStatus> Stop() => null;
        public Task<MediaStatus> Seek(double time) => null;
        public Task<ReceiverStatus> SetVolume(float volume) => null;
        public void ResetDevice() { }
        public void Disconnect() { }
        /// <summary>
        /// Handlers added to OnFinishedPlaying are dropped, so the event never fires.
        /// </summary>
        public event EventHandler OnFinishedPlaying { add { } remove { } }
    }
}
