// Replacement for the GoogleCast package's media models (no registry here serves the package).
namespace GoogleCast.Models.Media
{
    /// <summary>
    /// Describes what a media item shows. Pictures are sent with PhotoType and their size.
    /// </summary>
    public class MediaMetadata
    {
        /// <summary>
        /// The metadataType of a photo.
        /// </summary>
        public const int PhotoType = 4;

        public int MetadataType { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
