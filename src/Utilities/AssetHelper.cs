using Newtonsoft.Json.Linq;
using SollaVo.Player;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace SollaVo.Utilities
{
    /// <summary>
    /// Keeps one asset per network path. An asset may stand under several paths (a DLNA path
    /// beside its own).
    /// </summary>
    static class AssetHelper
    {
        private static readonly ConcurrentDictionary<string, IAsset> _assets = new ConcurrentDictionary<string, IAsset>();

        /// <summary>
        /// Returns null when no asset has this path.
        /// </summary>
        public static IAsset GetAsset(string networkPath)
        {
            if (networkPath == null)
                return null;
            _assets.TryGetValue(networkPath, out var asset);
            return asset;
        }

        /// <summary>
        /// Makes and registers the asset of a path, a picture by the extensions TrackViewModel
        /// names, else a video or web link. Its Init is left to the caller.
        /// </summary>
        public static IAsset CreateAsset(string networkPath, string filePath)
        {
            var extension = (Path.GetExtension(filePath ?? string.Empty) ?? string.Empty).ToLower();
            IAsset asset;
            if (extension == ".jpg" || extension == ".jpeg" || extension == ".bmp" || extension == ".png" || extension == ".gif")
                asset = new ImageAsset(filePath);
            else
                asset = new VideoAsset(networkPath, filePath);
            _assets[networkPath] = asset;
            return asset;
        }

        public static void ReplaceNetworkPath(string oldPath, string newPath)
        {
            if (oldPath == null || newPath == null || oldPath == newPath)
                return;
            if (_assets.TryRemove(oldPath, out var asset))
                _assets[newPath] = asset;
        }

        public static void AddDLNAPath(string dlnaNetworkPath, VideoAsset video)
        {
            _assets[dlnaNetworkPath] = video;
        }

        /// <summary>
        /// The content type of what the asset web service sends for a path: Matroska while the
        /// asset is converted, else that of its source file's real format. Web links are taken
        /// as MP4.
        /// </summary>
        public static string GetContentType(string networkPath)
        {
            var asset = GetAsset(networkPath);
            if (asset?.ConvertedFilePath != null)
                return "video/x-matroska";
            switch ((Path.GetExtension(asset?.SourceFilePath ?? string.Empty) ?? string.Empty).ToLower())
            {
                case ".mkv": return "video/x-matroska";
                case ".avi": return "video/x-msvideo";
                case ".mpg": return "video/mpeg";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".bmp": return "image/bmp";
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                default: return "video/mp4";
            }
        }

        /// <summary>
        /// The asset of a path, initialized. Init runs once per asset: a call made while it runs
        /// waits for it, later calls return at once. A path no asset has gets one, as a web link
        /// to that address, since the address is what the device will load.
        /// </summary>
        public static async Task<IAsset> GetVideoInfoAsync(string networkPath)
        {
            var asset = GetAsset(networkPath) ?? _assets.GetOrAdd(networkPath, path => new VideoAsset(path, null));
            await asset.Init();
            return asset;
        }

        /// <summary>
        /// Starts converting the asset when it needs it and its device has EnableTranscoding.
        /// Returns whether the conversion started.
        /// </summary>
        public static bool ConvertIfNecessary(IAsset asset)
        {
            if (!asset.NeedsConversion || asset.ConnectedDevice == null || !asset.ConnectedDevice.EnableTranscoding)
                return false;
            return ConversionManager.Instance.StartConversion(asset);
        }

        /// <summary>
        /// Gives the item a fresh address and moves its asset there. Returns the new address.
        /// </summary>
        public static string GenerateNetworkPath(PlaylistItem playlistItem)
        {
            var oldPath = playlistItem.NetworkPath;
            var newPath = playlistItem.GenerateNetworkPath();
            ReplaceNetworkPath(oldPath, newPath);
            return newPath;
        }

        /// <summary>
        /// Marks this asset as the one playing and every other as not.
        /// </summary>
        public static void SetVideoPlaying(IAsset asset)
        {
            foreach (var other in _assets.Values)
            {
                other.IsPlaying = other == asset;
            }
        }

        /// <summary>
        /// ffprobe's JSON description (format and streams) of a file or web address.
        /// </summary>
        internal static async Task<JObject> ProbeAsync(string source)
        {
            var output = await RunAsync("ffprobe", "-v quiet -print_format json -show_format -show_streams \"" + source + "\"");
            return JObject.Parse(output);
        }

        /// <summary>
        /// Runs a program from PATH to its end, hidden, and returns what it wrote to its output.
        /// </summary>
        internal static Task<string> RunAsync(string fileName, string arguments)
        {
            return Task.Run(() =>
            {
                var startInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return output;
                }
            });
        }
    }
}
