/*
 * Presents one playlist entry that is backed by a media asset, which AssetHelper looks up by
 * network path. Construction works out a display name and a network path under a fresh random
 * folder name. It then attaches to an existing asset, or creates one, and listens for its
 * initialized, deleted and renamed events. Once the asset is ready, the UI thread copies its
 * codecs, duration, resolution and thumbnail into bindable properties. Play, pause and loading
 * flags are reported up the owner chain, and Dispose deletes the folder at the stored path and
 * unsubscribes from the asset.
 */
using SollaVo.Player;
using SollaVo.Utilities;
using SollaVo.WebService;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace SollaVo.ViewModels
{
    class TrackViewModel : INotifyPropertyChanged, IDisposable
    {
        enum SymbolicLink
        {
            File = 0,
            Directory = 1
        }

        /// <summary>
        /// Local directory under the working directory's Assets folder, named after the random
        /// segment of NetworkPath; it is deleted, if it exists, when a new path is generated and on
        /// dispose.
        /// </summary>
        private string _folderSymbolicPath;
        private string _videoCodec;
        private string _audioCodec;
        private string _bitrate;
        private string _duration;
        private string _videoResolution;
        private string _fileName;
        private string _dlnaNetworkPath;
        private string _networkPath;
        private bool _isSelected;
        private bool _isLoading;        
        private IAsset _asset;
        private bool _forceConversion;
        private bool _isInitialized;
        private BitmapImage _imageSource;

        /// <summary>
        /// Overload for local files; with an empty urlPath the network path comes only from
        /// GenerateNetworkPath.
        /// </summary>
        public TrackViewModel(PlaylistViewModel owner, string filePath):this(owner, filePath, string.Empty)
        {
        }

        public TrackViewModel(PlaylistViewModel owner, string filePath, string urlPath)
        {
            // A file path takes priority. urlPath is only a fallback when path generation leaves
            // NetworkPath empty, and for URL-only tracks it also serves as the display name. With
            // both empty, FileName and NetworkPath stay null when InitTrack runs.
            if (!string.IsNullOrEmpty(filePath))
            {
                FilePath = filePath;
                FileName = Path.GetFileName(FilePath);
                GenerateNetworkPath();

                if(string.IsNullOrEmpty(NetworkPath))
                {
                    NetworkPath = urlPath;
                }
            }
            else if (!string.IsNullOrEmpty(urlPath))
            {
                NetworkPath = urlPath;
                FileName = urlPath;
            }

            Owner = owner;
            InitTrack();
        }

        /// <summary>
        /// Awaits the asset's own initialization; the track's properties are filled by
        /// OnAssetInitialized, or were already copied by InitTrack if the asset was ready.
        /// </summary>
        public async Task Init()
        {
            await _asset.Init();
        }

        private void InitTrack()
        {
            // Prevents attaching a second asset or subscribing the handlers twice.
            if (IsInitialized || _asset != null) return;

            // Reuses an asset that AssetHelper already holds for this network path, so several
            // tracks can share one asset object, each subscribing its own handlers.
            _asset = AssetHelper.GetAsset(NetworkPath);

            if(_asset == null)
            {
                // A newly created asset has not been initialized yet, so the track waits for
                // OnInitialized instead of reading properties now.
                _asset = AssetHelper.CreateAsset(NetworkPath, FilePath);                
                _asset.OnInitialized += OnAssetInitialized;
                _asset.OnDeleted += OnVideoDeleted;
                _asset.OnRenamed += OnVideoRenamed;
            }
            else
            {
                // An existing asset that reports IsInitialized has its data copied at once instead
                // of waiting for the event.
                if (_asset.IsInitialized)
                {
                    InitTrackInternal(_asset);
                }
                else
                {
                    _asset.OnInitialized += OnAssetInitialized;
                }

                _asset.OnDeleted += OnVideoDeleted;
                _asset.OnRenamed += OnVideoRenamed;


            }

            // Applies in both branches and to any asset kind, unlike the ForceConversion setter,
            // which only reaches video assets.
            _asset.ForceConversion = ForceConversion;
        }

        private void OnVideoRenamed(object sender, EventArgs e)
        {
            // The sender is the asset whose file was renamed.
            var asset = (IAsset)sender;
            // FilePath is updated first because GenerateNetworkPath and IsImage read it to build
            // the new name and extension.
            FilePath = asset.SourceFilePath;
            FileName = Path.GetFileName(asset.SourceFilePath);

            // The old path is captured before GenerateNetworkPath overwrites it, so AssetHelper
            // receives both. The new path also gets a new random folder, e.g. .../<old
            // guid>/clip.mkv becomes .../<new guid>/renamed.mkv.
            var oldPath = NetworkPath;
            GenerateNetworkPath();
            var newPath = NetworkPath;

            AssetHelper.ReplaceNetworkPath(oldPath, newPath);
        }

        private void OnVideoDeleted(object sender, EventArgs e)
        {
            // Removal is queued on the WPF dispatcher because the bound Tracks collection belongs
            // to the UI thread and the event may arrive from another thread; BeginInvoke does not
            // wait.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Owner.Tracks.Remove(this);
            }));
        }

        private void OnAssetInitialized(object sender, EventArgs e)
        {
            // Unsubscribes first so the data is copied at most once, even if the event is raised
            // again.
            _asset.OnInitialized -= OnAssetInitialized;

            // Invoke blocks the raising thread until the bindable properties have been set on the
            // UI thread.
            Application.Current.Dispatcher.Invoke(new Action(()=> 
                {
                    InitTrackInternal(_asset);
                }));
        }

        private void InitTrackInternal(IAsset asset)
        {
            // The asset type decides which fields are filled; an asset of neither kind leaves
            // IsInitialized false.
            var video = asset as VideoAsset;
            var image = asset as ImageAsset;

            if (video != null)
            {
                VideoCodec = video.VideoCodec;
                AudioCodec = video.AudioCodec;
                Bitrate = video.Bitrate;

                if (video.IsYoutubeVideo)
                {
                    // AssetHelper is told the old-to-new mapping before the setter overwrites
                    // NetworkPath. The stored value is then the web URL with any '#' escaped.
                    AssetHelper.ReplaceNetworkPath(NetworkPath, video.WebUrl);
                    NetworkPath = video.WebUrl;
                }

                // Seconds are shown as hours, minutes and seconds, e.g. 3725 gives "01:02:05".
                Duration = TimeSpan.FromSeconds(video.Duration).ToString(@"hh\:mm\:ss");
                // e.g. a width of 1920 and a height of 1080 give "1920x1080".
                Resolution = string.Format("{0}x{1}", video.FrameWidth, video.FrameHeight);
                IsPlaying = false;
                // If ForceConversion was true, this setter also sends false to the video asset.
                ForceConversion = false;
                Bitmap bitmap = video.ThumbnailImage;

                if (bitmap != null)
                {
                    ImageSource = BitmapToImageSource(bitmap);                    
                }

                // Registers the DLNA path once video data is available; the DLNANetworkPath setter
                // also registers it whenever it changes while the asset is a VideoAsset.
                if(!string.IsNullOrEmpty(_dlnaNetworkPath))
                {
                    AssetHelper.AddDLNAPath(_dlnaNetworkPath, VideoAsset);
                }

                IsInitialized = true;
            }
            else if(image != null)
            {
                // The image at index 0 is used as the preview.
                ImageSource = image.GetImage(0);
                ImageWidth = image.Width;
                ImageHeight = image.Height;
                Resolution = string.Format("{0}x{1}", image.Width, image.Height);
                IsInitialized = true;
            }
        }

        private BitmapImage BitmapToImageSource(Bitmap bitmap)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // The thumbnail is re-encoded as BMP into memory so WPF can decode it as a
                // BitmapImage.
                bitmap.Save(memory, ImageFormat.Bmp);

                memory.Position = 0;

                BitmapImage bitmapimage = new BitmapImage();

                bitmapimage.BeginInit();
                bitmapimage.StreamSource = memory;
                // OnLoad makes EndInit read the whole stream, which lets the using block dispose
                // the stream before the image is shown.
                bitmapimage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapimage.EndInit();

                return bitmapimage;
            }
        }

        public ObservableCollection<PlaylistViewModel> AvailablePlaylists
        {
            get
            {
                // Reaches the shared collection through three Owner hops; a null at any level
                // throws.
                return Owner.Owner.Owner.AvailablePlaylists;
            }
        }

        public string VideoCodec
        {
            get
            {
                return _videoCodec;
            }
            set
            {
                if(_videoCodec != value)
                {
                    _videoCodec = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string AudioCodec
        {
            get
            {
                return _audioCodec;
            }
            set
            {
                if (_audioCodec != value)
                {
                    _audioCodec = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string Bitrate
        {
            get
            {
                return _bitrate;
            }
            set
            {
                if (_bitrate != value)
                {
                    _bitrate = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                if (_duration != value)
                {
                    _duration = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string Resolution
        {
            get
            {
                return _videoResolution;
            }
            set
            {
                if (_videoResolution != value)
                {
                    _videoResolution = value;
                    RaisePropertyChanged();
                }
            }
        }

        public int ImageWidth
        {
            get;
            private set;
        }

        public int ImageHeight
        {
            get;
            private set;
        }

        /// <summary>
        /// Builds the assets API address, a new lowercase GUID folder and the file's base name,
        /// e.g. clip.avi becomes &lt;api&gt;/&lt;guid&gt;/clip.mkv, while photo.png keeps .png. Any
        /// exception is swallowed and leaves NetworkPath unchanged, which lets the constructor fall
        /// back to urlPath.
        /// </summary>
        public void GenerateNetworkPath()
        {
            try
            {

                // Only the latest folder is tracked, so the previous one is removed before its
                // name is replaced.
                if (_folderSymbolicPath != null && Directory.Exists(_folderSymbolicPath))
                {
                    Directory.Delete(_folderSymbolicPath);
                }

                var urlPath = NetworkHelper.GetAssetsApiAddress();
                var newDir = Guid.NewGuid().ToString().ToLower();
                // Resolved against the process's current working directory, so the location
                // depends on where the app was started.
                var assetsPath = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
                _folderSymbolicPath = Path.Combine(assetsPath, newDir);

                // Every non-image file gets .mkv in the network path, whatever its real extension.
                var ext = IsImage ? Path.GetExtension(FilePath) : ".mkv";

                NetworkPath = urlPath + "/" + newDir + "/" + Path.GetFileNameWithoutExtension(FilePath) + ext;
            }
            catch
            {
            }
        }

        public bool IsImage
        {
            get
            {
                // Case-insensitive match on five extensions; a null FilePath makes ToLower throw.
                var ext = Path.GetExtension(FilePath).ToLower();

                return ext == ".jpg" || ext == ".jpeg" || ext == ".bmp" || ext == ".png" || ext == ".gif";
            }
        }

        public string FileName
        {
            get
            {
                return _fileName;
            }
            set
            {
                if(_fileName != value)
                {
                    _fileName = value;
                    RaisePropertyChanged();
                }
            }
        }

        public string FilePath
        {
            get;
            set;
        }

        public PlaylistViewModel Owner
        {
            get;
        }

        public string DLNAID
        {
            get;
            set;
        }

        public string DLNANetworkPath
        {
            get
            {
                return _dlnaNetworkPath;
            }
            set
            {
                if(_dlnaNetworkPath != value)
                {
                    _dlnaNetworkPath = value;

                    // Registration needs a video asset; a null value, or a track whose asset is
                    // not a video, only stores the field.
                    if(_dlnaNetworkPath != null && VideoAsset != null)
                    {
                        AssetHelper.AddDLNAPath(_dlnaNetworkPath, VideoAsset);
                    }
                }
            }
        }

        public string NetworkPath
        {
            get
            {
                return _networkPath;
            }
            set
            {
                if(_networkPath != value)
                {
                    _networkPath = value;

                    if(!string.IsNullOrEmpty(_networkPath))
                    {
                        // '#' is escaped as %23, e.g. "a#b.mkv" is stored as "a%23b.mkv"; null or
                        // empty values are stored as given.
                        _networkPath = _networkPath.Replace("#", "%23");
                    }
                }
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged();
                }
            }
        }

        private bool _isPlaying = false;
        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                if (_isPlaying != value)
                {
                    _isPlaying = value;

                    // Playing and paused exclude each other. Setting this true clears IsPaused,
                    // and that nested setter leaves IsPlaying alone when going false, so the
                    // recursion stops after one step.
                    if (_isPlaying)
                    {
                        IsPaused = false;
                    }

                    UpdatePlaylistPlaying();
                    RaisePropertyChanged();
                    // PlayStopMessage is computed from _isPlaying, so its change has to be
                    // announced explicitly.
                    RaisePropertyChanged("PlayStopMessage");
                }
            }
        }

        private bool _isPaused = false;
        public bool IsPaused
        {
            get => _isPaused;
            set
            {
                if (_isPaused != value)
                {
                    _isPaused = value;

                    if (_isPaused)
                    {
                        IsPlaying = false;
                    }

                    UpdatePlaylistPlaying();
                    RaisePropertyChanged();
                    RaisePropertyChanged("PlayStopMessage");
                }
            }
        }

        private void UpdatePlaylistPlaying()
        {
            // Only a true flag updates the owner chain; clearing all three leaves the last
            // playlist, name and track in place.
            if (IsPaused || IsPlaying || IsLoading)
            {
                Owner.Owner.Owner.PlaylistPlaying = Owner;
                Owner.Owner.Owner.CurrentVideoPlayingName = FileName;
                Owner.Owner.Owner.LastTrackPlaying = this;
            }
        }

        public string PlayStopMessage
        {
            get
            {
                // Both paused and stopped show "Play".
                return _isPlaying ? "Pause" : "Play";
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading != value)
                {
                    _isLoading = value;
                    UpdatePlaylistPlaying();
                    RaisePropertyChanged();
                }
            }
        }

        public VideoAsset VideoAsset
        {
            // Null for image assets and for any other non-video asset.
            get => _asset as VideoAsset;
        }

        public bool ForceConversion
        {
            get
            {
                return _forceConversion;
            }
            set
            {
                if (_forceConversion != value)
                {
                    _forceConversion = value;

                    // Only reaches video assets; InitTrack copies the flag to any asset kind.
                    if(VideoAsset != null)
                    {
                        VideoAsset.ForceConversion = value;
                    }
                    
                    RaisePropertyChanged();
                }
            }
        }

        public bool IsInitialized
        {
            get
            {
                return _isInitialized;
            }
            set
            {
                if(_isInitialized != value)
                {
                    _isInitialized = value;
                    RaisePropertyChanged();
                }
            }
        }

        public double CurrentTime
        {
            get;
            internal set;
        }

        public BitmapImage ImageSource
        {
            get
            {
                return _imageSource;
            }
            set
            {
                if(_imageSource != value)
                {
                    _imageSource = value;
                    RaisePropertyChanged();
                }
            }
        }

        [DllImport("kernel32.dll")]
        static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, SymbolicLink dwFlags);

        #region INotifyPropertyChanged implementation

        /// <summary>
        /// The attribute targets the event's backing delegate field, so subscribers are excluded
        /// from serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged([CallerMemberName] string member = null)
        {
            // CallerMemberName fills member with the calling property's name.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(member));
        }

        #endregion INotifyPropertyChanged implementation

        public PlaylistItem ToPlaylistItem()
        {
            // Hands the item this track together with its current network, DLNA and file paths.
            return new PlaylistItem(this, NetworkPath, DLNANetworkPath, FilePath);
        }

        #region IDisposable

        private bool _disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing.
            if (_disposed) return;

            if (disposing)
            {
                try
                {
                    // The folder is removed only if it exists; the asset itself is only
                    // unsubscribed, not disposed.
                    if (_folderSymbolicPath != null && Directory.Exists(_folderSymbolicPath))
                    {
                        Directory.Delete(_folderSymbolicPath);
                    }

                    if(_asset != null)
                    {
                        _asset.OnInitialized -= OnAssetInitialized;
                        _asset.OnDeleted -= OnVideoDeleted;
                        _asset.OnRenamed -= OnVideoRenamed;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is written to the console, and _disposed still becomes true, so
                    // cleanup is not retried.
                    Console.WriteLine(ex);
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            // There is no finalizer, so cleanup happens only through this call.
            Dispose(true);
        }

        #endregion IDisposable

    }
}
