using SollaVo.UserSettings;
using System.Collections.ObjectModel;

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
    }
}
