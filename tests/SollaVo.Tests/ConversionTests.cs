/*
 * Tests the shared ConversionManager through AssetHelper. Probing shows that a device with
 * transcoding enabled needs an mpeg4/mp2 AVI converted but not an H.264/AAC MP4 unless conversion
 * is forced. Converting from a start time is expected to give a file with H.264 video and AAC
 * audio and a shortened duration. The second test checks that StopConversion and
 * KillAllFFMpegProcesses each end the conversion's ffmpeg while another ffmpeg keeps running.
 * CommandLine reads process arguments from /proc, so these tests depend on Linux.
 */
using SollaVo.Properties;
using SollaVo.Utilities;
using SollaVo.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static SollaVo.Tests.AssetTests;

namespace SollaVo.Tests
{
    public class ConversionTests
    {
        static ConversionManager Manager => ConversionManager.Instance;

        /// <summary>
        /// /proc/&lt;pid&gt;/cmdline holds the arguments separated by NUL bytes, hence the \0 in
        /// the expected string below. A process that is gone by the time its file is read yields ""
        /// instead of throwing.
        /// </summary>
        static string CommandLine(Process p)
        {
            try { return File.ReadAllText($"/proc/{p.Id}/cmdline"); } catch { return ""; }
        }

        [Fact]
        public async Task WhatTheDeviceCantPlayIsConvertedFromStartTime()
        {
            var playable = (VideoAsset)await Probe(Make("g.mp4", Clip + "-c:v libx264 -c:a aac"));
            var other = (VideoAsset)await Probe(Make("b.avi", Clip + "-c:v mpeg4 -c:a mp2"));
            // With no connected device, even the AVI needs no conversion.
            Assert.False(other.NeedsConversion);
            playable.ConnectedDevice = other.ConnectedDevice = new TranscodingDevice();
            Assert.False(playable.NeedsConversion);
            Assert.True(other.NeedsConversion);
            playable.ForceConversion = true;
            Assert.True(playable.NeedsConversion);

            // The conversion skips the first 2 seconds, and the duration range checked below
            // depends on that.
            other.StartTime = 2;
            Assert.True(AssetHelper.ConvertIfNecessary(other));
            // Waits up to 200 × 100 ms, about 20 seconds, for the manager to finish.
            for (int i = 0; i < 200 && Manager.IsConverting; i++)
                await Task.Delay(100);
            var output = other.ConvertedFilePath;
            Assert.Equal(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, File.ReadAllBytes(output)[..4]);
            var converted = (VideoAsset)await Probe(output);
            Assert.Equal(("h264", "aac"), (converted.VideoCodec, converted.AudioCodec));
            Assert.InRange(converted.Duration, 1.5, 2.5);
        }

        [Fact]
        public async Task StopAndKillEndOnlyTheConversions()
        {
            // ffmpeg waits on a pipe nobody writes to.
            var pipe = Run("mkfifo", "", Path.GetTempPath() + Guid.NewGuid());
            // This ffmpeg is not started by the manager and waits on the same pipe. It must
            // outlive both ways of ending the conversion.
            var foreign = Process.Start("ffmpeg", $"-nostdin -v quiet -i \"{pipe}\" -f null -");
            var asset = AssetHelper.CreateAsset(Key(), pipe);
            asset.ForceConversion = true;
            asset.ConnectedDevice = new TranscodingDevice();
            var user = Settings.Default.UserData;
            // The shared user settings are saved here and restored in finally, because the test
            // changes them.
            var (speed, quality) = (user.TranscodingSpeed, user.TranscodingQuality);
            (user.TranscodingSpeed, user.TranscodingQuality) = (TranscodingSpeed.veryfast, TranscodingQuality.best);
            try
            {
                foreach (Action end in new Action[] { Manager.StopConversion, Manager.KillAllFFMpegProcesses })
                {
                    Assert.True(AssetHelper.ConvertIfNecessary(asset));
                    Assert.True(Manager.IsConverting);
                    // Single fails unless exactly one ffmpeg has the converted file path in its
                    // arguments, which picks out the manager's process and not the other one.
                    var p = Process.GetProcessesByName("ffmpeg").Single(c => CommandLine(c).Contains(asset.ConvertedFilePath));
                    // veryfast appears as -preset veryfast and best as -crf 17, followed by the
                    // fixed pixel format, audio codec and -sn.
                    Assert.Contains("-preset\0veryfast\0-crf\017\0-pix_fmt\0yuv420p\0-c:a\0aac\0-sn\0", CommandLine(p));
                    // The first pass ends the conversion with StopConversion and the second with
                    // KillAllFFMpegProcesses.
                    end();
                    Assert.True(p.WaitForExit(5000));
                    Assert.False(Manager.IsConverting);
                }
                // A short wait gives any kill that reaches too far time to land before the other
                // process is checked.
                await Task.Delay(200);
                Assert.False(foreign.HasExited);
            }
            finally
            {
                (user.TranscodingSpeed, user.TranscodingQuality) = (speed, quality);
                foreign.Kill();
            }
        }
    }
}
