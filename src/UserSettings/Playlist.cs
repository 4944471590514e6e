using System.Collections.Generic;

namespace SollaVo.UserSettings
{
    /// <summary>
    /// One tab as it is kept between runs. A folder tab has a FolderLocation.
    /// </summary>
    public class Playlist
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FolderLocation { get; set; }
        public List<Track> Tracks { get; set; } = new List<Track>();
    }
}
