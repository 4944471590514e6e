using SollaVo.Player;
using System;
using System.Collections.Concurrent;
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

        public static Task<IAsset> GetVideoInfoAsync(string networkPath) { throw new NotImplementedException(); }
        public static bool ConvertIfNecessary(IAsset asset) { throw new NotImplementedException(); }
        public static string GenerateNetworkPath(PlaylistItem playlistItem) { throw new NotImplementedException(); }
        public static void SetVideoPlaying(IAsset asset) { throw new NotImplementedException(); }
    }
}
