// Replacement for the GoogleCast package's media models (no registry here serves the package).
namespace GoogleCast.Models.Media
{
    /// <summary>
    /// Describes a media item: its address and, once known, its length in seconds.
    /// </summary>
    public class MediaInformation
    {
        public string ContentId { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// BUFFERED for files with a known end, which is all this sender loads.
        /// </summary>
        public string StreamType { get; set; } = "BUFFERED";

        public double? Duration { get; set; }

        public MediaMetadata Metadata { get; set; }
    }
}
