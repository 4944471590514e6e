/*
 * Exercises MainViewModel's tab handling and MediaPlayer's playlist order. Creating the basic
 * playlist twice leaves one tab, that tab cannot be closed, and the selected tab's tracks become
 * MainViewModel.Tracks. Checked tracks move to the tab whose move command runs, and that tab
 * becomes selected. The player looks items up by network path and continues from the playing
 * item's place in a reordered list.
 */
using SollaVo.Player;
using SollaVo.ViewModels;
using System.Linq;
using Xunit;

// MediaPlayer, ConversionManager and the asset web service are single shared instances.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SollaVo.Tests
{
    public class PlaylistTests
    {
        [Fact]
        public void TabsAreAddedClosedAndSelected()
        {
            var main = new MainViewModel();
            main.CreateBasicPlaylist();
            // A second call adds no further tab.
            main.CreateBasicPlaylist();
            var first = Assert.Single(main.PlaylistCollection.Playlists);
            Assert.Equal("Current Playlist", first.TabName);
            // The only tab cannot be closed.
            Assert.False(main.CloseTabCommand.CanExecute(first));

            main.AddTabCommand.Execute(null);
            main.AddTabCommand.Execute(null);
            var second = main.PlaylistCollection.Playlists[1];
            var third = main.PlaylistCollection.Playlists[2];
            main.CloseTabCommand.Execute(third);
            Assert.Equal(new[] { first, second }, main.PlaylistCollection.Playlists);

            main.SelectedPlaylist = second;
            Assert.Same(second.Tracks, main.Tracks);
            // AvailablePlaylists lists the tabs other than the selected one.
            Assert.Equal(new[] { first }, main.AvailablePlaylists);
        }

        [Fact]
        public void CheckedTracksMoveToTheChosenTab()
        {
            var main = new MainViewModel();
            main.CreateBasicPlaylist();
            main.AddTabCommand.Execute(null);
            var source = main.PlaylistCollection.Playlists[0];
            var target = main.PlaylistCollection.Playlists[1];
            var tracks = new[] { "a.mp4", "b.mp4", "c.mp4" }.Select(f => new TrackViewModel(source, "/videos/" + f)).ToList();
            tracks.ForEach(source.Tracks.Add);
            // Only a and c are checked, so b stays in the source tab.
            tracks[0].IsSelected = tracks[2].IsSelected = true;

            // The command runs on the target tab and pulls the checked tracks from the other tab.
            target.MoveItemsToPlaylistCommand.Execute(null);

            Assert.Equal(new[] { tracks[1] }, source.Tracks);
            Assert.Equal(new[] { tracks[0], tracks[2] }, target.Tracks);
            Assert.Same(target, main.SelectedPlaylist);
        }

        [Fact]
        public void PlayerFollowsThePlayingItemByPathAndWrapsToTheFirst()
        {
            var items = new[] { "a.mp4", "b.mp4", "c.mp4" }.Select(f => new TrackViewModel(null, "/videos/" + f).ToPlaylistItem()).ToList();
            var playlist = new Playlist(items.ToList());
            // GetIndex accepts either a network path or an item, and an unknown path gives -1.
            Assert.Equal(1, playlist.GetIndex(items[1].NetworkPath));
            Assert.Equal(2, playlist.GetIndex(items[2]));
            Assert.Equal(-1, playlist.GetIndex("http://elsewhere/x.mkv"));

            // The playing item (the first) is found at the end of the reordered list, so the
            // next one wraps to the new list's first item.
            var player = MediaPlayer.Instance;
            player.UpdatePlayList(playlist);
            player.UpdatePlayList(new Playlist(new[] { items[1], items[2], items[0] }.ToList()));
            // The playing item sits at index 2, the last of three, so the next index passes the
            // end and wraps to index 0, which holds items[1].
            player.SetNextItemToPlay();
            Assert.Same(items[1], player.GetNextItemToPlay());
        }
    }
}
