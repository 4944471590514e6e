using System.Collections.Generic;

namespace SollaVo.UserSettings
{
    /// <summary>
    /// The tabs as they are kept between runs.
    /// </summary>
    public class PlaylistCollection
    {
        public List<Playlist> Playlists { get; set; } = new List<Playlist>();
    }
}
