using SollaVo.Chromecast;
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace SollaVo.Utilities
{
    class VideoAsset : IAsset
    {
        public VideoAsset(string networkPath, string filePath)
        {
            SourceFilePath = filePath;
            WebUrl = networkPath;
        }

        public event EventHandler OnInitialized;
        public event EventHandler OnDeleted;
        public event EventHandler OnRenamed;

        public Task Init() { throw new NotImplementedException(); }
        public bool IsInitialized { get; }
        public string SourceFilePath { get; }
        public IConnectedDevice ConnectedDevice { get; set; }
        public bool ForceConversion { get; set; }
        public bool NeedsConversion { get; }
        public string ConvertedFilePath { get; set; }
        public long StreamedData { get; set; }
        public DateTime StartLoadTime { get; set; }
        public bool IsPlaying { get; set; }
        public float StartTime { get; set; }
        public bool IsSeeking { get; set; }

        public string VideoCodec { get; }
        public string AudioCodec { get; }
        public string Bitrate { get; }
        public double Duration { get; }
        public int FrameWidth { get; }
        public int FrameHeight { get; }
        public Bitmap ThumbnailImage { get; }
        public bool IsYoutubeVideo { get; }
        public bool CanLoadYoutubeVideo { get; }
        public string WebUrl { get; }
    }
}
