// Replacement for the GoogleCast package's media models (no registry here serves the package).
namespace GoogleCast.Models.Media
{
    /// <summary>
    /// The state of the media loaded on a receiver.
    /// </summary>
    public class MediaStatus
    {
        public MediaInformation Media { get; set; }

        /// <summary>
        /// The receiver's id of the loaded media; requests on the media carry it.
        /// </summary>
        public long MediaSessionId { get; set; }

        /// <summary>
        /// IDLE, BUFFERING, PLAYING or PAUSED.
        /// </summary>
        public string PlayerState { get; set; }

        /// <summary>
        /// Why the player went IDLE: FINISHED, CANCELLED, INTERRUPTED or ERROR.
        /// </summary>
        public string IdleReason { get; set; }

        /// <summary>
        /// The playback position, in seconds.
        /// </summary>
        public double CurrentTime { get; set; }
    }
}
