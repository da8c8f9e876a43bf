/*
 * Tracks the Windows system media transport control sessions, turns them into player DTOs and
 * pushes change events, and forwards transport commands, seeks and artwork reads to the owning
 * apps. A one-second timer and every request send their SMTC work through _com.Run. Most paths end
 * in Refresh, which maps live sessions to stable ids, runs a per-session position estimator, keeps
 * vanished sessions as stale for a grace period, and pushes media.playersChanged when a coarse
 * hash of the list changes. Each successful seek is checked by a delayed readback, which can mark
 * that session's seeking as broken until the track changes or a later readback lands. The shared
 * state is _sessions.
 */
using System.Diagnostics;
using System.Text.Json;
using PhoneControl.Service.Logging;
using PhoneControl.Service.Server;
using Windows.Media;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace PhoneControl.Service.Modules;

public sealed class MediaModule : IDisposable
{
    /// <summary>
    /// Per-session state under an Id that outlives the SMTC object it wraps; when a stale entry is
    /// revived, Session is swapped for the new object.
    /// </summary>
    private sealed class SessionEntry
    {
        public string Id = "";
        public GlobalSystemMediaTransportControlsSession Session = null!;
        /// <summary>
        /// Position at the moment PlayClock was started; the estimate is BasePosMs plus the clock's
        /// elapsed milliseconds.
        /// </summary>
        public long BasePosMs;
        public string TrackKey = "";
        public Stopwatch? PlayClock;
        /// <summary>
        /// Last raw position read from SMTC; the estimator reseeds only when a new raw reading
        /// differs from this value.
        /// </summary>
        public long LastSmtcPosMs = -1;
        /// <summary>
        /// While false, the next Refresh seeds the estimator from the raw position; reviving an
        /// entry resets it to false.
        /// </summary>
        public bool Initialized;
        /// <summary>
        /// Set by SeekReadback when the readback misses by more than 5 s; it blocks setPosition
        /// unless force is passed, and it is cleared on a track change or a good readback.
        /// </summary>
        public bool SeekBroken;
        public string SeekBrokenReason = "";
        /// <summary>
        /// Set when the manager stops reporting the session; FindSession then ignores the entry,
        /// and Refresh removes it after STALE_GRACE_MS.
        /// </summary>
        public bool Stale;
        public DateTime LastSeenUtc = DateTime.UtcNow;
        /// <summary>
        /// Last snapshot of the entry, reused to report a stale entry as stopped.
        /// </summary>
        public PlayerItemDto? LastDto;
    }

    private readonly FileLogger _log;
    private readonly ComWorker _com;
    public MessageRouter? Router { get; set; }

    /// <summary>
    /// Random per-instance token: a GUID in base64, made URL-safe by swapping + and / and dropping
    /// the padding; it is put into every ArtUri as t=.
    /// </summary>
    public string ArtToken { get; } =
        Convert.ToBase64String(Guid.NewGuid().ToByteArray())
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    /// <summary>
    /// Once RequestAsync has failed, EnsureManager never retries, so Refresh keeps throwing -32002.
    /// </summary>
    private bool _smtcFailed;
    private readonly List<SessionEntry> _sessions = new();
    /// <summary>
    /// Numbers sessions that have no app id as smtc-1, smtc-2 and so on; a number is never reused.
    /// </summary>
    private int _fallbackCounter;
    /// <summary>
    /// Refresh pushes only when the new change hash differs from this one.
    /// </summary>
    private string _lastHash = "";
    /// <summary>
    /// Position-free signature of the last push; it decides which reason the push log shows.
    /// </summary>
    private string _lastSig = "";
    private string? _cachedIp;
    private readonly System.Threading.Timer _pollTimer;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked so that overlapping ticks skip Poll.
    /// </summary>
    private int _pollRunning;
    private const int STALE_GRACE_MS = 30000;
    private DateTime _lastTickLogAt = DateTime.MinValue;

    public MediaModule(FileLogger log)
    {
        _log = log;
        _com = new ComWorker("SMTC-Worker", _log);
        // First tick after one second, then one every second; each tick hands Poll to _com.Run and
        // does not wait on the returned task.
        _pollTimer = new System.Threading.Timer(
            _ => _com.Run(Poll),
            null,
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Does nothing until Router has been assigned.
    /// </summary>
    private void Push(string name, object data) => Router?.PushEvent(name, data);

    /// <summary>
    /// Ordinal prefix match, so an unknown media.* name still reaches HandleAsync and hits the
    /// default case.
    /// </summary>
    public bool Supports(string method) => method.StartsWith("media.", StringComparison.Ordinal);

    public Task<object?> HandleAsync(string method, JsonElement? p, Connection connection)
    {
        switch (method)
        {
            case "media.getPlayers":
                return _com.Run(() => (object?)new { players = Refresh() });
            case "media.play":
            case "media.next":
            case "media.stop":
            case "media.pause":
            case "media.previous":
            {
                // The parameters are checked before any work is queued, so a missing id throws
                // straight from HandleAsync rather than through the returned task.
                var id = MessageRouter.GetParam<string>(p, "id")
                    ?? throw new ProtocolException(MessageRouter.InvalidParams, "Missing parameter 'id'");
                // Drops the six-character "media." prefix, so "media.pause" gives "pause".
                var cmd = method[6..];
                return _com.Run(() =>
                {
                    var session = FindSession(id) ?? throw new ProtocolException(-32001, "Player not found");
                    var sw = Stopwatch.StartNew();
                    // Each WinRT call is blocked on inside the worker; any name not listed falls
                    // to TryStopAsync, and only "media.stop" can get that far.
                    bool ok = method switch
                    {
                        "media.play"     => session.TryPlayAsync().AsTask().GetAwaiter().GetResult(),
                        "media.pause"    => session.TryPauseAsync().AsTask().GetAwaiter().GetResult(),
                        "media.next"     => session.TrySkipNextAsync().AsTask().GetAwaiter().GetResult(),
                        "media.previous" => session.TrySkipPreviousAsync().AsTask().GetAwaiter().GetResult(),
                        _                => session.TryStopAsync().AsTask().GetAwaiter().GetResult(),
                    };
                    if (!ok) throw new ProtocolException(-32002, "control rejected by app");
                    var ms = sw.ElapsedMilliseconds;
                    // An immediate Refresh pushes the new state to clients; the state is "?" if
                    // the id is gone from the list.
                    var state = Refresh().FirstOrDefault(x => x.Id == id)?.State ?? "?";
                    _log.Info($"transportCmd: id={id} cmd={cmd} ok in {ms}ms → immediate refresh (state={state})");
                    // ExpectedState gives "" for next and previous, and a state is never "", so
                    // those two commands always schedule the recheck.
                    if (state != ExpectedState(cmd))
                    {
                        // het SMTC-object haalde de wijziging (nog) niet op —
                        // gerichte extra refresh ná korte lead-time, exact één keer
                        Task.Delay(400).ContinueWith(_ =>
                        {
                            try
                            {
                                // The recheck result is only logged; the Refresh inside it still
                                // pushes if the hash changed.
                                _com.Run(() =>
                                {
                                    var st = Refresh().FirstOrDefault(x => x.Id == id)?.State ?? "?";
                                    _log.Info($"transportRecheck: id={id} cmd={cmd} state={st} expected={ExpectedState(cmd)}");
                                });
                            }
                            catch (Exception ex)
                            {
                                _log.Warn($"transportRecheck failed: id={id} {ex.Message}");
                            }
                        });
                    }
                    return (object?)new { ok = true };
                });
            }
            case "media.setPosition":
            {
                var id = MessageRouter.GetParam<string>(p, "id")
                    ?? throw new ProtocolException(MessageRouter.InvalidParams, "Missing parameter 'id'");
                // Negative positions are rejected here, before any work is queued.
                if (!MessageRouter.TryGetParam<long>(p, "positionMs", out var ms) || ms < 0)
                    throw new ProtocolException(MessageRouter.InvalidParams, "Missing or invalid parameter 'positionMs'");
                bool force = MessageRouter.TryGetParam<bool>(p, "force", out var f) && f; // optioneel, default false — rauwe SMTC-seek
                return _com.Run(() =>
                {
                    var session = FindSession(id) ?? throw new ProtocolException(-32001, "Player not found");
                    // The entry is looked up as well, because FindSession returns only the WinRT
                    // session and the seek guard needs the entry's flags.
                    var entry = _sessions.FirstOrDefault(s => s.Id == id);
                    if (entry != null && entry.SeekBroken && !force)
                    {
                        _log.Info($"seekGuard: id={id} blocked reason={entry.SeekBrokenReason} (use force=true to retry)");
                        throw new ProtocolException(-32002, "seek disabled for this session (broken); use force=true to retry");
                    }
                    var info = session.GetPlaybackInfo();
                    var controls = info.Controls;
                    _log.Info($"setPosition: id={id} pos={ms}ms posEnabled={controls.IsPlaybackPositionEnabled}");
                    if (!controls.IsPlaybackPositionEnabled)
                        throw new ProtocolException(-32002, "seek not supported");
                    // Milliseconds become ticks at 10,000 per millisecond, so 90000 ms gives
                    // 900,000,000 ticks.
                    var ok = session.TryChangePlaybackPositionAsync(ms * TimeSpan.TicksPerMillisecond).AsTask().GetAwaiter().GetResult();
                    _log.Info($"setPosition result: id={id} pos={ms}ms ok={ok}");
                    if (!ok) throw new ProtocolException(-32002, "seek rejected by app");
                    // Puts the estimator at the requested position; a later raw reading that
                    // differs from it reseeds the estimator again in Refresh. The clock restarts
                    // only while playing.
                    if (entry != null)
                    {
                        entry.BasePosMs = ms;
                        entry.LastSmtcPosMs = ms;
                        entry.PlayClock = info.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                            ? Stopwatch.StartNew() : null;
                        _log.Info($"setPosition estimator sync: id={id} pos={ms}ms");
                    }
                    // Fire-and-forget: after 3 s SeekReadback compares the real position with ms
                    // on the worker.
                    Task.Delay(TimeSpan.FromSeconds(3)).ContinueWith(_ => _com.Run(() => SeekReadback(id, ms)));
                    return (object?)new { ok = true };
                });
            }
            default:
                throw new ProtocolException(MessageRouter.UnknownMethod, "Unknown method: " + method);
        }
    }

    /// <summary>
    /// Returns null when the id is unknown or stale, when there is no thumbnail, or when the read
    /// fails; the content type falls back to image/png if the stream gives none.
    /// </summary>
    public Task<(byte[] data, string contentType)?> GetArtworkAsync(string id) =>
        _com.Run<(byte[] data, string contentType)?>(() =>
        {
            (byte[] data, string contentType)? r = null;
            var session = FindSession(id);
            if (session != null)
            {
                try
                {
                    var props = session.TryGetMediaPropertiesAsync().AsTask().GetAwaiter().GetResult();
                    var thumb = props.Thumbnail;
                    if (thumb != null)
                    {
                        using var stream = thumb.OpenReadAsync().AsTask().GetAwaiter().GetResult();
                        using var ms = new MemoryStream();
                        // The wrapper stream is disposed once the copy is done, before ToArray
                        // reads the buffer.
                        using (var netStream = stream.AsStream())
                            netStream.CopyTo(ms);
                        r = (ms.ToArray(), stream.ContentType ?? "image/png");
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn($"Artwork read failed for {id}: {ex.Message}");
                }
            }
            return r;
        });

    /// <summary>
    /// Returns null for unknown ids and for stale ones, so commands to a stale player raise "Player
    /// not found".
    /// </summary>
    private GlobalSystemMediaTransportControlsSession? FindSession(string id)
    {
        EnsureManager();
        var e = _sessions.FirstOrDefault(s => s.Id == id);
        return (e == null || e.Stale) ? null : e.Session;
    }

    /// <summary>
    /// Creates the manager on first use; after one failure it stays null for good.
    /// </summary>
    private void EnsureManager()
    {
        if (_manager != null || _smtcFailed) return;
        try
        {
            _manager = GlobalSystemMediaTransportControlsSessionManager
                .RequestAsync().AsTask().GetAwaiter().GetResult();
            _log.Info("SMTC: manager initialized");
        }
        catch (Exception ex)
        {
            _smtcFailed = true;
            _log.Error($"SMTC not available: {ex.Message}");
        }
    }

    /// <summary>
    /// Throws -32002 when there is no manager; Poll swallows that code.
    /// </summary>
    private List<PlayerItemDto> Refresh()
    {
        EnsureManager();
        if (_manager == null)
            throw new ProtocolException(-32002, "SMTC not available");

        var ip = GetLanIp();
        var players = new List<PlayerItemDto>();
        var sessions = _manager.GetSessions();
        // Session objects reported right now; they decide whether an entry is live or stale, and
        // whether a same-app entry is free to be taken over.
        var present = new HashSet<GlobalSystemMediaTransportControlsSession>(sessions);
        foreach (var session in sessions)
        {
            try
            {
                var umi = session.SourceAppUserModelId ?? "";
                // A session is matched by reference first.
                var entry = _sessions.FirstOrDefault(s => ReferenceEquals(s.Session, session));
                if (entry == null && !string.IsNullOrEmpty(umi))
                {
                    // Fallback by app id: an entry is taken over only if exactly one entry has
                    // this id, bare or with a #n suffix, and its stored session is not among the
                    // current ones, so the id stays the same when the app gets a new session
                    // object.
                    var sameUmi = _sessions.Where(s => s.Id == umi || s.Id.StartsWith(umi + "#", StringComparison.Ordinal)).ToList();
                    if (sameUmi.Count == 1 && !present.Contains(sameUmi[0].Session)) entry = sameUmi[0];
                }
                if (entry != null && entry.Stale)
                {
                    // Revival: clears the old snapshot, adopts the new session object and makes
                    // the estimator reseed as if the entry were new.
                    entry.Stale = false;
                    entry.LastDto = null;
                    entry.Session = session;
                    entry.Initialized = false; // vers volgen zoals nieuwe entry
                    entry.LastSeenUtc = DateTime.UtcNow;
                    _log.Info($"session revived: id={entry.Id}");
                }
                else if (entry == null)
                {
                    string id;
                    if (!string.IsNullOrEmpty(umi))
                    {
                        // The first session of an app gets the bare app id; later ones get app#n,
                        // with n set to the count plus one and raised past taken ids. With "app"
                        // and "app#2" present, existing is 2 and n is 3, giving "app#3".
                        var existing = _sessions.Count(s => s.Id == umi || s.Id.StartsWith(umi + "#", StringComparison.Ordinal));
                        var n = existing + 1;
                        while (_sessions.Any(s => s.Id == umi + "#" + n)) n++;
                        id = existing == 0 ? umi : umi + "#" + n;
                    }
                    else id = "smtc-" + (++_fallbackCounter);
                    entry = new SessionEntry { Id = id, Session = session };
                    _sessions.Add(entry);
                    _log.Info($"new session: id={id} umi={umi}");
                }

                var info = session.GetPlaybackInfo();
                var props = session.TryGetMediaPropertiesAsync().AsTask().GetAwaiter().GetResult();
                var timeline = session.GetTimelineProperties();
                // Raw position and end time, cut to whole milliseconds.
                var posMsRaw = (long)timeline.Position.TotalMilliseconds;
                var durMsRaw = (long)timeline.EndTime.TotalMilliseconds;

                // Every status other than Playing or Paused is reported as stopped.
                var state = info.PlaybackStatus switch
                {
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing  => "playing",
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused   => "paused",
                    _                                                                => "stopped"
                };
                // Title, artist and album joined; a change in any of them reseeds the estimator,
                // re-enables seeking and changes the v= hash in ArtUri, so clients fetch the new
                // artwork.
                var trackKey = $"{props.Title}|{props.Artist}|{props.AlbumTitle}";

                // ---- per-sessie positie-estimator ----
                if (!entry.Initialized)
                {
                    // Seeds the estimator from the raw reading; the clock runs only while playing.
                    entry.BasePosMs = posMsRaw;
                    entry.LastSmtcPosMs = posMsRaw;
                    entry.TrackKey = trackKey;
                    entry.PlayClock = state == "playing" ? Stopwatch.StartNew() : null;
                    entry.Initialized = true;
                    _log.Info($"estimator init: id={entry.Id} pos={posMsRaw}ms state={state}");
                }
                else if (trackKey != entry.TrackKey)
                {
                    // New track: the old base and any seek block no longer apply.
                    entry.BasePosMs = posMsRaw;
                    entry.LastSmtcPosMs = posMsRaw;
                    entry.TrackKey = trackKey;
                    entry.PlayClock = state == "playing" ? Stopwatch.StartNew() : null;
                    if (entry.SeekBroken)
                    {
                        entry.SeekBroken = false;
                        entry.SeekBrokenReason = "";
                        _log.Info($"track change, seek re-enabled: id={entry.Id} title={props.Title}");
                    }
                    _log.Info($"estimator track change: id={entry.Id} title={props.Title} pos={posMsRaw}ms");
                }
                else if (posMsRaw != entry.LastSmtcPosMs)
                {
                    // SMTC reported a new position: take it as the truth and restart the clock
                    // from there.
                    entry.LastSmtcPosMs = posMsRaw;
                    entry.BasePosMs = posMsRaw;
                    entry.PlayClock = state == "playing" ? Stopwatch.StartNew() : null;
                    _log.Info($"estimator adopted: id={entry.Id} pos={posMsRaw}ms state={state}");
                }
                else if (state == "playing" && entry.PlayClock == null)
                {
                    // The raw position is unchanged but playback has resumed: the clock starts
                    // from zero on top of the unchanged base.
                    entry.PlayClock = Stopwatch.StartNew();
                }
                else if (state != "playing" && entry.PlayClock != null)
                {
                    // Paused with the raw position unchanged: the stopped clock fails the
                    // IsRunning test below, so the raw value is reported.
                    entry.PlayClock.Stop();
                }

                // The estimate is used only while playing with a running clock, and only when it
                // differs from the raw value by more than 1.5 s, clamped to the duration when that
                // is known. Base 60000 plus 5000 elapsed against a raw 60000 reports 65000 as
                // "estimated"; against a raw 64000 the gap is 1000 and 64000 is reported.
                long positionMs = posMsRaw; string posSource = "smtc";
                if (state == "playing" && entry.PlayClock != null && entry.PlayClock.IsRunning)
                {
                    var estimated = entry.BasePosMs + entry.PlayClock.ElapsedMilliseconds;
                    if (durMsRaw > 0) estimated = Math.Min(estimated, durMsRaw);
                    if (Math.Abs(estimated - posMsRaw) > 1500)
                    {
                        positionMs = estimated;
                        posSource = "estimated";
                    }
                }
                // ---- einde estimator ----

                var dto = new PlayerItemDto
                {
                    Id        = entry.Id,
                    Name      = !string.IsNullOrEmpty(props.Title) ? props.Title : session.SourceAppUserModelId ?? "Player",
                    Title     = props.Title,
                    Artist    = props.Artist,
                    Album     = props.AlbumTitle,
                    ArtUri    = props.Thumbnail != null
                                   ? $"http://{ip}:8765/art/{Uri.EscapeDataString(entry.Id)}?t={ArtToken}&v={TrackHash(entry.TrackKey)}"
                                   : null,
                    PositionMs = positionMs,
                    DurationMs = durMsRaw,
                    State      = state,
                    PositionSource = posSource,
                    SeekBroken = entry.SeekBroken,
                    Shuffle    = info.IsShuffleActive ?? false,
                    Repeat     = (int)(info.AutoRepeatMode ?? MediaPlaybackAutoRepeatMode.None)
                };
                // Only sessions that were read without error get marked seen and snapshotted; a
                // session that throws is left out of this round's list.
                entry.LastSeenUtc = DateTime.UtcNow;
                entry.Stale = false;
                entry.LastDto = dto;
                players.Add(dto);
            }
            catch { }
        }

        // stale markeren / grace
        var nowUtc = DateTime.UtcNow;
        // Runs backwards so that RemoveAt does not skip an element. The first absence marks the
        // entry stale and stamps the time; a later absence more than 30000 ms after that stamp
        // removes it.
        for (int i = _sessions.Count - 1; i >= 0; i--)
        {
            var e = _sessions[i];
            if (present.Contains(e.Session)) continue;
            if (!e.Stale)
            {
                e.Stale = true;
                e.LastSeenUtc = nowUtc;
                _log.Info($"session stale: id={e.Id} (grace {STALE_GRACE_MS / 1000}s)");
            }
            else if ((nowUtc - e.LastSeenUtc).TotalMilliseconds > STALE_GRACE_MS)
            {
                _sessions.RemoveAt(i);
                _log.Info($"session removed after grace: id={e.Id}");
            }
        }

        // stale entries meesturen als gestopt met laatste art
        foreach (var e in _sessions.Where(x => x.Stale))
        {
            // Stale entries are added after the live ones as stopped copies with Stale=true; an
            // entry with no snapshot is left out.
            var d = e.LastDto;
            if (d != null)
                players.Add(new PlayerItemDto
                {
                    Id = d.Id,
                    Name = d.Name,
                    Title = d.Title,
                    Artist = d.Artist,
                    Album = d.Album,
                    ArtUri = d.ArtUri,
                    PositionMs = d.PositionMs,
                    DurationMs = d.DurationMs,
                    State = "stopped",
                    PositionSource = d.PositionSource,
                    SeekBroken = d.SeekBroken,
                    Shuffle = d.Shuffle,
                    Repeat = d.Repeat,
                    Stale = true
                });
        }

        // Position counts in half-second buckets (1499 gives 2, 1500 gives 3), so smaller
        // movements alone do not cause a push.
        var hash = BuildChangeHash(players);
        if (hash != _lastHash)
        {
            _lastHash = hash;
            // Leaves out position, so a push that changes only the position is logged as a tick,
            // at most once every 60 s.
            var sig = string.Join(";;", players.Select(p => $"{p.Id}|{p.State}|{p.Title}|{p.Artist}|{p.PositionSource}"));
            var sigChanged = sig != _lastSig;
            _lastSig = sig;
            Push("media.playersChanged", new { players });
            if (sigChanged)
                _log.Info($"playersChanged push: n={players.Count} (state/track/source change)");
            else if (DateTime.UtcNow - _lastTickLogAt > TimeSpan.FromSeconds(60))
            {
                _lastTickLogAt = DateTime.UtcNow;
                _log.Info($"playersChanged push: n={players.Count} (position tick)");
            }
        }
        return players;
    }

    /// <summary>
    /// XORs each UTF-16 char into a 32-bit state and multiplies it, with wrapping allowed by
    /// unchecked, giving eight hex digits used as the artwork version.
    /// </summary>
    private static string TrackHash(string s)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (var c in s) { h ^= c; h *= 16777619; }
            return h.ToString("x8");
        }
    }

    /// <summary>
    /// For each player, in list order, joins id, state, title, artist, position bucket, duration,
    /// shuffle, repeat and the stale flag, separated by ";;".
    /// </summary>
    private static string BuildChangeHash(List<PlayerItemDto> players)
    {
        var sb = new System.Text.StringBuilder(players.Count * 64);
        for (int i = 0; i < players.Count; i++)
        {
            if (i > 0) sb.Append(";;");
            var p = players[i];
            sb.Append(p.Id).Append('|').Append(p.State).Append('|')
              .Append(p.Title ?? "").Append('|').Append(p.Artist ?? "").Append('|')
              .Append(p.PositionMs / 500).Append('|').Append(p.DurationMs).Append('|')
              .Append(p.Shuffle ? 1 : 0).Append('|').Append(p.Repeat).Append('|')
              .Append(p.Stale ? 1 : 0);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Runs on the worker 3 s after a successful seek; it searches _sessions directly, so a stale
    /// entry is still checked.
    /// </summary>
    private void SeekReadback(string id, long requestedMs)
    {
        var e = _sessions.FirstOrDefault(s => s.Id == id);
        if (e == null)
        {
            _log.Info($"seekReadback: id={id} session vanished");
            return;
        }
        try
        {
            var tl = e.Session.GetTimelineProperties();
            var actualMs = (long)tl.Position.TotalMilliseconds;
            var delta = actualMs - requestedMs;
            // The tolerance is 5000 ms: asking for 120000 and reading 30000 gives a delta of
            // -90000, which marks the session broken, reseeds the estimator at the actual position
            // and pushes media.seekFailed. Refresh runs only on the first failure.
            if (Math.Abs(delta) > 5000)
            {
                var wasFailed = e.SeekBroken;
                e.SeekBroken = true;
                e.SeekBrokenReason = $"readback delta {delta}ms";
                e.BasePosMs = actualMs;
                e.LastSmtcPosMs = actualMs;
                e.PlayClock = e.Session.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                    ? Stopwatch.StartNew() : null;
                Push("media.seekFailed", new { id = id, requestedMs = requestedMs, actualMs = actualMs });
                _log.Info($"seekReadback FAILED: id={id} requested={requestedMs}ms actual={actualMs}ms delta={delta}ms -> seek disabled");
                if (!wasFailed) Refresh();
            }
            else
            {
                _log.Info($"seekReadback: id={id} requested={requestedMs}ms actual={actualMs}ms delta={delta}ms");
                // A readback within tolerance lifts an earlier block and refreshes so that clients
                // see it.
                if (e.SeekBroken)
                {
                    e.SeekBroken = false;
                    e.SeekBrokenReason = "";
                    _log.Info($"seekReadback OK: id={id} seek re-enabled");
                    Refresh();
                }
            }
        }
        catch (Exception ex) { _log.Warn($"seekReadback failed: id={id} {ex.Message}"); }
    }

    /// <summary>
    /// The state each command should produce; next and previous have none, so they map to "".
    /// </summary>
    private static string ExpectedState(string cmd) => cmd switch
    {
        "play" => "playing",
        "pause" => "paused",
        "stop" => "stopped",
        _ => ""
    };

    private void Poll()
    {
        // Exchange returns the old value; a 1 means another Poll is still running, so this one
        // returns.
        if (Interlocked.Exchange(ref _pollRunning, 1) == 1) return;
        // A -32002 (SMTC unavailable) is ignored silently; any other error is logged as a warning.
        try
        {
            var sw = Stopwatch.StartNew();
            var players = Refresh();
            var ms = sw.ElapsedMilliseconds;
            _log.Info($"poll: {ms}ms (sessions={players.Count})");
        }
        catch (ProtocolException ex) when (ex.Code == -32002)
        {
        }
        catch (Exception ex) { _log.Warn($"SMTC poll error: {ex.Message}"); }
        finally { Interlocked.Exchange(ref _pollRunning, 0); }
    }

    // Safety net: stop elke spelende (niet-stale) sessie — roept TryStopAsync op het
    // SMTC-object van de owning app aan.
    public Task StopAllPlayingAsync()
    {
        return _com.Run(() =>
        {
            int stopped = 0;
            // Works on a ToList snapshot of the non-stale entries, and skips any session that is
            // not Playing.
            foreach (var s in _sessions.Where(s => !s.Stale).ToList())
            {
                try
                {
                    if (s.Session.GetPlaybackInfo().PlaybackStatus != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                        continue;
                    if (s.Session.TryStopAsync().AsTask().GetAwaiter().GetResult()) stopped++;
                    else _log.Warn($"stopAllPlaying: id={s.Id} rejected by app");
                }
                catch (Exception ex) { _log.Warn($"stopAllPlaying: id={s.Id} failed: {ex.Message}"); }
            }
            _log.Info($"stopAllPlaying: stopped={stopped}");
            // The final Refresh pushes the new states.
            Refresh();
        });
    }

    /// <summary>
    /// Caches the address for 30 s. On failure it keeps the last address, or falls back to loopback
    /// if there is none, and leaves the timestamp unchanged, so the next call tries again.
    /// </summary>
    private string GetLanIp()
    {
        if (_cachedIp != null && (DateTime.UtcNow - _ipCachedAt).TotalSeconds < 30)
            return _cachedIp;
        try
        {
            _cachedIp = Server.MdnsRegistrar.GetLocalIp().ToString();
            _ipCachedAt = DateTime.UtcNow;
        }
        catch
        {
            _cachedIp ??= "127.0.0.1";
        }
        return _cachedIp;
    }
    /// <summary>
    /// Time of the last successful address lookup; MinValue forces a lookup on the first call.
    /// </summary>
    private DateTime _ipCachedAt = DateTime.MinValue;

    public void Dispose()
    {
        // The timer is disposed first, so no new Poll gets queued on the worker while it is being
        // disposed.
        try { _pollTimer?.Dispose(); } catch { }
        _com.Dispose();
    }
}
