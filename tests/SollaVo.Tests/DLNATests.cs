/*
 * Loads a DLNADevice from FakeRenderer's description over loopback HTTP and checks the SOAP
 * actions it sends. These cover the escaped media URI and its metadata, Play on the AVTransport
 * path, Seek as an h:mm:ss target and SetVolume on the rendering-control path. Status updates come
 * from polling position and transport info. The second test shows OnFinishedPlaying is raised when
 * the renderer stops by itself, but not after the device's own Stop. The last test reads a
 * description and SSDP replies with no network.
 */
using SollaVo.DLNA;
using SollaVo.ViewModels;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace SollaVo.Tests
{
    public class DLNATests
    {
        /// <summary>
        /// Checks every 100 ms for up to 50 tries, about 5 seconds, then asserts once more so that
        /// a late true still passes.
        /// </summary>
        static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 50 && !condition(); i++)
                await Task.Delay(100);
            Assert.True(condition());
        }

        [Fact]
        public async Task PlaysFollowsSeeksAndSetsVolume()
        {
            using var renderer = new FakeRenderer();
            var device = await DLNADevice.LoadAsync(new Uri(renderer.Url + "desc.xml"));
            // The space, '&' and 'ö' in the name have to be escaped in the URI and in the XML
            // metadata.
            var item = new TrackViewModel(null, "/tmp/x/clip & cö.mp4").ToPlaylistItem();

            // The renderer gets the address escaped; the status keeps it as the track has it.
            var status = await device.LoadMedia(item, 0);
            var set = renderer.Last("SetAVTransportURI");
            // Only the space and the UTF-8 bytes of ö are percent-encoded in what the renderer
            // gets, and '&' stays as it is.
            var escaped = item.NetworkPath.Replace(" ", "%20").Replace("ö", "%C3%B6");
            Assert.Equal(escaped, (string)set.Element("CurrentURI"));
            // The metadata travels as an XML string inside the action, so it is parsed again here.
            var res = XElement.Parse((string)set.Element("CurrentURIMetaData")).Descendants();
            Assert.Contains(res, e => e.Name.LocalName == "title" && e.Value == "clip & cö");
            Assert.Contains(res, e => (string)e.Attribute("protocolInfo") == "http-get:*:video/mp4:*" && e.Value == escaped);
            // Actions[0] is SetAVTransportURI and Actions[1] is Play. Play goes to "/av", the
            // relative "av" control URL resolved against the description's address.
            Assert.Equal("/av", renderer.Actions[1].Path);
            Assert.Equal("Play", renderer.Actions[1].Action.Name.LocalName);
            Assert.Equal(item.NetworkPath, status.Media.ContentId);

            renderer.RelTime = "0:00:07.5";
            // Polling has to turn RelTime "0:00:07.5" into 7.5 and the renderer's fixed
            // TrackDuration "0:01:00" into 60.
            await Until(() => status.CurrentTime == 7.5 && status.Media.Duration == 60);

            // 3725.4 s is 1 h 2 min 5.4 s, and the target drops the fraction, giving "1:02:05".
            await device.Seek(3725.4);
            Assert.Equal("1:02:05", (string)renderer.Last("Seek").Element("Target"));
            Assert.Equal(0.4f, (await device.SetVolume(0.4f)).Volume);
            // A volume of 0.4 goes out as DesiredVolume 40, sent to "/rc".
            Assert.Equal(("/rc", "40"), (renderer.Actions[^1].Path, (string)renderer.Last("SetVolume").Element("DesiredVolume")));
            device.Disconnect();
        }

        [Fact]
        public async Task OnlyTheRendererStoppingByItselfFinishes()
        {
            using var renderer = new FakeRenderer();
            var device = await DLNADevice.LoadAsync(new Uri(renderer.Url + "desc.xml"));
            var finished = 0;
            device.OnFinishedPlaying += (s, e) => finished++;
            var item = new TrackViewModel(null, "/tmp/x/clip.mp4").ToPlaylistItem();

            await device.LoadMedia(item, 0);
            // Waits until the device has started polling the transport state before the renderer
            // switches to STOPPED.
            await Until(() => renderer.Count("GetTransportInfo") > 0);
            renderer.State = "STOPPED";
            await Until(() => finished == 1);

            await device.LoadMedia(item, 0);
            var polls = renderer.Count("GetTransportInfo");
            // Waits for a poll after the second load. Stop also leaves the renderer STOPPED, yet
            // finished must stay at 1.
            await Until(() => renderer.Count("GetTransportInfo") > polls);
            await device.Stop();
            // 2.5 seconds leaves room for more polls that see STOPPED.
            await Task.Delay(2500);
            Assert.Equal(1, finished);
            device.Disconnect();
        }

        [Fact]
        public void DescriptionAndSsdpAnswerAreRead()
        {
            // URLBase makes the relative "av" resolve to .../base/av, while the absolute "/rc"
            // resolves to the host root.
            var description = XDocument.Parse(FakeRenderer.Description.Replace("<device>", "<URLBase>http://127.0.0.1:9/base/</URLBase><device>"));
            var device = new DLNADevice(new Uri("http://127.0.0.1:5/d.xml"), description);
            // "Den &amp; TV" comes back unescaped, and the address is taken from the description
            // URL's host.
            Assert.Equal(("Den & TV", "R1", "Acme", "127.0.0.1"), (device.FriendlyName, device.Model, device.Manufacturer, device.Address));
            Assert.Equal("http://127.0.0.1:9/base/av", device.AVTransportUrl.ToString());
            Assert.Equal("http://127.0.0.1:9/rc", device.RenderingControlUrl.ToString());
            // A description with no AVTransport service makes the constructor throw
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new DLNADevice(device.AVTransportUrl, XDocument.Parse(FakeRenderer.Description.Replace("AVTransport", "X"))));

            // The Location header of an SSDP response gives the description URL, and a response
            // without one gives null.
            Assert.Equal(new Uri("http://127.0.0.1:49152/d.xml"), DLNADevice.ReadLocation("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nLocation: http://127.0.0.1:49152/d.xml\r\nST: urn:schemas-upnp-org:device:MediaRenderer:1\r\n\r\n"));
            Assert.Null(DLNADevice.ReadLocation("HTTP/1.1 200 OK\r\nST: upnp:rootdevice\r\n\r\n"));
        }
    }
}
