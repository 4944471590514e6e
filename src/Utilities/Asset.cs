using log4net;
using SollaVo.Chromecast;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace SollaVo.Utilities
{
    /// <summary>
    /// What videos and pictures share: Init, which runs once, reads the details and then watches
    /// the source file; and the state that MediaPlayer sets and the web service reads.
    /// </summary>
    abstract class Asset : IAsset
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly object _initLock = new object();
        private Task _initTask;
        private FileSystemWatcher _watcher;

        protected Asset(string filePath)
        {
            SourceFilePath = filePath;
        }

        public event EventHandler OnInitialized;
        public event EventHandler OnDeleted;
        public event EventHandler OnRenamed;

        /// <summary>
        /// Reads the details, then watches the file. Runs once: every call returns the same task.
        /// A failure is logged and leaves the details empty; Init still ends initialized.
        /// </summary>
        public Task Init()
        {
            lock (_initLock)
            {
                return _initTask ?? (_initTask = Task.Run(InitInternal));
            }
        }

        private async Task InitInternal()
        {
            try
            {
                await ReadDetails();
            }
            catch (Exception ex)
            {
                log.Error("Could not read the details of " + Source, ex);
            }

            if (!string.IsNullOrEmpty(SourceFilePath) && File.Exists(SourceFilePath))
            {
                WatchSourceFile();
            }

            IsInitialized = true;
            OnInitialized?.Invoke(this, EventArgs.Empty);
        }

        protected abstract Task ReadDetails();

        /// <summary>
        /// OnDeleted when the file is deleted; OnRenamed, with SourceFilePath holding the new
        /// path, when it is renamed (it is then watched under that name).
        /// </summary>
        private void WatchSourceFile()
        {
            var fullPath = Path.GetFullPath(SourceFilePath);
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(fullPath), Path.GetFileName(fullPath))
            {
                NotifyFilter = NotifyFilters.FileName
            };
            _watcher.Deleted += (sender, e) => OnDeleted?.Invoke(this, EventArgs.Empty);
            _watcher.Renamed += (sender, e) =>
            {
                _watcher.Filter = e.Name;
                SourceFilePath = e.FullPath;
                OnRenamed?.Invoke(this, EventArgs.Empty);
            };
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// What Init reads: the file, for a web link its address.
        /// </summary>
        protected virtual string Source => SourceFilePath;

        public bool IsInitialized { get; private set; }
        public string SourceFilePath { get; private set; }
        public IConnectedDevice ConnectedDevice { get; set; }
        public bool ForceConversion { get; set; }
        public abstract bool NeedsConversion { get; }
        public string ConvertedFilePath { get; set; }
        public long StreamedData { get; set; }
        public DateTime StartLoadTime { get; set; }
        public bool IsPlaying { get; set; }
        public float StartTime { get; set; }
        public bool IsSeeking { get; set; }
    }
}
