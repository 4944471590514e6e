using log4net;
using SollaVo.Properties;
using SollaVo.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SollaVo.Utilities
{
    /// <summary>
    /// Converts, one asset at a time, what the connected device can't play into a Matroska file
    /// that the asset web service reads while ffmpeg is still writing it.
    /// </summary>
    class ConversionManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The codecs a Chromecast plays (ffprobe's names), taken for DLNA renderers too.
        /// </summary>
        private static readonly string[] _playableVideoCodecs = { "h264", "vp8", "vp9" };
        private static readonly string[] _playableAudioCodecs = { "aac", "mp3", "opus", "vorbis", "flac" };

        private readonly object _lock = new object();

        /// <summary>
        /// Every conversion process started and not yet seen to exit. KillAllFFMpegProcesses ends
        /// these and no other ffmpeg process.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();
        private Process _process;
        private IAsset _asset;
        private volatile bool _isConverting;

        public static ConversionManager Instance { get; } = new ConversionManager();

        /// <summary>
        /// Copies the video stream when the device plays its codec, and re-encodes only the rest.
        /// </summary>
        public bool TestNewAlgo { get; set; }

        /// <summary>
        /// True from the moment the output file can be read until ffmpeg has exited.
        /// </summary>
        public bool IsConverting => _isConverting;

        /// <summary>
        /// Whether the device plays these codecs. A null codec (no such stream) is no obstacle.
        /// </summary>
        internal static bool DevicePlays(string videoCodec, string audioCodec)
        {
            return (videoCodec == null || _playableVideoCodecs.Contains(videoCodec))
                && (audioCodec == null || _playableAudioCodecs.Contains(audioCodec));
        }

        /// <summary>
        /// Ends the running conversion and starts ffmpeg for the asset from its StartTime, into a
        /// new file in the temp folder that becomes the asset's ConvertedFilePath. Returns false
        /// when ffmpeg could not be started.
        /// </summary>
        internal bool StartConversion(IAsset asset)
        {
            lock (_lock)
            {
                StopConversion();

                var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".mkv");
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo("ffmpeg", GetArguments(asset, output))
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    },
                    EnableRaisingEvents = true
                };
                process.Exited += OnProcessExited;

                // Set before ffmpeg starts, so that the file is never readable while IsConverting
                // is false. The file is made empty now, so that a device asking for it before
                // ffmpeg opens it finds it; ffmpeg (-y) writes it over.
                File.Create(output).Dispose();
                asset.ConvertedFilePath = output;
                _isConverting = true;
                try
                {
                    process.Start();
                }
                catch (Exception ex)
                {
                    log.Error("ffmpeg could not start", ex);
                    asset.ConvertedFilePath = null;
                    _isConverting = false;
                    return false;
                }

                log.Info("Converting " + asset.SourceFilePath + ": ffmpeg " + process.StartInfo.Arguments);
                _process = process;
                _asset = asset;
                _processes.Add(process);
                return true;
            }
        }

        /// <summary>
        /// Ends the running conversion, if any, and drops the last conversion's output: its asset
        /// is no longer converted and the file is deleted when nothing holds it.
        /// </summary>
        public void StopConversion()
        {
            lock (_lock)
            {
                if (_process != null)
                {
                    Kill(_process);
                    _process = null;
                }
                _isConverting = false;

                if (_asset != null)
                {
                    var output = _asset.ConvertedFilePath;
                    _asset.ConvertedFilePath = null;
                    _asset = null;
                    try
                    {
                        File.Delete(output);
                    }
                    catch (Exception ex)
                    {
                        log.Warn("Could not delete " + output, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Ends every ffmpeg process this program started to convert, and no other.
        /// </summary>
        public void KillAllFFMpegProcesses()
        {
            lock (_lock)
            {
                foreach (var process in _processes.ToArray())
                {
                    Kill(process);
                }
                StopConversion();
            }
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            lock (_lock)
            {
                _processes.Remove((Process)sender);

                // The output stays the asset's ConvertedFilePath: the web service reads it to its
                // end.
                if (sender == _process)
                {
                    _process = null;
                    _isConverting = false;
                }
            }
        }

        private static void Kill(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
                process.WaitForExit(5000);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
                // It exited meanwhile.
            }
        }

        /// <summary>
        /// ffmpeg's command line: from StartTime, video by libx264 at the preset and CRF of the
        /// user's settings in 8-bit 4:2:0, which every Chromecast decodes (copied instead with
        /// TestNewAlgo when the device plays its codec), audio AAC, no subtitles (Matroska would
        /// take a bitmap subtitle stream that ffmpeg can't convert), Matroska out.
        /// </summary>
        private string GetArguments(IAsset asset, string output)
        {
            var video = asset as VideoAsset;
            var userData = Settings.Default.UserData;
            var videoCodec = TestNewAlgo && DevicePlays(video?.VideoCodec, null)
                ? "copy"
                : string.Format("libx264 -preset {0} -crf {1} -pix_fmt yuv420p", userData.TranscodingSpeed, GetCrf(userData.TranscodingQuality));

            return string.Format(CultureInfo.InvariantCulture, "-nostdin -v error -y -ss {0} -i \"{1}\" -c:v {2} -c:a aac -sn -f matroska \"{3}\"",
                asset.StartTime, asset.SourceFilePath, videoCodec, output);
        }

        /// <summary>
        /// x264's constant rate factor for a quality: lower is better and bigger; 23 is x264's own
        /// default.
        /// </summary>
        private static int GetCrf(TranscodingQuality quality)
        {
            switch (quality)
            {
                case TranscodingQuality.low: return 28;
                case TranscodingQuality.medium: return 23;
                case TranscodingQuality.best: return 17;
                default: return 20;
            }
        }
    }
}
