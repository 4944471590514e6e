using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using YoutubeExplode;
using YoutubeExplode.Videos.Streams;

namespace SollaVo.Utilities
{
    /// <summary>
    /// A video file, a web link, or a YouTube link (whose playable address Init finds).
    /// </summary>
    class VideoAsset : Asset
    {
        private static readonly string[] _playableContainers = { ".mp4", ".m4v", ".mkv", ".webm" };
        private string _thumbnailPath;

        /// <summary>
        /// A null or empty filePath makes a web link, whose networkPath is its address.
        /// </summary>
        public VideoAsset(string networkPath, string filePath) : base(filePath)
        {
            WebUrl = networkPath;
            IsYoutubeVideo = string.IsNullOrEmpty(filePath) && IsYoutubeAddress(networkPath);
        }

        /// <summary>
        /// ffprobe's details, or YouTube's for its links, then the thumbnail.
        /// </summary>
        protected override async Task ReadDetails()
        {
            if (IsYoutubeVideo)
                await LoadYoutubeVideo();
            else
                await Probe();

            if (VideoCodec != null)
                await MakeThumbnail();
        }

        /// <summary>
        /// The file, else the web address.
        /// </summary>
        protected override string Source => string.IsNullOrEmpty(SourceFilePath) ? WebUrl : SourceFilePath;

        private async Task Probe()
        {
            var info = await AssetHelper.ProbeAsync(Source);
            foreach (var stream in info["streams"] ?? Enumerable.Empty<JToken>())
            {
                var codecType = (string)stream["codec_type"];
                if (codecType == "video" && VideoCodec == null)
                {
                    VideoCodec = (string)stream["codec_name"];
                    FrameWidth = (int?)stream["width"] ?? 0;
                    FrameHeight = (int?)stream["height"] ?? 0;
                }
                else if (codecType == "audio" && AudioCodec == null)
                {
                    AudioCodec = (string)stream["codec_name"];
                }
            }
            Duration = (double?)info["format"]?["duration"] ?? 0;
            Bitrate = FormatBitrate((long?)info["format"]?["bit_rate"]);
        }

        /// <summary>
        /// The muxed stream of the highest video quality becomes WebUrl. Offline this fails at
        /// once; a slow network gets 30 seconds.
        /// </summary>
        private async Task LoadYoutubeVideo()
        {
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                var youtube = new YoutubeClient();
                var video = await youtube.Videos.GetAsync(WebUrl, cancellation.Token);
                var manifest = await youtube.Videos.Streams.GetManifestAsync(video.Id, cancellation.Token);
                var stream = (MuxedStreamInfo)manifest.GetMuxedStreams().GetWithHighestVideoQuality();

                WebUrl = stream.Url;
                VideoCodec = ToCodecName(stream.VideoCodec);
                AudioCodec = ToCodecName(stream.AudioCodec);
                FrameWidth = stream.VideoResolution.Width;
                FrameHeight = stream.VideoResolution.Height;
                Bitrate = FormatBitrate(stream.Bitrate.BitsPerSecond);
                Duration = video.Duration?.TotalSeconds ?? 0;
                CanLoadYoutubeVideo = true;
            }
        }

        /// <summary>
        /// ffmpeg writes one frame, a tenth into the video, 320 pixels wide, to the temp folder.
        /// </summary>
        private async Task MakeThumbnail()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".jpg");
            await AssetHelper.RunAsync("ffmpeg", string.Format(CultureInfo.InvariantCulture,
                "-nostdin -v error -y -ss {0} -i \"{1}\" -frames:v 1 -vf scale=320:-2 \"{2}\"", Duration / 10, Source, path));
            if (File.Exists(path))
                _thumbnailPath = path;
        }

        private static bool IsYoutubeAddress(string address)
        {
            return Uri.TryCreate(address, UriKind.Absolute, out var uri)
                && (uri.Host == "youtu.be" || uri.Host == "youtube.com" || uri.Host.EndsWith(".youtube.com"));
        }

        /// <summary>
        /// ffprobe's name of a YouTube codec string, e.g. "avc1.42001E" gives "h264".
        /// </summary>
        private static string ToCodecName(string codec)
        {
            var name = codec?.Split('.')[0];
            switch (name)
            {
                case "avc1": return "h264";
                case "mp4a": return "aac";
                case "vp09": return "vp9";
                case "av01": return "av1";
                default: return name;
            }
        }

        /// <summary>
        /// E.g. 1234567 gives "1.2 Mbps", 850000 gives "850 kbps"; unknown gives null.
        /// </summary>
        private static string FormatBitrate(long? bitsPerSecond)
        {
            if (bitsPerSecond == null)
                return null;
            if (bitsPerSecond >= 1000000)
                return (bitsPerSecond.Value / 1000000.0).ToString("0.0", CultureInfo.InvariantCulture) + " Mbps";
            return (bitsPerSecond.Value / 1000) + " kbps";
        }

        /// <summary>
        /// Never for a web link, which the device loads from its own address. For a file: true
        /// when ForceConversion is set, or when the device converts (EnableTranscoding) and can't
        /// play the video or audio codec, or the container (an extension other than MP4's,
        /// Matroska's or WebM's).
        /// </summary>
        public override bool NeedsConversion
        {
            get
            {
                if (string.IsNullOrEmpty(SourceFilePath))
                    return false;
                return ForceConversion
                    || (ConnectedDevice != null && ConnectedDevice.EnableTranscoding
                        && (!ConversionManager.DevicePlays(VideoCodec, AudioCodec) || !_playableContainers.Contains(Path.GetExtension(SourceFilePath).ToLower())));
            }
        }

        /// <summary>
        /// ffprobe's codec names, e.g. "h264" and "aac"; null when there is no such stream.
        /// </summary>
        public string VideoCodec { get; private set; }
        public string AudioCodec { get; private set; }
        public string Bitrate { get; private set; }

        /// <summary>
        /// In seconds.
        /// </summary>
        public double Duration { get; private set; }
        public int FrameWidth { get; private set; }
        public int FrameHeight { get; private set; }

        /// <summary>
        /// A new Bitmap of the thumbnail file, null when there is none. Read through a memory
        /// stream, since a Bitmap made from a path keeps the file locked.
        /// </summary>
        public Bitmap ThumbnailImage
        {
            get
            {
                if (_thumbnailPath == null || !File.Exists(_thumbnailPath))
                    return null;
                return new Bitmap(new MemoryStream(File.ReadAllBytes(_thumbnailPath)));
            }
        }

        public bool IsYoutubeVideo { get; }
        public bool CanLoadYoutubeVideo { get; private set; }

        /// <summary>
        /// The asset's address: for a YouTube link, after Init, the playable stream's.
        /// </summary>
        public string WebUrl { get; private set; }
    }
}
