/*
 * One playlist tab: a track collection filled by hand, by moving selected tracks from the shown
 * tab, or by pointing it at a folder. Setting FolderLocation starts a watcher, clears the list,
 * scans the folder tree on a background task, and adds the results on the calling thread.
 * Meanwhile the watcher adds new video files as they appear. Two CollectionChanged handlers run on
 * each change: one marks Owner.Owner dirty, the other starts loading track details. A path set,
 * shared by the watcher thread and the UI thread, keeps each folder file listed once.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using SollaVo.Utilities;

namespace SollaVo.ViewModels
{
    class PlaylistViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool _isSearchingForFolderFiles;
        private FileSystemWatcher _fileWatcher;
        private string _folderLocation;
        private string _tabName;
        private string _tooltip;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Owner and its own Owner must be set, since the handlers and the TabName setter write
        /// Owner.Owner.IsDirty.
        /// </summary>
        public PlaylistViewModel(PlaylistCollectionViewModel owner, string id)
        {
            Tracks = new ObservableCollection<TrackViewModel>();
            Id = id;
            Owner = owner;
            Tracks.CollectionChanged += Tracks_CollectionChanged;
            // Never detached, unlike the handler above, so the folder scan's tracks get it too.
            Tracks.CollectionChanged += InitNewTracks;
            MoveItemsToPlaylistCommand = new RelayCommand(MoveItemsToPlaylist);
        }

        public RelayCommand MoveItemsToPlaylistCommand { get; set; }

        private void MoveItemsToPlaylist(object obj)
        {
            // Moves the tracks selected in the shown tab to the end of this one. ToList takes a
            // snapshot first, because removing from the source while the lazy Where is still
            // enumerating it would throw.
            var currentView = Owner.Owner.SelectedPlaylist;
            var selectedItems = currentView.Tracks.Where(x => x.IsSelected);
            foreach (var item in selectedItems.ToList())
            {
                currentView.Tracks.Remove(item);
                Tracks.Add(item);
            }

            // This tab then becomes the shown one, which also recomputes AvailablePlaylists.
            Owner.Owner.SelectedPlaylist = this;
        }

        private void Tracks_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or clear marks Owner.Owner dirty; the folder scan detaches this
            // handler while it adds its results.
            Owner.Owner.IsDirty = true;
        }

        /// <summary>
        /// Every track that enters this tab (added, restored, moved, found by the scan or the
        /// watcher) loads its details, unless it already has them. A failure is only logged.
        /// </summary>
        private void InitNewTracks(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // A Clear raises a Reset with no NewItems, so there is nothing to start.
            if (e.NewItems == null)
                return;
            foreach (TrackViewModel track in e.NewItems)
            {
                if (!track.IsInitialized)
                {
                    // Init is not awaited; the continuation runs only when it faults, and it only
                    // logs the exception.
                    track.Init().ContinueWith(t => log.Error("Could not read " + track.FileName, t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }

        public ObservableCollection<TrackViewModel> Tracks { get; set; }

        /// <summary>
        /// Full paths of tracks added from the folder. The watcher reads the set on its own thread,
        /// so that read and every write take the lock.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _uniquePaths = new System.Collections.Generic.HashSet<string>();

        public string Id { get; }
        public PlaylistCollectionViewModel Owner { get; }

        public bool IsSearchingForFolderFiles
        {
            get { return _isSearchingForFolderFiles; }
            set
            {
                if (_isSearchingForFolderFiles == value) return;
                _isSearchingForFolderFiles = value;
                RaisePropertyChanged(nameof(IsSearchingForFolderFiles));
            }
        }

        public string FolderLocation
        {
            get { return _folderLocation; }
            set
            {
                if (_folderLocation != value)
                {
                    _folderLocation = value;
                    // The watcher is set up before the scan starts, so files created during the
                    // scan are caught, and the path set keeps them from being listed twice.
                    SetupFileWatcher();
                    Owner.Owner.IsDirty = true;
                    RaisePropertyChanged(nameof(IsFolder));

                    SearchForFolderFiles();
                    // TabName also copies itself into Tooltip, so Tooltip is set after it. For
                    // example, folder D:\Media\Clips gives TabName Clips and Tooltip
                    // D:\Media\Clips.
                    TabName = new DirectoryInfo(_folderLocation).Name;
                    Tooltip = _folderLocation;
                }
            }
        }

        /// <summary>
        /// Replaces any earlier watcher, detaching its handlers and disposing it, so the old folder
        /// no longer adds tracks. Both Created and Changed are handled, so a file that is still
        /// being written is picked up as well.
        /// </summary>
        void SetupFileWatcher()
        {
            if (_fileWatcher != null)
            {
                _fileWatcher.Created -= OnFileCreated;
                _fileWatcher.Changed -= OnFileCreated;
                _fileWatcher.Dispose();
            }

            _fileWatcher = new FileSystemWatcher();
            _fileWatcher.Path = _folderLocation;
            _fileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            _fileWatcher.Filter = "*.*";
            // Subfolders are watched too, matching the scan's AllDirectories option.
            _fileWatcher.IncludeSubdirectories = true;
            _fileWatcher.Created += OnFileCreated;
            _fileWatcher.Changed += OnFileCreated;
            // Raising is enabled last, after both handlers are attached.
            _fileWatcher.EnableRaisingEvents = true;
        }

        void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Deleted || e.ChangeType == WatcherChangeTypes.Renamed)
                return;

            string newFile = e.FullPath;
            bool isListed;
            // The set is written on the UI thread, under the same lock.
            lock (_uniquePaths)
                isListed = _uniquePaths.Contains(newFile);
            // Skips paths outside the current folder and paths that are already listed.
            if (!newFile.StartsWith(_folderLocation) || isListed) 
                return;

            string extension = Path.GetExtension(newFile).ToLower();
            // Only the four video extensions are accepted here, while the scan also takes image
            // files. An image added later therefore stays out until the folder is scanned again.
            if (!(extension==".mp4" || extension == ".mkv" || extension == ".avi" || extension == ".mpg")) 
                return;

            // Adding is marshalled to the UI dispatcher. The path is checked again there because a
            // Created and a Changed event for one file can both pass the first check before either
            // add runs.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (!_uniquePaths.Contains(newFile))
                {
                    Tracks.Add(new TrackViewModel(this, newFile));
                    lock (_uniquePaths)
                        _uniquePaths.Add(newFile);
                }
            }));

        }

        void SearchForFolderFiles()
        {
            IsSearchingForFolderFiles = true;
            // Clear empties the list first and marks Owner.Owner dirty; the file listing then runs
            // on a worker task.
            Tracks.Clear();

            var task = Task.Factory.StartNew(() =>
            {
                var tracks = new System.Collections.Generic.List<TrackViewModel>();
                try
                {
                    // The directory walk and TrackViewModel construction happen off the UI thread,
                    // and only the listed video and image extensions are kept.
                    foreach (var file in Directory.GetFiles(_folderLocation, "*.*", SearchOption.AllDirectories))
                    {
                        string extension = Path.GetExtension(file).ToLower();
                        if ((extension == ".mp4" || extension == ".mkv" || extension == ".avi" || extension == ".mpg" ||
                             extension == ".bmp" || extension == ".png" || extension == ".jpg" ||
                             extension == ".jpeg" || extension == ".gif"))
                        {
                            tracks.Add(new TrackViewModel(this, file));
                        }
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                {
                    // An access or IO error shows its message, and the task returns the tracks
                    // gathered up to that point.
                    MessageBox.Show(ex.Message);
                }
                return tracks;
            });

            // The continuation is scheduled on the synchronization context current at call time,
            // so Tracks is changed on the caller's thread.
            task.ContinueWith((t) =>
            {
                // The dirty handler is off while scan results are added, so loading a folder does
                // not mark Owner.Owner dirty; InitNewTracks still runs for each track.
                Tracks.CollectionChanged -= Tracks_CollectionChanged;
                foreach (var item in t.Result)
                {
                    // A file the watcher added during the scan is listed already.
                    if (_uniquePaths.Contains(item.FilePath))
                        continue;
                    Tracks.Add(item);
                    lock (_uniquePaths)
                        _uniquePaths.Add(item.FilePath);
                }
                Tracks.CollectionChanged += Tracks_CollectionChanged;
                IsSearchingForFolderFiles = false;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// True whenever FolderLocation is non-empty; the FolderLocation setter raises this change.
        /// </summary>
        public bool IsFolder => !string.IsNullOrEmpty(FolderLocation);

        public string TabName
        {
            get { return _tabName; }
            set
            {
                if (_tabName != value)
                {
                    _tabName = value;
                    // Every name change overwrites Tooltip with the name and marks Owner.Owner
                    // dirty.
                    Tooltip = value;
                    Owner.Owner.IsDirty = true;
                    RaisePropertyChanged(nameof(TabName));
                }
            }
        }

        public string Tooltip
        {
            get => _tooltip;
            set
            {
                if (_tooltip != value)
                {
                    _tooltip = value;
                    RaisePropertyChanged(nameof(Tooltip));
                }
            }
        }

        public double VerticalOffset { get; set; }

        private void RaisePropertyChanged([CallerMemberName] string member = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(member));
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Detaches the handlers and disposes the folder watcher, so this playlist stops marking
        /// the owner dirty and stops receiving folder events.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Tracks.CollectionChanged -= Tracks_CollectionChanged;
                    if (_fileWatcher != null)
                    {
                        _fileWatcher.Created -= OnFileCreated;
                        _fileWatcher.Changed -= OnFileCreated;
                        _fileWatcher.Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
