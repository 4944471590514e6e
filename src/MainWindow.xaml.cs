using Microsoft.Win32;
using SollaVo.Control;
using SollaVo.Utilities;
using SollaVo.ViewModels;
using SollaVo.WebService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace SollaVo
{
    /// <summary>
    /// The tabs and their tracks, the menu's dialogs, and adding files, folders and web links.
    /// </summary>
    internal partial class MainWindow : Window
    {
        private readonly MainViewModel _main;

        public MainWindow(MainViewModel mainViewModel)
        {
            InitializeComponent();

            _main = mainViewModel;
            // Set before DataContext, since the command raises no change notification.
            _main.RenameTabCommand = new RelayCommand(RenameTab);
            DataContext = _main;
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

        private void OnDiagnoseClick(object sender, RoutedEventArgs e)
        {
            WindowsUtilities.GetPCHardware(out var logicalProcessors, out var cores, out var cpuSpeed);
            var text = new StringBuilder();
            text.AppendLine("Assets address: " + NetworkHelper.GetAssetsApiAddress());
            text.AppendLine("ffmpeg: " + GetFFMpegVersion());
            text.AppendLine("Devices found: " + string.Join(", ", _main.ConnectedDevices.Select(d => d.FriendlyName + " (" + d.DeviceType + ")")));
            text.AppendLine($"Processor: {logicalProcessors} logical processors, {cores} cores, {cpuSpeed} MHz");
            new DiagnoseWindow(this, new DiagnoseViewModel { DiagnoseText = text.ToString() }, _main).ShowDialog();
        }

        /// <summary>
        /// The first line of "ffmpeg -version", or why ffmpeg could not be started.
        /// </summary>
        private static string GetFFMpegVersion()
        {
            try
            {
                var startInfo = new ProcessStartInfo("ffmpeg", "-version") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var process = Process.Start(startInfo))
                {
                    return process.StandardOutput.ReadLine();
                }
            }
            catch (Win32Exception ex)
            {
                return "not found (" + ex.Message + ")";
            }
        }

        #endregion
    }
}
