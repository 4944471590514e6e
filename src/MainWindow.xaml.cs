using GoogleCast.Models.Media;
using Microsoft.Win32;
using SollaVo.Chromecast;
using SollaVo.Control;
using SollaVo.DLNA;
using SollaVo.Player;
using SollaVo.Utilities;
using SollaVo.ViewModels;
using SollaVo.WebService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace SollaVo
{
    /// <summary>
    /// The tabs and their tracks, the menu's dialogs, adding files, folders and web links, the
    /// devices, and playback through MediaPlayer with its status.
    /// </summary>
    internal partial class MainWindow : Window
    {
        private readonly MainViewModel _main;
        private readonly DispatcherTimer _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private bool _isSeeking;

        public MainWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            _main = mainViewModel;
            // Set before DataContext, since the command raises no change notification.
            _main.RenameTabCommand = new RelayCommand(RenameTab);
            DataContext = _main;

            VolumeSlider.Value = MediaPlayer.Instance.GetCurrentVolume();
            MediaPlayer.Instance.OnPlayedItemChanged += OnPlayedItemChanged;
            MediaPlayer.Instance.OnChangingNextItem += OnChangingNextItem;
            MediaPlayer.Instance.OnStopped += OnStopped;
            _statusTimer.Tick += OnStatusTimerTick;
            _statusTimer.Start();
            Loaded += (sender, e) => FindDevices();
        }

        #region Tabs and tracks

        /// <summary>
        /// An empty name leaves the tab's name unchanged.
        /// </summary>
        private void RenameTab(object obj)
        {
            var playlist = obj as PlaylistViewModel;
            if (playlist == null)
                return;
            var rename = new RenameViewModel { NewName = playlist.TabName };
            if (new InputWindow(this, "Rename tab", rename, nameof(RenameViewModel.NewName)).ShowDialog() == true && !string.IsNullOrWhiteSpace(rename.NewName))
            {
                playlist.TabName = rename.NewName.Trim();
            }
        }

        /// <summary>
        /// Adds files to the selected tab; paths that are no file (a dropped folder) are skipped.
        /// </summary>
        private void AddFiles(IEnumerable<string> paths)
        {
            var playlist = _main.SelectedPlaylist;
            foreach (var path in paths.Where(File.Exists))
            {
                playlist.Tracks.Add(new TrackViewModel(playlist, path));
            }
        }

        private void OnAddFilesClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Videos and pictures|*.mp4;*.mkv;*.avi;*.mpg;*.bmp;*.png;*.jpg;*.jpeg;*.gif|All files|*.*"
            };
            if (dialog.ShowDialog(this) == true)
            {
                AddFiles(dialog.FileNames);
            }
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                AddFiles(paths);
            }
        }

        /// <summary>
        /// The folder becomes a new tab, which names itself after the folder and scans it.
        /// </summary>
        private void OnAddFolderClick(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                var playlist = new PlaylistViewModel(_main.PlaylistCollection, Guid.NewGuid().ToString());
                _main.PlaylistCollection.Playlists.Add(playlist);
                playlist.FolderLocation = dialog.SelectedPath;
                _main.SelectedPlaylist = playlist;
            }
        }

        /// <summary>
        /// An empty address adds nothing.
        /// </summary>
        private void OnAddWebLinkClick(object sender, RoutedEventArgs e)
        {
            var webLink = new AddWebLinkViewModel();
            if (new InputWindow(this, "Add web link", webLink, nameof(AddWebLinkViewModel.Url)).ShowDialog() == true && !string.IsNullOrWhiteSpace(webLink.Url))
            {
                var playlist = _main.SelectedPlaylist;
                playlist.Tracks.Add(new TrackViewModel(playlist, null, webLink.Url.Trim()));
            }
        }

        private void OnTrackSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _main.VideoPreviewViewModel.ImageSource = (((ListView)sender).SelectedItem as TrackViewModel)?.ImageSource;
        }

        #endregion

        #region Devices

        /// <summary>
        /// Lists anew the Chromecast and DLNA devices found; both searches run at once. The
        /// device in use stays chosen until another one is picked.
        /// </summary>
        private async void FindDevices()
        {
            if (_main.IsSearchingForDevices)
                return;
            _main.IsSearchingForDevices = true;
            try
            {
                _main.ConnectedDevices.Clear();
                var chromecasts = ChromecastDevice.FindDevicesAsync();
                var dlnaDevices = DLNADevice.FindDevicesAsync();
                // Each await resumes on the UI thread, where the bound list may change.
                foreach (var device in await chromecasts)
                {
                    _main.ConnectedDevices.Add(new ConnectedDeviceViewModel(device));
                }
                foreach (var device in await dlnaDevices)
                {
                    _main.ConnectedDevices.Add(new ConnectedDeviceViewModel(device));
                }
            }
            finally
            {
                _main.IsSearchingForDevices = false;
            }
        }

        private void OnRefreshDevicesClick(object sender, RoutedEventArgs e)
        {
            FindDevices();
        }

        private void OnDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ComboBox)sender).SelectedItem is ConnectedDeviceViewModel device)
            {
                _main.ConnectedDevice = device;
                MediaPlayer.Instance.ConnectedDevice = device.ConnectedDevice;
            }
        }

        private void OnDeviceSettingsClick(object sender, RoutedEventArgs e)
        {
            var device = _main.ConnectedDevice;
            if (device == null)
                return;
            var deviceViewModel = new DeviceViewModel { Name = device.FriendlyName, Type = device.DeviceType.ToString() };
            switch (device.ConnectedDevice)
            {
                case ChromecastDevice chromecast:
                    deviceViewModel.IP = chromecast.Address;
                    deviceViewModel.Model = chromecast.Model;
                    break;
                case DLNADevice dlna:
                    deviceViewModel.IP = dlna.Address;
                    deviceViewModel.Model = dlna.Model;
                    deviceViewModel.Manufacturer = dlna.Manufacturer;
                    break;
            }
            new DeviceSettings(this, deviceViewModel).ShowDialog();
        }

        #endregion

        #region Playback

        private IEnumerable<TrackViewModel> AllTracks => _main.PlaylistCollection.Playlists.SelectMany(p => p.Tracks);

        /// <summary>
        /// The track whose address is the status's ContentId, null when none is.
        /// </summary>
        private TrackViewModel FindTrack(MediaStatus status)
        {
            var contentId = status?.Media?.ContentId;
            return contentId == null ? null : AllTracks.FirstOrDefault(t => t.NetworkPath == contentId || t.DLNANetworkPath == contentId);
        }

        private static Playlist ToPlayerPlaylist(PlaylistViewModel playlist)
        {
            return new Playlist(playlist.Tracks.Select(t => t.ToPlaylistItem()).ToList());
        }

        private void OnPlayButtonClick(object sender, RoutedEventArgs e)
        {
            PlayOrPause((TrackViewModel)((FrameworkElement)sender).DataContext);
        }

        private void OnTrackDoubleClick(object sender, MouseButtonEventArgs e)
        {
            PlayOrPause((TrackViewModel)((FrameworkElement)sender).DataContext);
        }

        /// <summary>
        /// The loaded track pauses or resumes. Any other track (of the shown tab) makes that tab
        /// the playing one, hands its items to the player and loads from where it was left.
        /// </summary>
        private async void PlayOrPause(TrackViewModel track)
        {
            var player = MediaPlayer.Instance;
            if (player.IsMediaLoaded(track.NetworkPath))
            {
                if (player.IsPaused())
                {
                    await player.Play();
                    track.IsPlaying = true;
                }
                else
                {
                    await player.Pause();
                    track.IsPaused = true;
                }
                _main.IsPlaying = track.IsPlaying;
                return;
            }

            var playlist = _main.SelectedPlaylist;
            var playerPlaylist = ToPlayerPlaylist(playlist);
            track.IsLoading = true;
            // Set after IsLoading, which points PlaylistPlaying at the tab the track was made in
            // (a moved track keeps that one).
            _main.PlaylistPlaying = playlist;
            player.UpdatePlayList(playerPlaylist);
            try
            {
                await player.LoadMedia(playerPlaylist.PlaylistItems[playlist.Tracks.IndexOf(track)], (float)track.CurrentTime);
            }
            finally
            {
                track.IsLoading = false;
            }
        }

        private async void OnStopClick(object sender, RoutedEventArgs e)
        {
            await MediaPlayer.Instance.Stop();
        }

        /// <summary>
        /// The upcoming track shows as loading (OnChangingNextItem) until it plays; a failed
        /// load clears that.
        /// </summary>
        private async void OnNextClick(object sender, RoutedEventArgs e)
        {
            if (await MediaPlayer.Instance.PlayNextItemInPlaylist() == null)
            {
                foreach (var track in AllTracks)
                {
                    track.IsLoading = false;
                }
            }
        }

        private async void OnPreviousClick(object sender, RoutedEventArgs e)
        {
            await MediaPlayer.Instance.PlayPreviousItemInPlaylist();
        }

        /// <summary>
        /// Queues the shown tab's items on the device, repeating.
        /// </summary>
        private async void OnPlayAllClick(object sender, RoutedEventArgs e)
        {
            var playlist = _main.SelectedPlaylist;
            if (playlist.Tracks.Count == 0)
                return;
            var playerPlaylist = ToPlayerPlaylist(playlist);
            _main.PlaylistPlaying = playlist;
            MediaPlayer.Instance.UpdatePlayList(playerPlaylist);
            await MediaPlayer.Instance.QueueLoadMedia(playerPlaylist);
        }

        private void OnSeekStarted(object sender, DragStartedEventArgs e)
        {
            _isSeeking = true;
        }

        /// <summary>
        /// The status timer leaves the slider alone until the seek is done.
        /// </summary>
        private async void OnSeekCompleted(object sender, DragCompletedEventArgs e)
        {
            await MediaPlayer.Instance.Seek(SeekSlider.Value);
            _isSeeking = false;
        }

        private async void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            await MediaPlayer.Instance.SetVolume((float)e.NewValue);
        }

        /// <summary>
        /// Marks this track playing (none for null) and clears every other track's flags.
        /// </summary>
        private void ShowPlaying(TrackViewModel playing)
        {
            foreach (var track in AllTracks)
            {
                track.IsLoading = false;
                track.IsPaused = false;
                track.IsPlaying = track == playing;
            }
            _main.IsPlaying = playing != null;
            _main.ImageSource = playing?.ImageSource;
        }

        /// <summary>
        /// Also chooses the item after this one, which the player starts when this one ends.
        /// </summary>
        private void OnPlayedItemChanged(object sender, MediaEventArgs e)
        {
            ShowPlaying(FindTrack(e.MediaStatus));
            MediaPlayer.Instance.SetNextItemToPlay();
        }

        private void OnChangingNextItem(object sender, MediaEventArgs e)
        {
            var next = FindTrack(e.MediaStatus);
            if (next != null)
            {
                next.IsLoading = true;
            }
        }

        /// <summary>
        /// The status timer shows nothing once media is stopped, so its status lines are cleared.
        /// </summary>
        private void OnStopped(object sender, MediaEventArgs e)
        {
            ShowPlaying(null);
            _main.ShowRemainingTimeUntilNextTrack = false;
            _main.IsTranscoding = false;
            _main.IsSendingData = false;
        }

        #endregion

        #region Status

        private static string FormatTime(double seconds)
        {
            return TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss");
        }

        /// <summary>
        /// Once a second while media is loaded: times from the device's live status, data sent
        /// by the asset web service since the load, conversion, next item and wireless link. The
        /// playing track's time is kept as the device reports it, so the playlists are saved with
        /// it. A conversion's output starts at the asset's StartTime and has no length, so the
        /// times shown then count from the source's start and the length is the source's.
        /// </summary>
        private async void OnStatusTimerTick(object sender, EventArgs e)
        {
            var status = MediaPlayer.Instance.GetCurrentMediaPlaying();
            if (status == null)
                return;

            var asset = AssetHelper.GetAsset(status.Media?.ContentId);
            var time = status.CurrentTime;
            var duration = status.Media?.Duration ?? 0;
            if (asset?.ConvertedFilePath != null)
            {
                time += asset.StartTime;
                duration = ((VideoAsset)asset).Duration;
            }
            _main.VideoTime = FormatTime(time);
            _main.VideoLength = FormatTime(duration);
            if (!_isSeeking)
            {
                SeekSlider.Maximum = duration;
                SeekSlider.Value = time;
            }

            var track = FindTrack(status);
            if (track != null)
            {
                track.CurrentTime = status.CurrentTime;
                _main.CurrentVideoPlayingName = track.FileName;
                _main.IsDirty = true;
            }

            _main.IsSendingData = asset != null;
            if (asset != null)
            {
                var seconds = Math.Max(1, (DateTime.Now - asset.StartLoadTime).TotalSeconds);
                _main.StreamedData = $"{asset.StreamedData / 1048576.0:0.0} MB";
                _main.UploadSpeed = $"{asset.StreamedData * 8 / 1000000.0 / seconds:0.0} Mbps";
            }

            _main.IsTranscoding = ConversionManager.Instance.IsConverting;
            _main.ShowRemainingTimeUntilNextTrack = MediaPlayer.Instance.GetNextItemToPlay() != null && duration > 0;
            _main.NextVideoPlayingTimeRemaining = FormatTime(Math.Max(0, duration - time));

            await UpdateWifiAsync();
        }

        /// <summary>
        /// Reads "netsh wlan show interfaces" (its English labels): the link speed is the
        /// transmit rate, the quality the signal. No Signal line means no connected wireless
        /// interface.
        /// </summary>
        private async Task UpdateWifiAsync()
        {
            var output = await AssetHelper.RunAsync("netsh", "wlan show interfaces");
            var values = output.Split('\n').Where(l => l.Contains(':'))
                .ToLookup(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim());
            var signal = values["Signal"].FirstOrDefault();
            _main.ShowWIFIQuality = signal != null;
            if (signal == null)
                return;
            _main.WifiQuality = signal;
            _main.WifiSpeed = values["Transmit rate (Mbps)"].FirstOrDefault() + " Mbps";
            _main.WifiQualityTooltip = "WIFI " + values["SSID"].FirstOrDefault() + ", signal " + signal;
        }

        #endregion

        #region Menu

        /// <summary>
        /// The dialog edits a copy; OK writes it back to Settings.Default.UserData and saves.
        /// </summary>
        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            var userData = Properties.Settings.Default.UserData;
            var settings = new SettingsViewModel
            {
                TranscodingSpeed = userData.TranscodingSpeed,
                TranscodingQuality = userData.TranscodingQuality,
                ForceConversion = userData.ForceConversion
            };
            if (new Control.Settings(this, settings).ShowDialog() == true)
            {
                userData.TranscodingSpeed = settings.TranscodingSpeed;
                userData.TranscodingQuality = settings.TranscodingQuality;
                userData.ForceConversion = settings.ForceConversion;
                Properties.Settings.Default.UserData = userData;
                Properties.Settings.Default.Save();
            }
        }

        private void OnLicensingClick(object sender, RoutedEventArgs e)
        {
            new LicensingWindow(this).ShowDialog();
        }

        private void OnAboutClick(object sender, RoutedEventArgs e)
        {
            new AboutWindow(this).ShowDialog();
        }

        private async void OnDiagnoseClick(object sender, RoutedEventArgs e)
        {
            WindowsUtilities.GetPCHardware(out var logicalProcessors, out var cores, out var cpuSpeed);
            var text = new StringBuilder();
            text.AppendLine("Assets address: " + NetworkHelper.GetAssetsApiAddress());
            text.AppendLine("ffmpeg: " + await GetFFMpegVersionAsync());
            text.AppendLine("Devices found: " + string.Join(", ", _main.ConnectedDevices.Select(d => d.FriendlyName + " (" + d.DeviceType + ")")));
            text.AppendLine($"Processor: {logicalProcessors} logical processors, {cores} cores, {cpuSpeed} MHz");
            new DiagnoseWindow(this, new DiagnoseViewModel { DiagnoseText = text.ToString() }, _main).ShowDialog();
        }

        /// <summary>
        /// The first line of "ffmpeg -version", or why ffmpeg could not be started.
        /// </summary>
        private static async Task<string> GetFFMpegVersionAsync()
        {
            try
            {
                return (await AssetHelper.RunAsync("ffmpeg", "-version")).Split('\n')[0].Trim();
            }
            catch (Win32Exception ex)
            {
                return "not found (" + ex.Message + ")";
            }
        }

        #endregion
    }
}
