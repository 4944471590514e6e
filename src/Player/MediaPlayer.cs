/*
 * Plays a playlist on one connected cast device. LoadMedia and its overloads prepare each item's
 * asset (conversion, YouTube address), send it to the device and raise events on the UI
 * dispatcher. The player tracks the current index, a stored next item and a few status flags.
 * CheckPlaylistTask starts a background loop that polls every 2 seconds for a position that stops
 * moving and reloads the item where it stalled. When the device reports that it finished, the
 * stored next item is played, with a 20-second stopwatch window against repeats. Shutdown sets a
 * flag that ends the loop, stops playback, waits for the loop and disconnects.
 */
using GoogleCast.Models.Media;
using GoogleCast.Models.Receiver;
using log4net;
using SollaVo.Utilities;
using SollaVo.Chromecast;
using SollaVo.Player;
using SollaVo.Properties;
using SollaVo.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace SollaVo.Player
{
    internal class MediaPlayer
    {
        /// <summary>
        /// Times the last PlaySavedNextItem load. While it runs and shows under 20 seconds, further
        /// saved-next plays are refused; SetNextItemToPlay and PlaySavedNextItem stop it once it
        /// passes 20 seconds.
        /// </summary>
        private Stopwatch _playNextItemWatch = new Stopwatch();
        /// <summary>
        /// Position of the current item in _playlist. GetIndex can set it to -1 when the item is
        /// not in the list, and GetCurrentItem then reports no item.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// The background CheckPlaylist loop; null until CheckPlaylistTask first runs.
        /// </summary>
        private Task _checkPlaylistTask;
        private Playlist _playlist;
        /// <summary>
        /// Volatile because the CheckPlaylist loop reads it on a pool thread while Shutdown sets it
        /// from the caller's thread.
        /// </summary>
        private volatile bool _isShuttingDown = false;
        private bool _isPaused;
        /// <summary>
        /// Status returned by the last load; null when nothing is loaded, a load failed, or after
        /// Stop. CheckPlaylist does no stall checks while it is null.
        /// </summary>
        private MediaStatus _loadedMedia;
        /// <summary>
        /// Result of the previous stall check. A stall is acted on only when two checks in a row
        /// find one.
        /// </summary>
        private bool _isStuck;
        /// <summary>
        /// Position recorded at the previous stall check; a stall replay restarts from it.
        /// </summary>
        private double _lastCurrentTime;
        private bool _isLoadFailed;
        private static MediaPlayer _mediaPlayer;
        private double _currentVolume = 0;
        private volatile bool _isQueuingNextTrack;
        private PlaylistItem _nextItemToPlay = null;
        private IConnectedDevice _connectedDevice;
        /// <summary>
        /// Counts stall replays. LoadMediaInternal resets it to 0 when a load returns media, and
        /// CheckPlaylist jumps 15 ahead once it is past 3.
        /// </summary>
        private int _replayAttempt = 0;
        private volatile bool _isCheckingPlaylist = false;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static MediaPlayer Instance
        {
            // Created on first access and shared after that.
            get { return _mediaPlayer ?? (_mediaPlayer = new MediaPlayer()); }
        }

        /// <summary>
        /// Raised on the UI thread after a load returns media, carrying the loaded status.
        /// </summary>
        public event EventHandler<MediaEventArgs> OnPlayedItemChanged;
        /// <summary>
        /// Raised on the UI thread after the device stops; its args carry _loadedMedia, which Stop
        /// has already set to null.
        /// </summary>
        public event EventHandler<MediaEventArgs> OnStopped;
        /// <summary>
        /// Raised before PlayNextItemInPlaylist loads. Its status holds only the upcoming item's
        /// address, as ContentId.
        /// </summary>
        public event EventHandler<MediaEventArgs> OnChangingNextItem;
        /// <summary>
        /// Null when there is no playlist, the playlist is empty or the index is -1.
        /// </summary>
        private PlaylistItem GetCurrentItem()
        {
            if (_playlist == null || _playlist.PlaylistItems.Count == 0 || _currentIndex == -1)
                return null;
            return _playlist.PlaylistItems[_currentIndex];
        }

        /// <summary>
        /// Needs a playlist. An item that is already stored is kept; otherwise the item after the
        /// current one is stored, wrapping to the start.
        /// </summary>
        public void SetNextItemToPlay()
        {
            if (_playNextItemWatch.ElapsedMilliseconds > 20 * 1000)
            {
                _playNextItemWatch.Stop();
            }

            if (_nextItemToPlay != null)
                return;
            // With 3 items and _currentIndex 1 this gives 2; at index 2 it gives 0; with a single
            // item it is always 0. An index of -1 also gives 0.
            int nextIndex = _currentIndex < _playlist.PlaylistItems.Count - 1 && _playlist.PlaylistItems.Count != 1 ? _currentIndex + 1 : 0;
            _nextItemToPlay = _playlist.PlaylistItems[nextIndex];
        }

        /// <summary>
        /// With no current item, a null path is passed to AssetHelper.GetAsset.
        /// </summary>
        private IAsset GetCurrentAsset()
        {
            var playlistItem = GetCurrentItem();
            return AssetHelper.GetAsset(playlistItem?.NetworkPath);
        }

        /// <summary>
        /// An empty list is ignored and the old one kept. Otherwise the current item is located
        /// again by address in the new list (giving -1 if it is gone), and the stall loop is
        /// started if it is not running.
        /// </summary>
        public void UpdatePlayList(Playlist playlist)
        {
            if (playlist.PlaylistItems.Count == 0)
                return;

            // Read before _playlist is replaced, because _currentIndex still refers to the old
            // list.
            var currentPlaylistItem = GetCurrentItem();
            _playlist = playlist;

            if (currentPlaylistItem != null)
                _currentIndex = _playlist.GetIndex(currentPlaylistItem.NetworkPath);

            // A stored next item is chosen again, relative to the position in the new list.
            if (_nextItemToPlay != null)
            {
                _nextItemToPlay = null;
                SetNextItemToPlay();
            }
            CheckPlaylistTask();
        }

        public bool IsCheckingPlaylist => _isCheckingPlaylist;
        
        /// <summary>
        /// Starts the loop on first use. After that it restarts the loop only once the previous
        /// task has ended and no shutdown is under way, so at most one loop runs from here.
        /// </summary>
        public void CheckPlaylistTask()
        {
            if (_checkPlaylistTask == null)
            {
                _isCheckingPlaylist = true;
                _checkPlaylistTask = Task.Run(CheckPlaylist);
            }
            else if ((_checkPlaylistTask.IsCompleted || _checkPlaylistTask.IsCanceled) || _checkPlaylistTask.IsFaulted)
            {
                if (_isShuttingDown)
                    return;
                _isCheckingPlaylist = true;
                // The task has already ended, so this Wait does not block.
                _checkPlaylistTask.Wait();
                _checkPlaylistTask = Task.Run(CheckPlaylist);
            }
        }

        /// <summary>
        /// Returns null when no next item is stored, or when the previous saved-next play was under
        /// 20 seconds ago. For example, a second call 5 s after the first returns null; at 25 s the
        /// watch is stopped first, so the call restarts it and loads the item.
        /// </summary>
        public async Task<MediaStatus> PlaySavedNextItem()
        {
            var elapsedMilliseconds = _playNextItemWatch.ElapsedMilliseconds;
            if (elapsedMilliseconds > 20 * 1000)
            {
                _playNextItemWatch.Stop();
            }
            
            if (_nextItemToPlay == null || (_playNextItemWatch.IsRunning && elapsedMilliseconds < 20 * 1000))
                return null;
            
            _playNextItemWatch.Restart();
            return await LoadMedia(_nextItemToPlay);
        }

        public PlaylistItem GetNextItemToPlay()
        {
            return _nextItemToPlay;
        }

        /// <summary>
        /// Reloads the item at the current index; null without a playlist.
        /// </summary>
        public async Task<MediaStatus> PlayCurrentItemInPlaylist()
        {
            if (_playlist == null)
                return null;
            return await LoadMedia(_playlist.PlaylistItems[_currentIndex]);
        }

        /// <summary>
        /// Steps back one item and wraps from the first to the last: with 4 items, index 0 becomes
        /// 3.
        /// </summary>
        public async Task PlayPreviousItemInPlaylist()
        {
            if (_playlist == null)
                return;
            _currentIndex--;
            if (_currentIndex < 0)
                _currentIndex = _playlist.PlaylistItems.Count - 1;
            await LoadMedia(_playlist.PlaylistItems[_currentIndex]);
        }

        /// <summary>
        /// A call made while another advance is running returns null. The index wraps: with 4
        /// items, index 3 becomes 0.
        /// </summary>
        public async Task<MediaStatus> PlayNextItemInPlaylist()
        {
            if (_isQueuingNextTrack || _playlist == null)
                return null;
            _isQueuingNextTrack = true;
            // The flag is cleared however the advance ends, so a failed one blocks no later call.
            try
            {
                _currentIndex++;
                if (_currentIndex == _playlist.PlaylistItems.Count)
                    _currentIndex = 0;

                var currentItem = _playlist.PlaylistItems[_currentIndex];

                // Awaiting the dispatcher operation lets the UI handlers finish before the load
                // begins.
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnChangingNextItem?.Invoke(this, new MediaEventArgs(new MediaStatus
                    {
                        Media = new MediaInformation
                        {
                            ContentId = currentItem.NetworkPath
                        }
                    }));
                }));

                return await LoadMedia(_playlist.PlaylistItems[_currentIndex]);
            }
            finally
            {
                _isQueuingNextTrack = false;
            }
        }

        public bool IsShuttingDown
        {
            get
            {
                return _isShuttingDown;
            }
        }

        public bool IsLoadFailed => _isLoadFailed;

        /// <summary>
        /// Only acts on the loop if it was ever started. The loop sees the flag after its current
        /// delay, so the Wait can last about 2 seconds or the length of a replay in progress. The
        /// device is disconnected afterwards in either case.
        /// </summary>
        public void Shutdown()
        {
            if (_checkPlaylistTask != null)
            {
                _isShuttingDown = true;
                Stop();
                _checkPlaylistTask.Wait();
            }
            if (ConnectedDevice != null)
                ConnectedDevice.Disconnect();
        }

        /// <summary>
        /// Returns null without a device. Sets _isLoadFailed and returns null when a YouTube video
        /// cannot be loaded, when the device returns no status, or when any exception is thrown.
        /// The LoadMedia overloads pass through here.
        /// </summary>
        private async Task<MediaStatus> LoadMediaInternal(PlaylistItem playlistItem, float startTime, bool autoPlay)
        {
            if (ConnectedDevice == null) return null;
            _isLoadFailed = false;
            _loadedMedia = null;

            _isPaused = false;
            _lastCurrentTime = 0;
            // Cleared before the load, not after it: OnPlayedItemChanged's listeners, raised
            // during the load, call SetNextItemToPlay, which then picks the next item relative to
            // the new index.
            _nextItemToPlay = null;

            // update index to be current index
            if (_playlist != null)
                _currentIndex = _playlist.GetIndex(playlistItem);

            // Every ffmpeg process is ended before the new asset is examined, whether or not this
            // item needs conversion.
            ConversionManager.Instance.KillAllFFMpegProcesses();

            var asset = await AssetHelper.GetVideoInfoAsync(playlistItem.NetworkPath);
            // The device and the ForceConversion setting are set on the asset before
            // NeedsConversion and ConvertIfNecessary read it.
            asset.ConnectedDevice = ConnectedDevice;
            asset.ForceConversion = Settings.Default.UserData.ForceConversion;

            // This handles if a file needs to be converted
            if (asset.NeedsConversion && AssetHelper.ConvertIfNecessary(asset))
            {
                string newNetworkPath = AssetHelper.GenerateNetworkPath(playlistItem);
                // Reads back by the index set above, which is the item being loaded whenever it is
                // in the playlist. It takes the address AssetHelper generated for the converted
                // stream.
                PlaylistItem currentPlaylistItem = GetCurrentItem();
                if (currentPlaylistItem != null)
                {
                    currentPlaylistItem.NetworkPath = newNetworkPath;
                }
            }
            else if (ConversionManager.Instance.IsConverting)
            {
                // A conversion left over from an earlier item is stopped when this item plays
                // unconverted.
                ConversionManager.Instance.StopConversion();
            }

            if (asset is VideoAsset videoAsset) // file is a video
            {
                if (videoAsset.IsYoutubeVideo && videoAsset.CanLoadYoutubeVideo)//if url is a youtube url replace that link with a valid url to load
                {
                    if (playlistItem.NetworkPath != videoAsset.WebUrl)
                    {
                        // AssetHelper gets the old and new addresses before the item's own address
                        // changes.
                        AssetHelper.ReplaceNetworkPath(playlistItem.NetworkPath, videoAsset.WebUrl);
                        playlistItem.NetworkPath = videoAsset.WebUrl;
                    }
                }
                else if (videoAsset.IsYoutubeVideo && !videoAsset.CanLoadYoutubeVideo)
                {
                    // The device is never contacted. The three-argument LoadMedia then resets the
                    // device and tries once more.
                    _isLoadFailed = true;
                    return null;
                }
            }

            // Refreshes the image size from the track before it is sent to the device.
            playlistItem.SetImageResolution();

            try
            {
                // Resets the asset's streaming counters for this load.
                asset.StreamedData = 0;
                asset.StartLoadTime = DateTime.Now;
                asset.IsPlaying = true;
                _loadedMedia = await ConnectedDevice.LoadMedia(playlistItem, startTime);
                if (_loadedMedia != null)
                {
                    // A load that returns media clears the stall replay count.
                    _replayAttempt = 0;
                    // Awaited so the listeners, which may choose the next item, have run before
                    // the status is returned.
                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        OnPlayedItemChanged?.Invoke(this, new MediaEventArgs(_loadedMedia));
                    }));

                }
                else
                    _isLoadFailed = true;
                // Reached whether the device returned media or null.
                AssetHelper.SetVideoPlaying(asset);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                _isLoadFailed = true;
                _loadedMedia = null;
            }

            return _loadedMedia;
        }

        public async Task<MediaStatus> LoadMedia(PlaylistItem playlistItem, float startTime)
        {
            return await LoadMediaInternal(playlistItem, startTime, true);
        }
        public async Task<MediaStatus> LoadMedia(PlaylistItem playlistItem, bool autoPlay)
        {
            return await LoadMediaInternal(playlistItem, 0, autoPlay);

        }
        /// <summary>
        /// Only this overload retries. LoadMedia(item, 5f) or LoadMedia(item, false) resolve to one
        /// of the two above, because C# prefers an overload that needs no default arguments. On
        /// failure with a device present, the device is reset and the second attempt's result is
        /// returned.
        /// </summary>
        public async Task<MediaStatus> LoadMedia(PlaylistItem playlistItem, float startTime = 0, bool autoPlay = true)
        {
            MediaStatus res = await LoadMediaInternal(playlistItem, startTime, autoPlay);
            if (_isLoadFailed && ConnectedDevice != null)
            {

                log.Error("Load failed, close device and initialize...");

                ConnectedDevice.ResetDevice();
                res = await LoadMediaInternal(playlistItem, startTime, autoPlay);
            }
            return res;
        }

        /// <summary>
        /// Sends the whole playlist to the device as a repeat-all queue. Its first item sets the
        /// index and the asset state. An empty playlist makes First throw before the try, so that
        /// exception reaches the caller.
        /// </summary>
        public async Task<MediaStatus> QueueLoadMedia(Playlist playlist)
        {
            if (ConnectedDevice == null) return null;

            _isLoadFailed = false;
            _loadedMedia = null;

            _isPaused = false;
            _lastCurrentTime = 0;
            // Cleared as in LoadMediaInternal, so the next item follows the queue's first.
            _nextItemToPlay = null;

            var playlistItem = playlist.PlaylistItems.First();

            // update index to be current index
            if (_playlist != null)
                _currentIndex = _playlist.GetIndex(playlistItem);

            var asset = await AssetHelper.GetVideoInfoAsync(playlistItem.NetworkPath);
            asset.StartTime = 0;
            asset.ConnectedDevice = ConnectedDevice;

            // This handles if a file needs to be converted
            if (ConnectedDevice.EnableTranscoding)
            {
                // The conversion result is discarded, so the queued items keep their addresses.
                _ = AssetHelper.ConvertIfNecessary(asset);
            }
            try
            {
                asset.StreamedData = 0;
                asset.StartLoadTime = DateTime.Now;
                asset.IsPlaying = true;
                // When the device returns null here, _isLoadFailed stays false; only an exception
                // sets it.
                _loadedMedia = await ConnectedDevice.QueueLoadMedia(RepeatMode.RepeatAll, playlist);
                if (_loadedMedia != null)
                {

                    await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        OnPlayedItemChanged?.Invoke(this, new MediaEventArgs(_loadedMedia));
                    }));

                }
                AssetHelper.SetVideoPlaying(asset);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                _isLoadFailed = true;
                _loadedMedia = null;
            }

            return _loadedMedia;
        }

        /// <summary>
        /// The flag is set before the device call so the stall loop stops checking at once.
        /// </summary>
        public async Task<MediaStatus> Pause()
        {
            if (ConnectedDevice == null) return null;
            try
            {
                _isPaused = true;
                return await ConnectedDevice.Pause();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // A failed pause leaves the media playing, and the stall check watching it.
                _isPaused = false;
                return null;
            }

        }

        /// <summary>
        /// Returns null without a device or when the device call throws.
        /// </summary>
        internal async Task<ReceiverStatus> SetVolume(float volume)
        {
            if (ConnectedDevice == null) return null;
            // Kept for GetCurrentVolume.
            _currentVolume = volume;
            try
            {
                return await ConnectedDevice.SetVolume(volume);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// The paused flag is cleared before the call and stays cleared if the call fails.
        /// </summary>
        public async Task<MediaStatus> Play()
        {
            if (ConnectedDevice == null) return null;
            try
            {
                _isPaused = false;
                return await ConnectedDevice.Play();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns null with no device, with no current item, or when anything throws. An
        /// unconverted stream is seeked on the device itself.
        /// </summary>
        public async Task<MediaStatus> Seek(double seconds)
        {
            if (ConnectedDevice == null) return null;

            try
            {
                PlaylistItem playlistItem = GetCurrentItem();
                if (playlistItem == null)
                    return null;

                var asset = await AssetHelper.GetVideoInfoAsync(playlistItem.NetworkPath);
                asset.IsSeeking = true;
                asset.StartTime = (float)seconds;
                asset.ConnectedDevice = ConnectedDevice;

                // A transcoded stream is not seeked on the device. Conversion restarts from
                // asset.StartTime and the new stream is loaded at 0, 3 seconds after the stop;
                // the calling thread is not blocked meanwhile.
                if (ConnectedDevice.EnableTranscoding && asset.NeedsConversion)
                {
                    //The only way to seek is to regenerate a new transcode beginning really close to the position seeded
                    //I lose a little granularity of the seeking this way (for a move accurate seek)
                    await Stop();
                    await Task.Delay(3000);
                    asset.StartTime = (float)seconds;
                    return await LoadMedia(playlistItem, startTime: 0, autoPlay: true);
                }

                return await ConnectedDevice.Seek(seconds);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }

        }

        /// <summary>
        /// Always returns null. Loaded media and the paused flag are cleared and conversion is
        /// stopped first. With no current item it returns without stopping the device or raising
        /// OnStopped.
        /// </summary>
        public async Task<MediaStatus> Stop()
        {
            if (ConnectedDevice == null) return null;
            try
            {
                _isPaused = false;
                _loadedMedia = null;

                ConversionManager.Instance.StopConversion();


                PlaylistItem playlistItem = GetCurrentItem();
                if (playlistItem == null)
                    return null;

                var asset = await AssetHelper.GetVideoInfoAsync(playlistItem.NetworkPath);
                asset.IsPlaying = false;

                await ConnectedDevice.Stop();

                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    OnStopped?.Invoke(this, new MediaEventArgs(_loadedMedia));
                }));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return null;
        }

        /// <summary>
        /// False once Stop has run or a load has failed, since _loadedMedia is then null.
        /// </summary>
        public bool IsMediaLoaded(string networkPath)
        {
            return _loadedMedia != null && _loadedMedia.Media.ContentId == networkPath;
        }

        public bool IsPaused()
        {
            return _isPaused;
        }

        public double GetCurrentVolume()
        {
            return _currentVolume;
        }

        public MediaStatus GetCurrentMediaPlaying()
        {
            if (_loadedMedia == null)
                return null;
            return _loadedMedia;
        }

        /// <summary>
        /// On a change, Stop runs while the old device is still set, so it acts on that device. The
        /// finished-playing handler then moves from the old device to the new one, so only the
        /// current device can start the next item.
        /// </summary>
        public IConnectedDevice ConnectedDevice
        {
            get
            {
                return _connectedDevice;
            }
            set
            {
                if (_connectedDevice != value)
                {
                    Stop();
                    if (_connectedDevice != null)
                        _connectedDevice.OnFinishedPlaying -= OnConnectedDeviceFinishedPlaying;
                    _connectedDevice = value;
                    if (_connectedDevice != null)
                        _connectedDevice.OnFinishedPlaying += OnConnectedDeviceFinishedPlaying;
                }
            }
        }

        /// <summary>
        /// Ignored for initialized assets that need conversion. Otherwise it plays the stored next
        /// item, subject to the 20-second window, also when the current item has left the playlist.
        /// </summary>
        private async void OnConnectedDeviceFinishedPlaying(object sender, EventArgs e)
        {
            var currentAsset = GetCurrentAsset();
            if (currentAsset != null && currentAsset.IsInitialized && currentAsset.NeedsConversion)
                return;

            log.Info("On Finished Playing Event.. PlayNextItemInPlaylist()");
            await PlaySavedNextItem();
        }

        /// <summary>
        /// After a 1 s start delay, checks every 2 s until shutdown. Stall checks are skipped while
        /// nothing is loaded, while paused, with no current item, or for a picture.
        /// </summary>
        private async Task CheckPlaylist()
        {
            await Task.Delay(1000);
            while (!_isShuttingDown)
            {
                await Task.Delay(2000);
                // Nothing is loaded, so the stall state starts fresh for the next load.
                if (_loadedMedia == null)
                {
                    _lastCurrentTime = 0;
                    _isStuck = false;
                    continue;
                }

                if (!_isPaused)
                {
                    var playlistItem = GetCurrentItem();
                    // A picture's time never moves, so it is never taken as stuck.
                    if (playlistItem == null || (playlistItem.FilePath != null && playlistItem.IsImage))
                        continue;

                    // check if stuck - every 2 seconds and recheck in 1 second
                    bool isStuck = IsStuck();
                    // The position is kept, so the next check compares with it and a replay
                    // starts there.
                    _lastCurrentTime = _loadedMedia?.CurrentTime ?? _lastCurrentTime;
                    // A change in the stall result is only recorded. For example, positions 42,
                    // 42, 42 at three checks: the second check records the stall and the third
                    // acts on it.
                    if (isStuck != _isStuck)
                        _isStuck = isStuck;
                    else if (isStuck)
                    {
                        log.Debug("Media Player is stuck");
                        await Task.Delay(1000);
                        // A Stop or another item in that second ends the replay.
                        if (!IsStuck() || GetCurrentItem() != playlistItem)
                            continue;

                        IAsset asset = AssetHelper.GetAsset(playlistItem.NetworkPath);
                        // A converted stream is stopped instead of reloaded. After the 3 s wait,
                        // _loadedMedia is null, so the loop idles until something else loads
                        // media.
                        if (asset.NeedsConversion)
                        {
                            Stop();
                            await Task.Delay(3000);
                            continue;
                        }

                        var currentTime = _lastCurrentTime;


                        // Past 3 counted attempts, the replay starts 15 further on and the count
                        // restarts. With the counter at 4 and a stall at 42, the reload starts at
                        // 57.
                        if (_replayAttempt > 3)
                        {
                            currentTime = currentTime + 15;
                            _replayAttempt = 0;
                        }
                        _replayAttempt++;

                        // The float overload of LoadMedia is chosen here, so a failed replay is
                        // not retried.
                        var media = await LoadMedia(playlistItem, (float)currentTime);

                        log.Debug(media != null ?
                            $"Replaying {playlistItem.FilePath} {currentTime} to {media} ..." :
                            $"Replaying Failure posiiton {currentTime} to {playlistItem.FilePath}");

                        continue;
                    }
                    else
                        _isStuck = false;
                }
            }
        }

        /// <summary>
        /// Compares with MathUtils.IsAlmostEqual instead of exact equality. False while nothing is
        /// loaded.
        /// </summary>
        private bool IsStuck()
        {
            if (_loadedMedia == null)
                return false;
            return MathUtils.IsAlmostEqual(_lastCurrentTime, _loadedMedia.CurrentTime);
        }

    }
}
