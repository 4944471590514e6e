/*
 * Playlist keeps an ordered list of PlaylistItem and finds an item's position by its network
 * address. PlaylistItem holds one track's addresses, file path and image size, copied from the
 * TrackViewModel it keeps for refreshing them. Both are marked Serializable; the view model is
 * excluded.
 */
using SollaVo.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;

namespace SollaVo.Player
{
    [Serializable]
    class Playlist
    {
        public Playlist(List<PlaylistItem> playlistItems)
        {
            PlaylistItems = playlistItems;
        }

        public List<PlaylistItem> PlaylistItems { get; set; }

        /// <summary>
        /// Matches by NetworkPath and returns -1 when nothing matches. With duplicate addresses,
        /// the first match is returned.
        /// </summary>
        public int GetIndex(string networkPath)
        {
            return PlaylistItems.FindIndex(x => x.NetworkPath == networkPath);
        }

        public int GetIndex(PlaylistItem playlistItem)
        {
            return PlaylistItems.FindIndex(x => x.NetworkPath == playlistItem.NetworkPath);
        }
    }

    [Serializable]
    class PlaylistItem
    {
        /// <summary>
        /// Not serialized, so an item restored by binary deserialization has no view model.
        /// </summary>
        [NonSerialized]
        private readonly TrackViewModel _trackViewModel;

        public PlaylistItem(TrackViewModel trackViewModel, string networkPath, string dlnaNetworkPath, string filePath)
        {
            _trackViewModel = trackViewModel;

            ImageWidth = trackViewModel.ImageWidth;
            ImageHeight = trackViewModel.ImageHeight;
            // '#' becomes %23 so it is not read as a URL fragment. This happens only here;
            // addresses assigned later through the property are stored as given.
            NetworkPath = networkPath.Replace("#", "%23");
            DLNANetworkPath = dlnaNetworkPath?.Replace("#", "%23");
            FilePath = filePath;
        }

        public string NetworkPath { get; set; }
        public string DLNANetworkPath { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// Has the track build a fresh address, then copies it into NetworkPath.
        /// </summary>
        public string GenerateNetworkPath()
        {
            _trackViewModel.GenerateNetworkPath();
            NetworkPath = _trackViewModel.NetworkPath;
            return NetworkPath;
        }
        public void SetImageResolution()
        {
            ImageWidth = _trackViewModel.ImageWidth;
            ImageHeight = _trackViewModel.ImageHeight;
        }

        public bool IsImage
        {
            get
            {
                // Decided by FilePath's extension in lower case: "photo.JPG" gives ".jpg", so it
                // is an image. A null FilePath makes ToLower throw, which is why CheckPlaylist
                // tests FilePath first.
                string extension = Path.GetExtension(FilePath).ToLower();
                return extension == ".jpg" || extension == ".jpeg" || extension == ".bmp" || extension == ".png" || extension == ".gif";
            }
        }

        #region Properties

        public int ImageWidth { get; set; }

        public int ImageHeight { get; set; }

        #endregion
    }
}
