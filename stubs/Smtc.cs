// Stand-in for the Windows media session manager (SMTC: Windows.Media.Control and the WinRT types it
// hands out), off Windows: the media sessions of the stand-in file (StandIn.cs), only the members that
// MediaModule calls. A session stays the same object while it stays in the file (the n-th of its
// "key", by default its app); play, pause and stop set its status, next and previous move through its
// tracks, its position runs on while playing, a seek takes ticks (100 ns), and a thumbnail is a file
// beside the stand-in file.
using Microsoft.AspNetCore.StaticFiles;
using PhoneControl.Service.Stubs;
using Windows.Foundation;
using Windows.Media;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>An operation that the stand-ins have finished already.</summary>
    public sealed class AsyncOperation<TResult>(TResult result)
    {
        /// <summary>
        /// Hands back a task that has already completed with the result, whereas a real WinRT
        /// IAsyncOperation can still be running when AsTask is called.
        /// </summary>
        public Task<TResult> AsTask() => Task.FromResult(result);
    }
}

namespace Windows.Media
{
    public enum MediaPlaybackAutoRepeatMode { None, Track, List }
}

namespace Windows.Storage.Streams
{
    public sealed class IRandomAccessStreamReference(string path)
    {
        public AsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            if (!new FileExtensionContentTypeProvider().TryGetContentType(path, out var contentType))
                contentType = "application/octet-stream";
            return new(new(File.ReadAllBytes(path), contentType));
        }
    }

    public sealed class IRandomAccessStreamWithContentType(byte[] data, string contentType) : IDisposable
    {
        public string ContentType => contentType;
        public Stream AsStream() => new MemoryStream(data, writable: false);
        public void Dispose() { }
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        public static AsyncOperation<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() => new(new());

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() => MediaHost.Sync();
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls(bool isPlaybackPositionEnabled)
    {
        public bool IsPlaybackPositionEnabled => isPlaybackPositionEnabled;
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; init; }
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; init; } = null!;
        public bool? IsShuffleActive { get; init; }
        public MediaPlaybackAutoRepeatMode? AutoRepeatMode { get; init; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; init; } = "";
        public string Artist { get; init; } = "";
        public string AlbumTitle { get; init; } = "";
        public IRandomAccessStreamReference? Thumbnail { get; init; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan Position { get; init; }
        public TimeSpan EndTime { get; init; }
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private MediaSessionState _state = null!;
        private int _track;
        private long _baseMs;
        private DateTime _sinceUtc;

        internal string Key => _state.Key;

        /// <summary>Takes the file's values for this session, as read again.</summary>
        internal void Load(MediaSessionState state)
        {
            _state = state;
            _track = 0;
            MoveTo(state.PositionMs);
        }

        private TrackData? Track => _track < _state.Tracks.Count ? _state.Tracks[_track] : null;

        private long PositionMs
        {
            get
            {
                var running = _state.Status == "playing" ? (long)(DateTime.UtcNow - _sinceUtc).TotalMilliseconds : 0;
                return Math.Min(_baseMs + running, Track?.DurationMs ?? long.MaxValue);
            }
        }

        private void MoveTo(long positionMs)
        {
            _baseMs = positionMs;
            _sinceUtc = DateTime.UtcNow;
        }

        private AsyncOperation<bool> SetStatus(string status)
        {
            MoveTo(PositionMs);
            _state.Status = status;
            return new(true);
        }

        private AsyncOperation<bool> Skip(int step)
        {
            _track = Math.Clamp(_track + step, 0, Math.Max(0, _state.Tracks.Count - 1));
            MoveTo(0);
            return new(true);
        }

        public string SourceAppUserModelId => _state.App;

        public AsyncOperation<bool> TryPlayAsync() => SetStatus("playing");
        public AsyncOperation<bool> TryPauseAsync() => SetStatus("paused");
        public AsyncOperation<bool> TryStopAsync() => SetStatus("stopped");
        public AsyncOperation<bool> TrySkipNextAsync() => Skip(1);
        public AsyncOperation<bool> TrySkipPreviousAsync() => Skip(-1);

        public AsyncOperation<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition)
        {
            if (!_state.CanSeek)
                return new(false);
            if (!_state.IgnoresSeek) // an app that accepts a seek and stays where it was
                MoveTo(Math.Clamp(requestedPlaybackPosition / TimeSpan.TicksPerMillisecond, 0, Track?.DurationMs ?? 0));
            return new(true);
        }

        /// <summary>
        /// Any status other than playing or paused reports Stopped, so this stub never gives
        /// Closed, Opened or Changing, which real sessions can report.
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => new()
        {
            PlaybackStatus = _state.Status switch
            {
                "playing" => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                "paused" => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                _ => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped,
            },
            Controls = new(_state.CanSeek),
            IsShuffleActive = _state.Shuffle,
            AutoRepeatMode = Enum.Parse<MediaPlaybackAutoRepeatMode>(_state.Repeat, ignoreCase: true),
        };

        public AsyncOperation<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() => new(new()
        {
            Title = Track?.Title ?? "",
            Artist = Track?.Artist ?? "",
            AlbumTitle = Track?.Album ?? "",
            Thumbnail = string.IsNullOrEmpty(Track?.Thumbnail) ? null
                : new IRandomAccessStreamReference(Path.Combine(StandIn.Folder, Track.Thumbnail)),
        });

        /// <summary>
        /// Position is worked out live from the clock at each call, whereas a real session's
        /// Position holds as of its LastUpdatedTime, which this stub does not have.
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() => new()
        {
            Position = TimeSpan.FromMilliseconds(PositionMs),
            EndTime = TimeSpan.FromMilliseconds(Track?.DurationMs ?? 0),
        };
    }
}

namespace PhoneControl.Service.Stubs
{
    using Windows.Media.Control;

    /// <summary>One media session of the stand-in file.</summary>
    internal sealed class MediaSessionState
    {
        public string App { get; set; } = "";
        private string? _key;
        public string Key { get => _key ?? App; set => _key = value; }
        public string Status { get; set; } = "stopped";
        public long PositionMs { get; set; }
        public bool CanSeek { get; set; } = true;
        public bool IgnoresSeek { get; set; }
        public bool Shuffle { get; set; }
        public string Repeat { get; set; } = "none";
        public List<TrackData> Tracks { get; set; } = [];
    }

    internal sealed class TrackData
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string Album { get; set; } = "";
        public long DurationMs { get; set; }
        public string? Thumbnail { get; set; }
    }

    /// <summary>The stood-in PC's media sessions, the same objects while they stay in the file.</summary>
    internal static class MediaHost
    {
        private static readonly object Lock = new();
        private static List<GlobalSystemMediaTransportControlsSession> _sessions = [];
        private static int _seen;

        public static IReadOnlyList<GlobalSystemMediaTransportControlsSession> Sync()
        {
            lock (Lock)
            {
                var (file, version) = StandIn.Current();
                if (version == _seen)
                    return _sessions;
                _seen = version;
                // The n-th session of a key in the file stays the n-th session object of that key.
                var old = _sessions.GroupBy(s => s.Key).ToDictionary(g => g.Key, g => new Queue<GlobalSystemMediaTransportControlsSession>(g));
                _sessions = file.MediaSessions.Select(state =>
                {
                    var session = old.TryGetValue(state.Key, out var q) && q.Count > 0 ? q.Dequeue() : new();
                    session.Load(state);
                    return session;
                }).ToList();
                return _sessions;
            }
        }
    }
}
