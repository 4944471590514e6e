/*
 * Drives ChromecastDevice against a FakeCastReceiver on loopback. The tests check the JSON
 * messages it sends, their order and target, and that the MediaStatus it returns follows pushes
 * and polls from the receiver. They also check that controls carry the receiver's media session id
 * and that a FINISHED idle status raises OnFinishedPlaying. A third test builds an mDNS answer by
 * hand and checks that CastLocator.ReadAnswer takes the name, model, address and port from its
 * TXT, SRV and A records. Until polls a condition every 20 ms and fails after 5 seconds.
 */
using GoogleCast;
using GoogleCast.Models.Media;
using SollaVo.Chromecast;
using SollaVo.Player;
using SollaVo.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SollaVo.Tests
{
    public class ChromecastTests
    {
        static void Until(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// No file is created at this path, because the tests only use the item's addresses and
        /// type.
        /// </summary>
        static PlaylistItem Item(string name) => new TrackViewModel(null, "/tmp/x/" + name).ToPlaylistItem();

        [Fact]
        public async Task LoadSendsTheTrackAndItsStatusFollowsTheReceiver()
        {
            using var rx = new FakeCastReceiver();
            var device = new ChromecastDevice("TV", "127.0.0.1", rx.Port, "Chromecast");
            var item = Item("clip.mp4");
            var status = await device.LoadMedia(item, 12);

            Assert.Equal(item.NetworkPath, status.Media.ContentId);
            // The second CONNECT goes to the transport id that the LAUNCH answer returned, and
            // rx.Got[2]["to"] checks it below.
            Assert.Equal(new[] { "CONNECT", "LAUNCH", "CONNECT", "LOAD" }, rx.Got.Take(4).Select(m => (string)m["type"]));
            var load = rx.Last("LOAD");
            // The expected values are the launch app id, "web-5" as the target of both the second
            // connect and the load, and the start time 12 sent as currentTime.
            Assert.Equal(("CC1AD845", "web-5", "web-5", item.NetworkPath, "video/mp4", 12.0),
                ((string)rx.Last("LAUNCH")["appId"], (string)rx.Got[2]["to"], (string)load["to"], (string)load["media"]["contentId"], (string)load["media"]["contentType"], (double)load["currentTime"]));

            // Time is changed and a MEDIA_STATUS is pushed unasked, and status has to pick up 42
            // from it.
            rx.Time = 42;
            rx.Push();
            Until(() => status.CurrentTime == 42);
            // No push: the device asks for the status itself.
            rx.Time = 50;
            Until(() => status.CurrentTime == 50);

            // After ResetDevice, loading again sends a second LAUNCH instead of reusing the app
            // from the first load.
            device.ResetDevice();
            await device.LoadMedia(item, 0);
            Assert.Equal(2, rx.Got.Count(m => (string)m["type"] == "LAUNCH"));
        }

        [Fact]
        public async Task ControlsCarryTheSessionAndTheEndIsReported()
        {
            using var rx = new FakeCastReceiver();
            var device = new ChromecastDevice("TV", "127.0.0.1", rx.Port, "Chromecast");
            var picture = Item("a.jpg");
            picture.ImageWidth = 640;
            picture.ImageHeight = 480;
            // The picture's width and height are expected in the queued image metadata below.
            var status = await device.QueueLoadMedia(RepeatMode.RepeatAll, new Playlist(new() { picture, Item("b.mp4") }));
            await device.Pause();
            await device.Seek(30);
            var volume = await device.SetVolume(0.25f);
            var finished = 0;
            device.OnFinishedPlaying += (s, e) => finished++;
            // An IDLE push with idleReason FINISHED must raise OnFinishedPlaying exactly once.
            rx.Push("IDLE", "FINISHED");
            // The ping comes from receiver-0 on the heartbeat namespace, and the device has to
            // answer it with PONG.
            rx.Send("urn:x-cast:com.google.cast.tp.heartbeat", new { type = "PING" }, "receiver-0");
            Until(() => finished == 1 && rx.Got.Any(m => (string)m["type"] == "PONG"));
            device.Disconnect();
            // Disconnect must send CLOSE.
            Until(() => rx.Got.Any(m => (string)m["type"] == "CLOSE"));

            var queue = rx.Last("QUEUE_LOAD");
            var photo = queue["items"][0]["media"];
            // The expected values are REPEAT_ALL, two items, the jpg sent as image/jpeg with
            // metadata type 4 and a size of 640×480, and no metadata for the video item.
            Assert.Equal(("REPEAT_ALL", 2, picture.NetworkPath, "image/jpeg", 4, 640, 480, false),
                ((string)queue["repeatMode"], queue["items"].Count(), (string)photo["contentId"], (string)photo["contentType"], (int)photo["metadata"]["metadataType"], (int)photo["metadata"]["width"], (int)photo["metadata"]["height"], queue["items"][1]["media"]["metadata"] != null));
            // 7 is the mediaSessionId in every status the receiver pushes, so PAUSE and SEEK have
            // to reuse it. After the seek status.CurrentTime is 30, and the last push left the
            // state IDLE.
            Assert.Equal((7, 7, 30.0, 0.25f, 30.0, "IDLE"),
                ((int)rx.Last("PAUSE")["mediaSessionId"], (int)rx.Last("SEEK")["mediaSessionId"], (double)rx.Last("SEEK")["currentTime"], volume.Volume, status.CurrentTime, status.PlayerState));
            Assert.Equal(0.25, (double)rx.Last("SET_VOLUME")["volume"]["level"]);
        }

        [Fact]
        public void MdnsAnswerGivesNameModelAddressAndPort()
        {
            // This is a 12-byte DNS header with flags 0x8400 (a response) and an answer count of
            // 3, with no question, authority or additional records.
            var packet = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 3, 0, 0, 0, 0 };
            // Encodes a DNS name as length-prefixed labels ended by a zero byte, for example
            // "cc","local" becomes 2 c c 5 l o c a l 0.
            byte[] Name(params string[] labels) => labels.SelectMany(l => new[] { (byte)l.Length }.Concat(Encoding.UTF8.GetBytes(l))).Append((byte)0).ToArray();
            // Appends one record: the name, the type (high byte 0), class 0x8001, TTL 120 and a
            // one-byte data length, then the data. The high length byte is 0, so data is capped at
            // 255 bytes.
            void Record(byte[] name, byte type, byte[] data) => packet.AddRange(name.Concat(new byte[] { 0, type, 0x80, 1, 0, 0, 0, 120, 0, (byte)data.Length }).Concat(data));
            // This TXT record (type 16) reuses the label encoding for its key=value strings, with
            // the final zero byte dropped.
            Record(Name("Chromecast-1", "_googlecast", "_tcp", "local"), 16, Name("id=1", "md=Chromecast Ultra", "fn=Living Room")[..^1]);
            // The SRV record names the service by a pointer to the TXT record's name.
            Record(new byte[] { 0xC0, 12 }, 33, new byte[] { 0, 0, 0, 0, 0x1F, 0x49 }.Concat(Name("cc", "local")).ToArray());
            Record(Name("cc", "local"), 1, new byte[] { 127, 0, 0, 9 });

            var found = CastLocator.ReadAnswer(packet.ToArray(), IPAddress.Loopback);
            Assert.Equal(("Living Room", "Chromecast Ultra", "127.0.0.9", 8009), (found.FriendlyName, found.Model, found.Address, found.Port));
        }
    }
}
