using GoogleCast.Models.Media;
using System;

namespace SollaVo.Player
{
    /// <summary>
    /// Carries the media status of a player event. The status may be null.
    /// </summary>
    class MediaEventArgs : EventArgs
    {
        public MediaEventArgs(MediaStatus mediaStatus)
        {
            MediaStatus = mediaStatus;
        }

        public MediaStatus MediaStatus { get; }
    }
}
