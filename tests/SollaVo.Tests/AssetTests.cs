/*
 * Tests of the asset layer built on AssetHelper. Most tests make real media with ffmpeg, register
 * it under a fresh key, and then check probing, conversion decisions, file-watch events, key moves
 * and YouTube handling without a network. Run, Make, Key and Probe are shared helpers. Each test
 * creates its own keys and files, so tests don't share asset entries.
 */
using SollaVo.Utilities;
using SollaVo.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace SollaVo.Tests
{
    public class AssetTests
    {
        /// <summary>
        /// A 160x120 test pattern at 10 fps plus a sine tone, both 4 seconds long. The trailing
        /// space lets callers append codec options before the output path.
        /// </summary>
        internal const string Clip = "-f lavfi -i testsrc=s=160x120:r=10:d=4 -f lavfi -i sine=d=4 ";
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        internal static string Run(string program, string args, string path)
        {
            // The path goes last and quoted, so ffmpeg takes it as the output file. Waiting for
            // exit means the file is complete before the path is returned.
            Process.Start(program, $"{args} \"{path}\"").WaitForExit();
            return path;
        }

        // Media made by ffmpeg in a new temp folder.
        internal static string Make(string name, string args)
        {
            // A Guid folder per clip lets tests reuse short names like a.mp4 without overwriting
            // each other.
            var dir = Directory.CreateDirectory(Path.GetTempPath() + Guid.NewGuid()).FullName;
            return Run("ffmpeg", "-nostdin -v error " + args, Path.Combine(dir, name));
        }

        /// <summary>
        /// A new Guid per call keeps each key unique, so every call registers a separate asset.
        /// </summary>
        internal static string Key() => "http://127.0.0.1/" + Guid.NewGuid();

        internal static async Task<IAsset> Probe(string file)
        {
            var key = Key();
            AssetHelper.CreateAsset(key, file);
            return await AssetHelper.GetVideoInfoAsync(key);
        }

        [Fact]
        public async Task VideoIsProbedOnce()
        {
            var key = Key();
            var asset = AssetHelper.CreateAsset(key, Make("a.mp4", Clip + "-c:v libx264 -c:a aac"));
            int inits = 0;
            asset.OnInitialized += (s, e) => inits++;
            // The first lookup is still running when the second starts. The same object and a
            // single OnInitialized show that the file was probed once.
            var first = AssetHelper.GetVideoInfoAsync(key);
            var video = (VideoAsset)await AssetHelper.GetVideoInfoAsync(key);
            Assert.Same(video, await first);
            // Once probing is done, a later lookup returns an already completed task.
            Assert.True(AssetHelper.GetVideoInfoAsync(key).IsCompleted);
            Assert.Equal(1, inits);
            Assert.Equal(("h264", "aac", 160, 120), (video.VideoCodec, video.AudioCodec, video.FrameWidth, video.FrameHeight));
            // The precision of 1 accepts a probed duration that rounds to 4.0.
            Assert.Equal(4, video.Duration, 1);
            // For example, "350 kbps" or "1.2 Mbps".
            Assert.Matches(@"^\d+(\.\d)? [kM]bps$", video.Bitrate);
        }

        [Fact]
        public async Task OtherContainersAreConvertedAndWebLinksNever()
        {
            var avi = await Probe(Make("h.avi", Clip + "-c:v libx264 -c:a libmp3lame"));
            var mkv = await Probe(Make("h.mkv", Clip + "-c:v libx264 -c:a libmp3lame"));
            var link = AssetHelper.CreateAsset(Key() + "/v.avi", null);
            avi.ConnectedDevice = mkv.ConnectedDevice = link.ConnectedDevice = new TranscodingDevice();
            link.ForceConversion = true;
            // Only the local AVI needs conversion; the web link doesn't, even with ForceConversion
            // set.
            Assert.Equal((true, false, false), (avi.NeedsConversion, mkv.NeedsConversion, link.NeedsConversion));
        }

        [Fact]
        public async Task PictureGetsItsSize()
        {
            var image = (ImageAsset)await Probe(Make("p.png", "-f lavfi -i testsrc=s=320x240 -frames:v 1"));
            Assert.Equal((320, 240), (image.Width, image.Height));
        }

        [Fact]
        public async Task RenamedAndDeletedFilesRaiseEvents()
        {
            var file = Make("r.mp4", Clip + "-t 1");
            var asset = AssetHelper.CreateAsset(Key(), file);
            var renamed = new TaskCompletionSource<string>();
            var deleted = new TaskCompletionSource();
            asset.OnRenamed += (s, e) => renamed.TrySetResult(((IAsset)s).SourceFilePath);
            asset.OnDeleted += (s, e) => deleted.TrySetResult();
            await asset.Init();

            // The move raises the rename event with the new path. WaitAsync turns a missing event
            // into a failure after 10 seconds instead of a hang.
            File.Move(file, file + ".mkv");
            Assert.Equal(file + ".mkv", await renamed.Task.WaitAsync(Wait));
            File.Delete(file + ".mkv");
            await deleted.Task.WaitAsync(Wait);
        }

        [Fact]
        public void AssetsMoveToNewKeys()
        {
            var item = new TrackViewModel(null, "/videos/a.mp4").ToPlaylistItem();
            var oldKey = item.NetworkPath;
            var asset = AssetHelper.GetAsset(oldKey);
            // Generating a network path moves the asset: it is gone from the old key and found
            // under the new one.
            var newKey = AssetHelper.GenerateNetworkPath(item);
            Assert.Null(AssetHelper.GetAsset(oldKey));
            Assert.Same(asset, AssetHelper.GetAsset(newKey));
            var dlna = Key();
            AssetHelper.AddDLNAPath(dlna, (VideoAsset)asset);
            Assert.Same(asset, AssetHelper.GetAsset(dlna));

            var other = AssetHelper.CreateAsset(Key(), "/videos/b.mp4");
            other.IsPlaying = true;
            // Marking one asset as playing clears IsPlaying on the others.
            AssetHelper.SetVideoPlaying(asset);
            Assert.True(asset.IsPlaying);
            Assert.False(other.IsPlaying);
        }

        [Fact]
        public async Task YoutubeOfflineEndsUnloadable()
        {
            var video = (VideoAsset)AssetHelper.CreateAsset("https://youtu.be/aqz-KE-bpKQ", null);
            Assert.True(video.IsYoutubeVideo);

            // Offline whatever the network: only a closed loopback port is reached.
            var proxy = HttpClient.DefaultProxy;
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9", true);
            try { await video.Init().WaitAsync(Wait); }
            finally { HttpClient.DefaultProxy = proxy; }
            // Init still finishes and marks the video initialized, but reports that it can't be
            // loaded.
            Assert.True(video.IsInitialized);
            Assert.False(video.CanLoadYoutubeVideo);
        }
    }
}
