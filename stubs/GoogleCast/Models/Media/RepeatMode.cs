// Replacement for the GoogleCast package's media models (no registry here serves the package).
namespace GoogleCast.Models.Media
{
    /// <summary>
    /// How a receiver's queue repeats.
    /// </summary>
    public enum RepeatMode
    {
        RepeatOff,
        RepeatAll
    }
}
