/*
 * Sets up crash handling and file logging in the user's application data folder, then starts the
 * asset web service, loads the kept playlists and shows the main window. On exit it saves the
 * playlists if they changed and shuts down the player, the ffmpeg conversions and the web service.
 * The first unhandled exception on any thread opens a crash window and then ends the program.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using SollaVo.Player;
using SollaVo.Properties;
using SollaVo.Utilities;
using SollaVo.ViewModels;
using SollaVo.WebService;
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace SollaVo
{
    public partial class App : Application
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private MainViewModel _mainViewModel;
        private bool _isCrashing;

        /// <summary>
        /// The log and the kept playlists live in the user's application data folder.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += (sender, args) =>
            {
                // Marking it handled keeps the dispatcher alive long enough for the crash window,
                // after which ShowCrash shuts the program down.
                args.Handled = true;
                ShowCrash(args.Exception);
            };
            // Exceptions from other threads are moved to the UI thread, since the crash window can
            // only be shown there.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) => Dispatcher.Invoke(new Action(() => ShowCrash((Exception)args.ExceptionObject)));

            var dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SollaVo");
            // The folder must exist before the appender opens its log file; an existing folder is
            // left as it is.
            Directory.CreateDirectory(dataFolder);
            var appender = new FileAppender
            {
                File = Path.Combine(dataFolder, "SollaVo.log"),
                Layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline")
            };
            // The appender opens its file only once its properties are set and ActivateOptions is
            // called.
            appender.ActivateOptions();
            BasicConfigurator.Configure(appender);

            if (Settings.Default.FirstStartDate == null)
            {
                Settings.Default.FirstStartDate = DateTime.Now;
                Settings.Default.Save();
            }

            AssetWebService.Instance.Start();

            // The path is set in the initializer, so it is in place before Load runs.
            _mainViewModel = new MainViewModel { PlaylistFilePath = Path.Combine(dataFolder, "Playlists.xml") };
            _mainViewModel.PlaylistCollection.Load();
            _mainViewModel.CreateBasicPlaylist();
            new MainWindow(_mainViewModel).Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // _mainViewModel is null if startup failed before the main view model was made.
            if (_mainViewModel != null && _mainViewModel.IsDirty)
            {
                _mainViewModel.PlaylistCollection.Save();
            }
            MediaPlayer.Instance.Shutdown();
            ConversionManager.Instance.KillAllFFMpegProcesses();
            AssetWebService.Instance.Stop();
            base.OnExit(e);
        }

        /// <summary>
        /// Logs the exception and shows it; closing the window ends the program. Only the first
        /// crash is shown, later ones are only logged.
        /// </summary>
        private void ShowCrash(Exception exception)
        {
            log.Fatal("Unhandled exception", exception);
            // Exceptions raised while the crash window is open are logged but show no second
            // window.
            if (_isCrashing)
                return;
            _isCrashing = true;
            new Control.CrashWindow(new ExceptionViewModel { CrashContent = exception.ToString() }).ShowDialog();
            Shutdown();
        }
    }
}
