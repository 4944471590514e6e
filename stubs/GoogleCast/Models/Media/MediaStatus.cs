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
        /// The playback position, in seconds.
        /// </summary>
        public double CurrentTime { get; set; }
    }
}
