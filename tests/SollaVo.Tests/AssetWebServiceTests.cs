/*
 * Starts the shared asset web service and fetches assets from it over loopback HTTP. One test
 * serves a temp file whole, by byte range and as a 404, and checks the MIME type and the asset's
 * byte counter. The other serves a forced conversion whose ffmpeg source is a named pipe, so the
 * response can be seen to wait until the pipe is written. Each test calls Start and pairs it with
 * Stop in a finally block.
 */
using SollaVo.Utilities;
using SollaVo.ViewModels;
using SollaVo.WebService;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xunit;
using static SollaVo.Tests.AssetTests;

namespace SollaVo.Tests
{
    public class AssetWebServiceTests
    {
        [Fact]
        public async Task ServesTrackFileWithRangesAndCountsBytes()
        {
            // The space and '#' in the name have to survive the trip through track.NetworkPath and
            // the request URL for the file to be found.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + " a#1.mp4");
            var bytes = new byte[200000];
            // The seeded Random gives the same content on every run, and the 200000-byte length
            // appears as the total in the Content-Range header.
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            var track = new TrackViewModel(null, path);
            var asset = AssetHelper.GetAsset(track.NetworkPath);
            // Only the path of the network address is kept, and the request goes to loopback on
            // the service port.
            var url = "http://127.0.0.1:" + NetworkHelper.Port + new Uri(track.NetworkPath).AbsolutePath;
            AssetWebService.Instance.Start();
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var whole = await http.GetAsync(url);
                Assert.Equal(bytes, await whole.Content.ReadAsByteArrayAsync());
                Assert.Equal("video/mp4", whole.Content.Headers.ContentType.MediaType);

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // RangeHeaderValue(10, 19) asks for bytes 10 through 19 inclusive, which is 10
                // bytes, so the expected slice is bytes[10..20] with an exclusive end.
                request.Headers.Range = new RangeHeaderValue(10, 19);
                var part = await http.SendAsync(request);
                Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
                Assert.Equal("bytes 10-19/200000", part.Content.Headers.ContentRange.ToString());
                Assert.Equal(bytes[10..20], await part.Content.ReadAsByteArrayAsync());

                // Appending "x" names a path the service has no asset for, so a 404 is expected.
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url + "x")).StatusCode);
                // StreamedData counts bytes sent for this asset: the whole file plus the range
                // gives 200000 + 10 = 200010, and the 404 adds nothing.
                Assert.Equal(bytes.Length + 10, asset.StreamedData);
            }
            finally
            {
                AssetWebService.Instance.Stop();
                File.Delete(path);
            }
        }

        [Fact]
        public async Task ServesAConversionAsFfmpegWritesIt()
        {
            // ffmpeg reads its source from a pipe, so the conversion runs until the test feeds it.
            var source = File.ReadAllBytes(Make("c.ts", Clip + "-c:v mpeg2video -c:a mp2"));
            // A fresh name under the temp directory becomes a FIFO, and the returned value is used
            // as its path from here on.
            var pipe = Run("mkfifo", "", Path.GetTempPath() + Guid.NewGuid());
            // The key is an address under the assets API, and only its path is requested below.
            var key = NetworkHelper.GetAssetsApiAddress() + "/" + Guid.NewGuid() + "/c.mkv";
            var asset = AssetHelper.CreateAsset(key, pipe);
            asset.ForceConversion = true;
            asset.ConnectedDevice = new TranscodingDevice();
            AssetWebService.Instance.Start();
            try
            {
                // The forced conversion for a transcoding device starts here, before any request
                // is made.
                Assert.True(AssetHelper.ConvertIfNecessary(asset));
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                // This call is not awaited, so the request is left pending while the pipe is still
                // empty.
                var response = http.GetAsync("http://127.0.0.1:" + NetworkHelper.Port + new Uri(key).AbsolutePath);
                await Task.Delay(500);
                // Half a second with nothing written to the pipe must leave the response
                // unfinished, which shows the service waits on the conversion.
                Assert.False(response.IsCompleted);
                // Opening a FIFO for writing blocks until ffmpeg has it open for reading, and
                // closing the writer at the end of the using gives ffmpeg its end of input.
                using (var writer = new FileStream(pipe, FileMode.Open, FileAccess.Write))
                    writer.Write(source);

                var body = await (await response).Content.ReadAsByteArrayAsync();
                // By the time the whole body has been read, the conversion has ended.
                Assert.False(ConversionManager.Instance.IsConverting);
                Assert.Equal("video/x-matroska", (await response).Content.Headers.ContentType.MediaType);
                // The body matches the converted file byte for byte, so what was served is the
                // conversion's output and not the source.
                Assert.Equal(File.ReadAllBytes(asset.ConvertedFilePath), body);
                Assert.True(body.Length > 1000);
            }
            finally
            {
                AssetWebService.Instance.Stop();
            }
        }
    }
}
