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

namespace SollaVo.Tests
{
    public class AssetWebServiceTests
    {
        [Fact]
        public async Task ServesTrackFileWithRangesAndCountsBytes()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + " a#1.mp4");
            var bytes = new byte[200000];
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            var track = new TrackViewModel(null, path);
            var asset = AssetHelper.GetAsset(track.NetworkPath);
            var url = "http://127.0.0.1:" + NetworkHelper.Port + new Uri(track.NetworkPath).AbsolutePath;
            AssetWebService.Instance.Start();
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                var whole = await http.GetAsync(url);
                Assert.Equal(bytes, await whole.Content.ReadAsByteArrayAsync());
                Assert.Equal("video/mp4", whole.Content.Headers.ContentType.MediaType);

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Range = new RangeHeaderValue(10, 19);
                var part = await http.SendAsync(request);
                Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
                Assert.Equal("bytes 10-19/200000", part.Content.Headers.ContentRange.ToString());
                Assert.Equal(bytes[10..20], await part.Content.ReadAsByteArrayAsync());

                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url + "x")).StatusCode);
                Assert.Equal(bytes.Length + 10, asset.StreamedData);
            }
            finally
            {
                AssetWebService.Instance.Stop();
                File.Delete(path);
            }
        }
    }
}
