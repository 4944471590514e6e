using SollaVo.UserSettings;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace SollaVo.ViewModels
{
    class PlaylistCollectionViewModel
    {
        public PlaylistCollectionViewModel(MainViewModel owner)
        {
            Playlists = new ObservableCollection<PlaylistViewModel>();
            Owner = owner;
        }

        public ObservableCollection<PlaylistViewModel> Playlists { get; set; }
        public MainViewModel Owner { get; }

        /// <summary>
        /// Playlist and Track here are the settings types from SollaVo.UserSettings. TabName is
        /// stored as Name, FilePath as SourcePath, NetworkPath as UrlPath, and CurrentTime as
        /// LastTime.
        /// </summary>
        public PlaylistCollection ToPlaylistCollection()
        {
            var playlistCollection = new PlaylistCollection();
            foreach (var playlist in Playlists)
            {
                var pl = new Playlist { Id = playlist.Id, Name = playlist.TabName, FolderLocation = playlist.FolderLocation };
                foreach (var track in playlist.Tracks)
                {
                    pl.Tracks.Add(new Track { SourcePath = track.FilePath, UrlPath = track.NetworkPath, LastTime = track.CurrentTime });
                }
                playlistCollection.Playlists.Add(pl);
            }
            
            return playlistCollection;
        }

        /// <summary>
        /// The reverse of ToPlaylistCollection. A folder tab whose folder still exists scans it
        /// again and takes its tracks from the scan, so its saved tracks are not added, but each
        /// track the scan lists gets the LastTime saved for its file; a missing folder leaves a
        /// hand-built tab. A track with a SourcePath gets a new address; one with only a UrlPath
        /// is that web link. Name is set after the folder, which names the tab itself. The first
        /// tab is selected and the set is clean afterwards.
        /// </summary>
        public void FromPlaylistCollection(PlaylistCollection playlistCollection)
        {
            foreach (var pl in playlistCollection.Playlists)
            {
                var playlist = new PlaylistViewModel(this, pl.Id);
                Playlists.Add(playlist);
                if (!string.IsNullOrEmpty(pl.FolderLocation) && Directory.Exists(pl.FolderLocation))
                {
                    // The scan adds its tracks later, on the UI thread. A time is handed out once,
                    // so a track that enters the tab again later keeps its own.
                    var lastTimes = new Dictionary<string, double>();
                    foreach (var track in pl.Tracks.Where(t => t.SourcePath != null))
                        lastTimes[track.SourcePath] = track.LastTime;
                    playlist.Tracks.CollectionChanged += (sender, e) =>
                    {
                        foreach (TrackViewModel track in e.NewItems ?? new TrackViewModel[0])
                        {
                            if (track.FilePath != null && lastTimes.TryGetValue(track.FilePath, out var lastTime))
                            {
                                track.CurrentTime = lastTime;
                                lastTimes.Remove(track.FilePath);
                            }
                        }
                    };
                    playlist.FolderLocation = pl.FolderLocation;
                }
                else
                {
                    foreach (var track in pl.Tracks)
                    {
                        playlist.Tracks.Add(new TrackViewModel(playlist, track.SourcePath, track.UrlPath) { CurrentTime = track.LastTime });
                    }
                }
                playlist.TabName = pl.Name;
            }

            Owner.SelectedPlaylist = Playlists.FirstOrDefault();
            Owner.IsDirty = false;
        }

        /// <summary>
        /// Writes the tabs to Owner.PlaylistFilePath, making its folder when needed.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Owner.PlaylistFilePath));
            using (var stream = File.Create(Owner.PlaylistFilePath))
            {
                new XmlSerializer(typeof(PlaylistCollection)).Serialize(stream, ToPlaylistCollection());
            }
            Owner.IsDirty = false;
        }

        /// <summary>
        /// Restores the tabs kept in Owner.PlaylistFilePath. Nothing happens when there is no
        /// such file.
        /// </summary>
        public void Load()
        {
            if (!File.Exists(Owner.PlaylistFilePath))
                return;
            using (var stream = File.OpenRead(Owner.PlaylistFilePath))
            {
                FromPlaylistCollection((PlaylistCollection)new XmlSerializer(typeof(PlaylistCollection)).Deserialize(stream));
            }
        }
    }
}
