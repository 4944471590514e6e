using GoogleCast.Models.Media;
using GoogleCast.Models.Receiver;
using SollaVo.Player;
using System;
using System.Threading.Tasks;

namespace SollaVo.Chromecast
{
    /// <summary>
    /// A device that MediaPlayer can cast to. The MediaStatus a load returns stays live: the
    /// device updates that same object as the receiver reports progress.
    /// </summary>
    interface IConnectedDevice
    {
        string FriendlyName { get; }
        bool EnableTranscoding { get; }

        Task<MediaStatus> LoadMedia(PlaylistItem playlistItem, float startTime);
        Task<MediaStatus> QueueLoadMedia(RepeatMode repeatMode, Playlist playlist);
        Task<MediaStatus> Pause();
        Task<MediaStatus> Play();
        Task<MediaStatus> Stop();
        Task<MediaStatus> Seek(double seconds);

        /// <summary>
        /// Sets the volume, from 0 to 1.
        /// </summary>
        Task<ReceiverStatus> SetVolume(float volume);

        /// <summary>
        /// Drops the connection and its state, so the next call starts anew.
        /// </summary>
        void ResetDevice();
        void Disconnect();

        /// <summary>
        /// Raised when the loaded media plays to its end by itself.
        /// </summary>
        event EventHandler OnFinishedPlaying;
    }
}
