/*
 * Saves playlist tabs to an XML file in a new temp folder and loads them into a fresh
 * MainViewModel. It checks tab ids and names, the selected tab, and each track's file path,
 * network path and position. It also checks that the restored model starts clean and becomes dirty
 * on a change.
 */
using SollaVo.ViewModels;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SollaVo.Tests
{
    public class PlaylistKeepingTests
    {
        [Fact]
        public void SavedTabsAreRestoredCleanWithTheirTracks()
        {
            // A new GUID folder keeps runs apart, and it is deleted right after loading.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "playlists.xml");
            var main = new MainViewModel { PlaylistFilePath = path };
            main.CreateBasicPlaylist();
            main.AddTabCommand.Execute(null);
            var tab = main.PlaylistCollection.Playlists[1];
            tab.TabName = "Films";
            tab.Tracks.Add(new TrackViewModel(tab, "/videos/a.mp4") { CurrentTime = 42.5 });
            // This track has no file path, only a network address.
            tab.Tracks.Add(new TrackViewModel(tab, null, "http://127.0.0.1:1/b.mp4"));
            main.PlaylistCollection.Save();

            var restored = new MainViewModel { PlaylistFilePath = path };
            restored.PlaylistCollection.Load();
            Directory.Delete(Path.GetDirectoryName(path), true);

            var tabs = restored.PlaylistCollection.Playlists;
            Assert.Equal(main.PlaylistCollection.Playlists.Select(p => p.Id + p.TabName), tabs.Select(p => p.Id + p.TabName));
            Assert.Same(tabs[0], restored.SelectedPlaylist);
            var tracks = tabs[1].Tracks;
            Assert.Equal(new[] { "/videos/a.mp4", null }, tracks.Select(t => t.FilePath));
            // The local track's network path ends in .mkv even though the file is .mp4.
            Assert.EndsWith("/a.mkv", tracks[0].NetworkPath);
            Assert.Equal("http://127.0.0.1:1/b.mp4", tracks[1].NetworkPath);
            // The position 42.5 is kept, and the network-only track comes back at 0.
            Assert.Equal(new[] { 42.5, 0 }, tracks.Select(t => t.CurrentTime));

            // Loading does not count as a change, but removing a track does.
            Assert.False(restored.IsDirty);
            tracks.RemoveAt(1);
            Assert.True(restored.IsDirty);
        }
    }
}
