// Replacement for the GoogleCast package's receiver models (no registry here serves the package).
namespace GoogleCast.Models.Receiver
{
    /// <summary>
    /// The state of a receiver device.
    /// </summary>
    public class ReceiverStatus
    {
        /// <summary>
        /// The volume level, from 0 to 1.
        /// </summary>
        public float Volume { get; set; }
    }
}
