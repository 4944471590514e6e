/*
 * Top-level view model that holds the playlist tabs, the track list of the selected tab, the
 * chosen device, and the playback, transfer and WiFi status texts, each raising PropertyChanged
 * when it changes. Selecting a playlist points Tracks at that playlist's own collection and
 * rebuilds AvailablePlaylists from the other tabs. The Tracks setter then moves its
 * CollectionChanged subscription to the new list, so ShowDropFilesLabel follows whichever list is
 * shown. The add and close tab commands edit PlaylistCollection.Playlists, and closing the tab
 * that is playing resets its active track and stops the player singleton. Disposal disposes and
 * clears whatever tracks Tracks points at.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using SollaVo.Player;
using SollaVo.Utilities;

namespace SollaVo.ViewModels
{
    class MainViewModel : IDisposable, INotifyPropertyChanged
    {
        private PlaylistViewModel _selectedPlaylist;
        private ObservableCollection<TrackViewModel> _tracks;
        private bool _showDropFilesLabel;
        private ConnectedDeviceViewModel _connectedDevice;
        private bool _isPlaying;
        private bool _isTranscoding;
        private bool _isSendingData;
        private bool _showWifiQuality;
        private string _videoTime;
        private string _wifiSpeed;
        private string _wifiQuality;
        private string _wifiQualityToolTip;
        private string _uploadSpeed;
        private string _streamedData;
        private string _videoLength;
        private BitmapImage _imageSource;
        public int _imageTime;
        private string _currentVideoPlayingName;
        private string _nextVideoPlayingTimeRemaining;
        private bool _showRemainingTimeUntilNextTrack;
        private bool _isDirty;
        private ObservableCollection<PlaylistViewModel> _availablePlaylists;
        private bool _testNewAlgo;
 
        /// <summary>
        /// Tracks is assigned while no playlist is selected, so ShowDropFilesLabel starts false.
        /// The time, speed and quality strings are placeholders until they are set later.
        /// </summary>
        public MainViewModel()
        {
            Tracks = new ObservableCollection<TrackViewModel>();

            VideoTime = "00:00:00";
            VideoLength = "00:00:00";
            WifiSpeed = "0 Mbps";
            WifiQuality = "0%";
            WifiQualityTooltip = "WIFI Quality";
            ShowRemainingTimeUntilNextTrack = false;
            // PlaylistCollection receives this as its owner. Playlists reach back through
            // Owner.Owner, and both commands and CreateBasicPlaylist use PlaylistCollection, so it
            // must exist before any of them runs.
            PlaylistCollection = new PlaylistCollectionViewModel(this);
            ConnectedDevices = new ObservableCollection<ConnectedDeviceViewModel>();
            AvailablePlaylists = new ObservableCollection<PlaylistViewModel>();

            // Adding a tab is always enabled; closing one is enabled only while more than one tab
            // exists.
            AddTabCommand = new RelayCommand(ExecuteAddTab, CanExecuteAddTab);
            CloseTabCommand = new RelayCommand(ExecuteCloseTab, CanExecuteCloseTab);

            VideoPreviewViewModel = new VideoPreviewViewModel();
        }

        /// <summary>
        /// Does nothing once any tab exists, so repeated calls are harmless. Setting TabName in the
        /// initializer marks Owner.Owner dirty, and assigning SelectedPlaylist points Tracks at the
        /// new, empty list.
        /// </summary>
        public void CreateBasicPlaylist()
        {
            if(PlaylistCollection.Playlists.Count > 0)
                return;

            var basicPlaylist = new PlaylistViewModel(PlaylistCollection, Guid.NewGuid().ToString())
            {
                TabName = "Current Playlist"
            };

            PlaylistCollection.Playlists.Add(basicPlaylist);
            SelectedPlaylist = basicPlaylist;
        }

        /// <summary>
        /// Keeps at least one tab: with a single tab this returns false, so the command reports
        /// that it cannot run.
        /// </summary>
        private bool CanExecuteCloseTab(object obj)
        {
            return PlaylistCollection.Playlists.Count > 1;
        }

        private void ExecuteCloseTab(object obj)
        {
            // The parameter is cast directly, so a null parameter skips everything, while any
            // object that is not a PlaylistViewModel throws InvalidCastException.
            var playlist = (PlaylistViewModel)obj;
            if (playlist != null)
            {
                // If is playing from this playlist, stop
                if (playlist == PlaylistPlaying)
                {
                    // Only the first track that is playing, paused or loading is reset, and its
                    // three flags are cleared before the player is stopped.
                    var previouslyPlaying = playlist.Tracks.FirstOrDefault(x => x.IsPlaying || x.IsPaused || x.IsLoading);
                    if (previouslyPlaying != null)
                    {
                        previouslyPlaying.IsPaused = false;
                        previouslyPlaying.IsPlaying = false;
                        previouslyPlaying.IsLoading = false;
                    }
                    MediaPlayer.Instance.Stop();
                }

                // The tab is removed before it is disposed, and disposal detaches its
                // dirty-marking handler and its folder watcher.
                PlaylistCollection.Playlists.Remove(playlist);

                playlist.Dispose();
            }
        }

        private bool CanExecuteAddTab(object obj)
        {
            return true;
        }

        private void ExecuteAddTab(object obj)
        {
            // Each new tab gets a fresh GUID string as its Id. Setting TabName to "New Playlist"
            // marks Owner.Owner dirty, but the new tab is not selected.
            PlaylistCollection.Playlists.Add(new PlaylistViewModel(PlaylistCollection, Guid.NewGuid().ToString()){TabName = "New Playlist"});
        }

        public RelayCommand AddTabCommand { get; set; }
        public RelayCommand CloseTabCommand { get; set; }
        public VideoPreviewViewModel VideoPreviewViewModel { get; }
        public RelayCommand RenameTabCommand { get; set; }

        public PlaylistCollectionViewModel PlaylistCollection { get; set; }

        /// <summary>
        /// A non-null value is stored before Tracks is assigned, because the Tracks setter reads
        /// SelectedPlaylist.IsFolder to decide ShowDropFilesLabel. Assigning null keeps the
        /// previous Tracks and AvailablePlaylists.
        /// </summary>
        public PlaylistViewModel SelectedPlaylist
        {
            get { return _selectedPlaylist; }
            set
            {
                if (_selectedPlaylist == value) return;
                _selectedPlaylist = value;
                if (_selectedPlaylist != null)
                {
                    Tracks = _selectedPlaylist.Tracks;
                    // Builds a new snapshot of the other tabs: with tabs A, B and C and B
                    // selected, it holds A and C. Tabs added or closed later appear only after the
                    // next selection change.
                    AvailablePlaylists = new ObservableCollection<PlaylistViewModel>(PlaylistCollection.Playlists.Except(new[]{_selectedPlaylist}));
                }

                RaisePropertyChanged();
            }
        }

        public PlaylistViewModel PlaylistPlaying { get; set; }

        public ObservableCollection<TrackViewModel> Tracks
        {
            get { return _tracks; }
            set
            {
                if (_tracks == value) return;
                // The CollectionChanged handler moves from the old list to the new one, so only
                // changes to the shown playlist update ShowDropFilesLabel. When the value is null
                // the handler is only removed, and ShowDropFilesLabel keeps its last value.
                if (_tracks != null)
                {
                    _tracks.CollectionChanged -= Tracks_CollectionChanged;
                }

                _tracks = value;
                if (_tracks != null)
                {
                    _tracks.CollectionChanged += Tracks_CollectionChanged;
                    // The label shows only for an empty playlist that is not folder-backed, since
                    // folder tabs are filled by scanning.
                    ShowDropFilesLabel = Tracks.Count == 0 && SelectedPlaylist != null && !SelectedPlaylist.IsFolder;
                }
                
                RaisePropertyChanged();
            }
        }

        public bool ShowDropFilesLabel
        {
            get { return _showDropFilesLabel; }
            set
            {
                if (_showDropFilesLabel == value) return;
                _showDropFilesLabel = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Applies the same rule on every add, remove or clear of the shown list. For example,
        /// removing the last track of a manual tab turns the label on.
        /// </summary>
        private void Tracks_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ShowDropFilesLabel = Tracks.Count == 0 && SelectedPlaylist != null && !SelectedPlaylist.IsFolder;
        }

        public ConnectedDeviceViewModel ConnectedDevice
        {
            get { return _connectedDevice; }
            set
            {
                if (_connectedDevice == value) return;

                // Unselect previous
                foreach (var device in ConnectedDevices)
                {
                    device.IsSelected = false;
                }

                _connectedDevice = value;

                if (_connectedDevice != null)
                {
                    _connectedDevice.IsSelected = true;
                }

                RaisePropertyChanged();
                // IsConnected is derived from this field, so its change is announced here as well.
                RaisePropertyChanged(nameof(IsConnected));
            }
        }

        public bool IsConnected => _connectedDevice != null;

        public bool IsSearchingForDevices
        {
            get { return _isSearchingForDevices; }
            set
            {
                if (_isSearchingForDevices == value) return;
                _isSearchingForDevices = value;
                RaisePropertyChanged();
            }
        }

        bool _isSearchingForDevices = false;

        public bool TestNewAlgo
        {
            get { return _testNewAlgo; }
            set
            {
                if (_testNewAlgo == value) return;
                _testNewAlgo = value;
                // The value is forwarded to the conversion singleton only when it changes, so both
                // flags stay equal as long as it is set only through this property.
                ConversionManager.Instance.TestNewAlgo = value;
                RaisePropertyChanged();
            }
        }

        public bool IsPlaying
        {
            get { return _isPlaying; }
            set
            {
                if (_isPlaying == value) return;
                _isPlaying = value;
                RaisePropertyChanged();
            }
        }
        public bool IsTranscoding
        {
            get { return _isTranscoding; }
            set
            {
                if (_isTranscoding == value) return;
                _isTranscoding = value;
                RaisePropertyChanged();
            }
        }

        public bool IsSendingData
        {
            get { return _isSendingData; }
            set
            {
                if (_isSendingData == value) return;
                _isSendingData = value;
                RaisePropertyChanged();
            }
        }

        public bool ShowWIFIQuality
        {
            get { return _showWifiQuality; }
            set
            {
                // The tooltip is cleared on every false assignment, before the equality check, so
                // it is cleared even when the flag was already false.
                if (!value)
                {
                    WifiQualityTooltip = null;
                }

                if (_showWifiQuality == value) return;
                _showWifiQuality = value;
                RaisePropertyChanged();
            }
        }

        public string VideoTime
        {
            get { return _videoTime; }
            set
            {
                if (_videoTime != value)
                {
                    _videoTime = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string WifiSpeed
        {
            get { return _wifiSpeed; }
            set
            {
                if (_wifiSpeed != value)
                {
                    _wifiSpeed = value;
                    RaisePropertyChanged();
                }
            }
        }
        public string WifiQuality
        {
            get { return _wifiQuality; }
            set
            {
                if (_wifiQuality != value)
                {
                    _wifiQuality = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string WifiQualityTooltip
        {
            get { return _wifiQualityToolTip; }
            set
            {
                if (_wifiQualityToolTip == value) return;
                _wifiQualityToolTip = value;
                RaisePropertyChanged();
            }
        }

        public string UploadSpeed
        {
            get { return _uploadSpeed; }
            set
            {
                if (_uploadSpeed != value)
                {
                    _uploadSpeed = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string StreamedData
        {
            get { return _streamedData; }
            set
            {
                if (_streamedData != value)
                {
                    _streamedData = value;

                    // IsSendingData follows this text: a non-empty value such as "12 MB" sets it
                    // true, and null or empty sets it false.
                    IsSendingData = !string.IsNullOrEmpty(_streamedData);

                    RaisePropertyChanged();
                }
            }
        }

        public string VideoLength
        {
            get { return _videoLength; }
            set
            {
                if (_videoLength == value) return;
                _videoLength = value;
                RaisePropertyChanged();
            }
        }

        public BitmapImage ImageSource
        {
            get { return _imageSource; }
            set
            {
                if (_imageSource == value) return;
                _imageSource = value;
                RaisePropertyChanged();
            }
        }

        public int ImageTime { get; set; }

        public string CurrentVideoPlayingName
        {
            get { return _currentVideoPlayingName; }
            set
            {
                if (_currentVideoPlayingName != value)
                {
                    _currentVideoPlayingName = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// The time remaining until next track starts playing
        /// </summary>
        public string NextVideoPlayingTimeRemaining
        {
            get { return _nextVideoPlayingTimeRemaining; }
            set
            {
                if (_nextVideoPlayingTimeRemaining != value)
                {
                    _nextVideoPlayingTimeRemaining = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Whether the remaining time until the next track starts playing is shown
        /// </summary>
        public bool ShowRemainingTimeUntilNextTrack
        {
            get { return _showRemainingTimeUntilNextTrack; }
            set
            {
                if (_showRemainingTimeUntilNextTrack == value) return;
                _showRemainingTimeUntilNextTrack = value;
                RaisePropertyChanged();
            }
        }

        public string PlaylistFilePath { get; set; }

        public bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                if (_isDirty == value) return;
                _isDirty = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<PlaylistViewModel> AvailablePlaylists
        {
            get { return _availablePlaylists; }
            set
            {
                if (_availablePlaylists == value) return;
                _availablePlaylists = value;
                RaisePropertyChanged();
            }
        }

        public ObservableCollection<ConnectedDeviceViewModel> ConnectedDevices { get; set; }
        public TrackViewModel LastTrackPlaying { get; internal set; }
        public ConnectedDeviceViewModel LastConnectedDevice { get; internal set; }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        private void RaisePropertyChanged([CallerMemberName] string member=null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(member));
        }

        #region IDisposable Support
        private bool _disposed = false;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Only the first call does any work. Tracks is the selected playlist's own collection, so
        /// its tracks are disposed and cleared in that playlist too. Setting Tracks to null then
        /// detaches the CollectionChanged handler through the setter.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                foreach (var track in Tracks)
                {
                    track.Dispose();
                }

                Tracks.Clear();
                Tracks = null;
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
