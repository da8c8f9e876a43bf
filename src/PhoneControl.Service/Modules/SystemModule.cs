/*
 * Serves the "system.*" requests of a phone-control service on Windows: machine status, periodic
 * status pushes, lock, sleep, forced shutdown or restart, a delayed sleep timer, a do-not-disturb
 * mode, a process list and process kill. HandleAsync maps each method name to a private handler
 * whose return object becomes the response, while timer callbacks and background tasks send events
 * through the Router property. A one-second timer started in the constructor keeps a cached CPU
 * figure, so status requests never wait for a measurement. The sleep timer and the scheduled power
 * action each keep their own state behind their own lock, are armed by a delay task tied to a
 * CancellationTokenSource, and are re-announced every 30 seconds until they fire or are cancelled.
 * Dispose stops the sampler, both countdowns and all status subscriptions.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PhoneControl.Service.Logging;
using PhoneControl.Service.Server;

namespace PhoneControl.Service.Modules;

/// <summary>
/// Statusreporter, Lockscreen, Sleep, Find My PC (system.*).
/// </summary>
public sealed class SystemModule : IDisposable
{
    /// <summary>
    /// Shared logger; the default mute callback built in the constructor also writes to it.
    /// </summary>
    private readonly FileLogger _log;

    // ── CPU helpers (GetSystemTimes) ────────────────────────────────────────

    private struct FILETIME { public uint LowPart; public uint HighPart; }

    /// <summary>
    /// Fills three cumulative system-wide counters in 100 ns units; only their differences between
    /// two calls carry meaning.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    /// <summary>
    /// Written by the sampler on a timer thread and read by request threads; volatile makes each
    /// read see the latest stored value. Stays 0 until the first sample completes, about 500 ms
    /// after construction.
    /// </summary>
    private volatile float _lastCpuPercent;

    /// <summary>Background timer: samples CPU every second, caches low-noise value.</summary>
    private readonly Timer _cpuSamplerTimer;
    /// <summary>
    /// Set while a sample runs so that an overlapping timer callback returns at once instead of
    /// starting a second measurement.
    /// </summary>
    private bool _cpuSampling;

    /// <summary>
    /// Joins the two 32-bit halves into one 64-bit count, e.g. HighPart 1 and LowPart 5 give
    /// 4294967296 + 5 = 4294967301.
    /// </summary>
    private static long ToTicks(FILETIME ft) =>
        ((long)ft.HighPart << 32) | ft.LowPart;

    // ── RAM helpers (GlobalMemoryStatusEx) ────────────────────────────────────

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Must hold the struct's marshalled size before the call; GetRam sets it.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        /// <summary>
        /// Only ullTotalPhys and ullAvailPhys are read by this class.
        /// </summary>
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX stat);

    /// <summary>
    /// Assigned after construction; while it is null every Push call does nothing.
    /// </summary>
    public MessageRouter? Router { get; set; }

    // ── status subscriptions ──────────────────────────────────────────────

    private readonly object _subLock = new();
    /// <summary>
    /// Holds at most one entry per connection, because SubscribeStatus replaces an existing entry;
    /// the connection serves only as a lookup key matched by reference.
    /// </summary>
    private readonly List<(Connection conn, Timer timer)> _subs = [];

    /// <summary>
    /// All events leave through here; a null Router drops them without error.
    /// </summary>
    private void Push(string name, object data) => Router?.PushEvent(name, data);

    /// <summary>
    /// Missing callbacks get defaults: stopMedia completes without doing anything and setMasterMute
    /// only logs a warning, so DND and the mediaStop timer still run.
    /// </summary>
    public SystemModule(FileLogger log, Func<Task>? stopMedia = null, Func<bool, Task>? setMasterMute = null)
    {
        _log = log;
        _stopMedia = stopMedia ?? (() => Task.CompletedTask);
        _setMasterMute = setMasterMute ?? ((m) => { _log.Warn($"DND: setMasterMute nicht verdrahtet - muted={m} wird ignoriert"); return Task.CompletedTask; });
        // Sample CPU usage continuously so we always have a fresh value cached.
        // No blocking sleep inside system.getStatus anymore!
        _cpuSamplerTimer = new Timer(_ => SampleCpu(), null,
            dueTime: TimeSpan.Zero, period: TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Prefix test only; a "system." name without a handler still reaches the throwing default arm
    /// in HandleAsync.
    /// </summary>
    public bool Supports(string method) => method.StartsWith("system.", StringComparison.Ordinal);

    /// <summary>
    /// Synchronous handlers are wrapped with Task.FromResult, so their validation errors and Win32
    /// failures are thrown while the switch evaluates, before any Task exists; SetDND is the only
    /// handler that awaits.
    /// </summary>
    public Task<object?> HandleAsync(string method, JsonElement? p, Connection connection)
        => method switch
        {
            "system.getStatus" => Task.FromResult<object?>(GetStatus()),

            "system.subscribeStatus" => Task.FromResult<object?>(SubscribeStatus(p, connection)),
            "system.unsubscribeStatus" => Task.FromResult<object?>(UnsubscribeStatus(connection)),
            "system.lock" => LockScreenAsync(),
            "system.sleep" => SleepAsync(),
            "system.shutdown" => Task.FromResult<object?>(SchedulePower(EWX_SHUTDOWN, "shutdown", p)),
            "system.restart" => Task.FromResult<object?>(SchedulePower(EWX_REBOOT, "restart", p)),
            "system.cancelPowerAction" => Task.FromResult<object?>(CancelPowerAction()),
            "system.getPowerAction" => Task.FromResult<object?>(GetPowerActionState()),
            "system.setSleepTimer" => Task.FromResult<object?>(SetSleepTimer(p)),
            "system.cancelSleepTimer" => Task.FromResult<object?>(CancelSleepTimer()),
            "system.getSleepTimer" => Task.FromResult<object?>(GetSleepTimerState()),
            "system.findPC" => FindPCAsync(),
            "system.setDND" => SetDND(p),
            "system.getDND" => Task.FromResult<object?>(GetDNDState()),
            "system.getProcesses"  => Task.FromResult<object?>(GetProcesses(p)),
            "system.killProcess"   => Task.FromResult<object?>(KillProcess(p)),
            _ => throw new ProtocolException(MessageRouter.UnknownMethod, "Unknown method: " + method)
        };

    private Task<object?> LockScreenAsync()
    {
        _log.Info("system.lock requested");
        LockWorkStation();
        return Task.FromResult<object?>(new { success = true });
    }

    private Task<object?> SleepAsync()
    {
        _log.Info("system.sleep requested");
        // hibernate=false requests sleep rather than hibernation.
        SetSuspendState(false, false, false);
        return Task.FromResult<object?>(new { success = true });
    }

    /// <summary>
    /// FindMyPC blocks this thread for about 1.8 s before the response is built.
    /// </summary>
    private Task<object?> FindPCAsync()
    {
        _log.Info("system.findPC requested");
        FindMyPC();
        return Task.FromResult<object?>(new { success = true });
    }

    /// <summary>
    /// Validates action and delaySec, replaces any pending sleep timer, then starts a delay task; a
    /// second call before the first fires cancels the first, so only the newest fires.
    /// </summary>
    private object SetSleepTimer(JsonElement? p)
    {
        // action is required and must be one of the supported actions.
        var action = (MessageRouter.GetParam<string>(p, "action")
            ?? throw new ProtocolException(MessageRouter.InvalidParams, "Missing parameter 'action'"));
        // Any other string, including one with different casing, is rejected.
        if (action is not ("mediaStop" or "shutdown" or "sleep"))
            throw new ProtocolException(MessageRouter.InvalidParams, "action must be 'mediaStop', 'shutdown' or 'sleep'");
        // Bounds are inclusive: 10 and 86400 pass, while 9, a missing delaySec or one TryGetParam
        // cannot read fail.
        if (!MessageRouter.TryGetParam<int>(p, "delaySec", out var delaySec) ||
            delaySec < SLEEP_TIMER_MIN_SEC || delaySec > SLEEP_TIMER_MAX_SEC)
            throw new ProtocolException(MessageRouter.InvalidParams,
                $"delaySec must be between {SLEEP_TIMER_MIN_SEC} and {SLEEP_TIMER_MAX_SEC}");

        CancellationTokenSource cts;
        lock (_timerLock)
        {
            // Cancelling the previous source makes its pending Task.Delay throw, so the old delay
            // task returns without firing.
            _timerCts?.Cancel();
            _timerCts?.Dispose();
            _timerTickTimer?.Dispose();
            // The local copy gives the delay task below its own token, unaffected when the field
            // is later replaced or cleared.
            cts = _timerCts = new CancellationTokenSource();
            _timerAction   = action;
            _timerDelaySec = delaySec;
            _timerTotalSec = delaySec;
            // Deadline from which remainingSec is derived in every state response and event.
            _timerEndsAtUtc = DateTime.UtcNow.AddSeconds(delaySec);
            // Periodic 30s state push gives the phone an authoritative deadline
            // it can render while also waking up Doze windows.
            _timerTickTimer = new Timer(_ => PushSleepTimerEvent(fired: false), null,
                                        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
        _log.Info($"sleepTimer set: action={action} delay={delaySec}s");

        // Schedule the actual fire as a background task tied to the CTS.
        _ = Task.Run(async () =>
        {
            try
            {
                // Example: delaySec 600 waits ten minutes unless cts is cancelled first.
                await Task.Delay(TimeSpan.FromSeconds(delaySec), cts.Token);
            }
            catch (TaskCanceledException) { return; }
            await FireSleepTimerAsync(action);
        });

        // Reads the state just stored, so remainingSec equals delaySec or one less after
        // truncation.
        return BuildSetResponse();
    }

    /// <summary>
    /// Returns success whether or not a timer existed, and pushes an event only when one did.
    /// </summary>
    private object CancelSleepTimer()
    {
        bool wasActive;
        lock (_timerLock)
        {
            wasActive = _timerCts != null;
            _timerCts?.Cancel();
            _timerCts?.Dispose();
            _timerCts = null;
            _timerAction = null;
            _timerTickTimer?.Dispose();
            _timerTickTimer = null;
        }
        if (wasActive)
        {
            _log.Info("sleepTimer cancelled");
            // Sent after the fields are cleared, so the event reports active=false.
            PushSleepTimerEvent(fired: false);
        }
        return new { success = true };
    }

    /// <summary>
    /// Example: with 2.7 s left the cast truncates to 2; once the deadline has passed but the fire
    /// has not yet cleared the state, Math.Max yields 0.
    /// </summary>
    private object GetSleepTimerState()
    {
        lock (_timerLock)
        {
            if (_timerCts == null || _timerAction == null)
                return new { active = false };
            var remaining = Math.Max(0, (long)(_timerEndsAtUtc - DateTime.UtcNow).TotalSeconds);
            return new
            {
                active        = true,
                action        = _timerAction,
                remainingSec  = remaining,
                totalSec      = _timerTotalSec,
                startedAtUnixMs = ToUnixMs(_timerEndsAtUtc),
                serverNowUnixMs = ToUnixMs(DateTime.UtcNow),
            };
        }
    }

    /// <summary>
    /// Performs the action, logs any exception instead of letting it leave the background task,
    /// then clears the timer state and announces fired=true.
    /// </summary>
    private async Task FireSleepTimerAsync(string action)
    {
        try
        {
            switch (action)
            {
                case "mediaStop":
                    await _stopMedia();
                    break;
                case "shutdown":
                    // A refusal from ExitWindowsEx throws Win32Exception, which the catch below
                    // logs.
                    ForceExitWindows(EWX_SHUTDOWN);
                    break;
                case "sleep":
                    SetSuspendState(false, false, false);
                    break;
            }
        }
        catch (Exception ex)
        {
            _log.Error($"sleepTimer fire failed: action={action} {ex.Message}");
        }
        _log.Info($"sleepTimer fired: action={action}");
        // Clearing here makes the following push carry active=false together with fired=true.
        lock (_timerLock)
        {
            _timerCts?.Dispose();
            _timerCts = null;
            _timerAction = null;
            _timerTickTimer?.Dispose();
            _timerTickTimer = null;
        }
        PushSleepTimerEvent(fired: true);
    }

    /// <summary>
    /// Builds the payload under the lock but sends it after releasing it, so Router is not called
    /// while _timerLock is held.
    /// </summary>
    private void PushSleepTimerEvent(bool fired)
    {
        object data;
        lock (_timerLock)
        {
            if (_timerCts == null || _timerAction == null)
            {
                data = new { active = false, fired };
            }
            else
            {
                var remaining = Math.Max(0, (long)(_timerEndsAtUtc - DateTime.UtcNow).TotalSeconds);
                data = new
                {
                    active          = true,
                    action          = _timerAction,
                    remainingSec    = remaining,
                    totalSec        = _timerTotalSec,
                    startedAtUnixMs = ToUnixMs(_timerEndsAtUtc),
                    serverNowUnixMs = ToUnixMs(DateTime.UtcNow),
                    fired,
                };
            }
        }
        Push("system.sleepTimer", data);
    }

    private object BuildSetResponse()
    {
        lock (_timerLock)
        {
            var remaining = Math.Max(0, (long)(_timerEndsAtUtc - DateTime.UtcNow).TotalSeconds);
            return new
            {
                success         = true,
                action          = _timerAction,
                remainingSec    = remaining,
                totalSec        = _timerTotalSec,
                startedAtUnixMs = ToUnixMs(_timerEndsAtUtc),
                serverNowUnixMs = ToUnixMs(DateTime.UtcNow),
            };
        }
    }

    /// <summary>
    /// For a DateTime of kind Utc, ToUniversalTime leaves the value unchanged; one second after the
    /// Unix epoch gives 1000.
    /// </summary>
    private static long ToUnixMs(DateTime utc) =>
        new DateTimeOffset(utc.ToUniversalTime()).ToUnixTimeMilliseconds();

    /// <summary>
    /// Shared lower bound for setSleepTimer's delaySec and setDND's sleepTimerSec.
    /// </summary>
    private const int SLEEP_TIMER_MIN_SEC = 10;
    private const int SLEEP_TIMER_MAX_SEC = 86400;  // 24h cap
    private readonly Func<Task> _stopMedia;
    /// <summary>
    /// Non-null while a sleep timer is pending; the state getters also require _timerAction to be
    /// non-null before reporting active.
    /// </summary>
    private System.Threading.CancellationTokenSource? _timerCts;
    private string? _timerAction;
    private DateTime _timerEndsAtUtc;
    private int _timerDelaySec;
    /// <summary>
    /// Equals the requested delay and is reported as totalSec, so the phone can relate remainingSec
    /// to the whole span.
    /// </summary>
    private int _timerTotalSec;
    /// <summary>
    /// Calls PushSleepTimerEvent every 30 seconds, starting 30 s after the timer is set, until it
    /// is disposed.
    /// </summary>
    private Timer? _timerTickTimer;
    private readonly object _timerLock = new();

    // ── Power actions (shutdown / restart) with optional countdown ──────────

    /// <summary>
    /// Schedules a power-action (shutdown/restart) with an optional delay so the
    /// phone user can cancel within the window. delaySec=0 keeps the old
    /// immediate-fire behaviour. action="shutdown" or "restart".
    /// </summary>
    private object SchedulePower(uint flags, string name, JsonElement? p)
    {
        // An absent or unreadable delaySec means 0, the immediate path.
        var delay = MessageRouter.TryGetParam<int>(p, "delaySec", out var d) ? d : 0;
        // Range 0..300 inclusive, so a scheduled power action waits at most five minutes.
        if (delay is < 0 or > 300)
            throw new ProtocolException(MessageRouter.InvalidParams, "delaySec must be between 0 and 300");

        // Immediate path: no state is stored, no event is pushed, and a refusal from ExitWindowsEx
        // leaves HandleAsync as Win32Exception.
        if (delay == 0)
        {
            _log.Info($"system.{name} requested (immediate)");
            ForceExitWindows(flags);
            return new { success = true };
        }

        // As with the sleep timer, the previous source is cancelled so its delay task returns
        // without firing; at most one power action is pending.
        lock (_powerLock)
        {
            // Cancel any prior pending action silently - we're replacing it.
            _powerCts?.Cancel();
            _powerCts?.Dispose();
            _powerTickTimer?.Dispose();

            var cts = _powerCts = new CancellationTokenSource();
            _powerAction   = name;
            _powerTotalSec = delay;
            // Example: delay 60 sets a deadline one minute from now and totalSec 60.
            _powerEndsAtUtc = DateTime.UtcNow.AddSeconds(delay);

            // Periodic 30s push keeps the phone banner accurate even if it
            // hibernated between status events (mirrors SetSleepTimer).
            _powerTickTimer = new Timer(_ => PushPowerEvent(fired: false), null,
                                        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

            _log.Info($"system.{name} scheduled (delay {delay}s, cancellable)");

            _ = Task.Run(async () =>
            {
                try { await Task.Delay(TimeSpan.FromSeconds(delay), cts.Token); }
                catch (TaskCanceledException) { return; }
                await FirePowerActionAsync(name, flags);
            });
        }

        // Unlike SetSleepTimer, announces the new countdown at once in addition to returning it.
        PushPowerEvent(fired: false);
        return BuildPowerSetResponse();
    }

    /// <summary>
    /// Same contract as CancelSleepTimer: success in every case, and an event only if something was
    /// pending.
    /// </summary>
    private object CancelPowerAction()
    {
        bool wasActive;
        lock (_powerLock)
        {
            wasActive = _powerCts != null;
            _powerCts?.Cancel();
            _powerCts?.Dispose();
            _powerCts = null;
            _powerAction = null;
            _powerTickTimer?.Dispose();
            _powerTickTimer = null;
        }
        if (wasActive)
        {
            _log.Info("powerAction cancelled");
            PushPowerEvent(fired: false);
        }
        return new { success = true };
    }

    /// <summary>
    /// Mirrors GetSleepTimerState for the power countdown, with remainingSec truncated and clamped
    /// at 0.
    /// </summary>
    private object GetPowerActionState()
    {
        lock (_powerLock)
        {
            if (_powerCts == null || _powerAction == null)
                return new { active = false };
            var remaining = Math.Max(0, (long)(_powerEndsAtUtc - DateTime.UtcNow).TotalSeconds);
            return new
            {
                active        = true,
                action        = _powerAction,
                remainingSec  = remaining,
                totalSec      = _powerTotalSec,
                startedAtUnixMs = ToUnixMs(_powerEndsAtUtc),
                serverNowUnixMs = ToUnixMs(DateTime.UtcNow),
            };
        }
    }

    /// <summary>
    /// Errors from ForceExitWindows are logged; the countdown state is then cleared and an event
    /// with active=false and fired=true is pushed.
    /// </summary>
    private async Task FirePowerActionAsync(string name, uint flags)
    {
        try
        {
            ForceExitWindows(flags);
        }
        catch (Exception ex)
        {
            _log.Error($"powerAction fire failed: action={name} {ex.Message}");
        }
        _log.Info($"powerAction fired: action={name}");

        lock (_powerLock)
        {
            _powerCts?.Dispose();
            _powerCts = null;
            _powerAction = null;
            _powerTickTimer?.Dispose();
            _powerTickTimer = null;
        }
        PushPowerEvent(fired: true);
        // The method has no other await, so it completes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Same pattern as PushSleepTimerEvent, sent under the event name system.powerScheduled.
    /// </summary>
    private void PushPowerEvent(bool fired)
    {
        object data;
        lock (_powerLock)
        {
            if (_powerCts == null || _powerAction == null)
            {
                data = new { active = false, fired };
            }
            else
            {
                var remaining = Math.Max(0, (long)(_powerEndsAtUtc - DateTime.UtcNow).TotalSeconds);
                data = new
                {
                    active          = true,
                    action          = _powerAction,
                    remainingSec    = remaining,
                    totalSec        = _powerTotalSec,
                    startedAtUnixMs = ToUnixMs(_powerEndsAtUtc),
                    serverNowUnixMs = ToUnixMs(DateTime.UtcNow),
                    fired,
                };
            }
        }
        Push("system.powerScheduled", data);
    }

    private object BuildPowerSetResponse()
    {
        lock (_powerLock)
        {
            var remaining = Math.Max(0, (long)(_powerEndsAtUtc - DateTime.UtcNow).TotalSeconds);
            return new
            {
                success         = true,
                action          = _powerAction,
                remainingSec    = remaining,
                totalSec        = _powerTotalSec,
                startedAtUnixMs = ToUnixMs(_powerEndsAtUtc),
                serverNowUnixMs = ToUnixMs(DateTime.UtcNow),
            };
        }
    }

    /// <summary>
    /// Guards each _power* field below; it is separate from _timerLock, so a sleep timer and a
    /// power action can be pending at the same time.
    /// </summary>
    private readonly object _powerLock = new();
    private System.Threading.CancellationTokenSource? _powerCts;
    private string? _powerAction;
    private DateTime _powerEndsAtUtc;
    private int _powerTotalSec;
    private Timer? _powerTickTimer;

    /// <summary>
    /// Full status for system.getStatus: CPU comes from the cache, RAM is queried on each call, and
    /// uptime is whole seconds from TickCount64.
    /// </summary>
    private object GetStatus() => new
    {
        name = Environment.MachineName,
        os = GetOsVersion(),
        uptimeSeconds = Environment.TickCount64 / 1000,
        cpuPercent = GetCpuPercent(),
        ramUsedMb = GetRamUsedMb(),
        ramTotalMb = GetRamTotalMb()
    };

    /// <summary>
    /// Smaller payload for subscription pushes, without name, OS and total RAM.
    /// </summary>
    private object GetStatusData() => new
    {
        cpuPercent = GetCpuPercent(),
        ramUsedMb  = GetRamUsedMb(),
        uptimeSeconds = Environment.TickCount64 / 1000
    };

    /// <summary>
    /// A repeat call from the same connection replaces its timer, so the interval changes without
    /// pushes stacking up.
    /// </summary>
    private object SubscribeStatus(JsonElement? p, Connection connection)
    {
        if (!MessageRouter.TryGetParam<int>(p, "intervalSec", out var intervalSec))
            throw new ProtocolException(MessageRouter.InvalidParams, "Missing or invalid parameter 'intervalSec'");
        // Inclusive range of 1..60 seconds.
        if (intervalSec is < 1 or > 60)
            throw new ProtocolException(MessageRouter.InvalidParams, "intervalSec must be between 1 and 60");

        lock (_subLock)
        {
            // Replace an existing subscription of the same connection.
            var existing = _subs.FirstOrDefault(s => ReferenceEquals(s.conn, connection));
            // FirstOrDefault returns a default tuple with a null timer when no entry matches,
            // which is how a missing subscription is detected.
            if (existing.timer != null)
            {
                existing.timer.Dispose();
                _subs.RemoveAll(s => ReferenceEquals(s.conn, connection));
            }
            // dueTime zero sends the first status push immediately, then one every intervalSec
            // seconds from a thread-pool thread.
            var timer = new Timer(_ => Push("system.status", GetStatusData()), null,
                                  TimeSpan.Zero, TimeSpan.FromSeconds(intervalSec));
            _subs.Add((connection, timer));
        }
        _log.Info($"Status subscription: every {intervalSec}s");
        return new { success = true };
    }

    /// <summary>
    /// Succeeds even when the connection had no subscription.
    /// </summary>
    private object UnsubscribeStatus(Connection connection)
    {
        lock (_subLock)
        {
            var existing = _subs.FirstOrDefault(s => ReferenceEquals(s.conn, connection));
            existing.timer?.Dispose();
            _subs.RemoveAll(s => ReferenceEquals(s.conn, connection));
        }
        return new { success = true };
    }

    /// <summary>
    /// Uses the registry product name and falls back to Environment.OSVersion's string when the key
    /// or value is missing, empty or unreadable.
    /// </summary>
    private static string GetOsVersion()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var productName = key?.GetValue("ProductName") as string;
            if (!string.IsNullOrEmpty(productName))
                return productName; // z.B. "Windows 11 Pro"
        }
        catch { }
        return Environment.OSVersion.ToString();
    }

    /// <summary>
    /// Returns the last CPU% measured by the background sampler (~1s freshness).
    /// </summary>
    private float GetCpuPercent() => _lastCpuPercent;

    /// <summary>
    /// Called every second by the background timer. Measures CPU usage over a
    /// 500ms window and caches the result. No blocking sleep in the hot path.
    /// </summary>
    private void SampleCpu()
    {
        if (_cpuSampling) return;
        _cpuSampling = true;
        try
        {
            GetSystemTimes(out var idle1, out var kernel1, out var user1);
            // The 500 ms window runs on the timer's thread-pool thread and fits within the
            // one-second period.
            Thread.Sleep(500);
            GetSystemTimes(out var idle2, out var kernel2, out var user2);

            // Kernel time from GetSystemTimes includes idle time, so busy time is kernel + user −
            // idle.
            var idleDelta   = ToTicks(idle2)   - ToTicks(idle1);
            var kernelDelta = ToTicks(kernel2)  - ToTicks(kernel1);
            var userDelta   = ToTicks(user2)    - ToTicks(user1);
            var totalDelta  = kernelDelta + userDelta;

            // A zero or negative total keeps the previously cached value.
            if (totalDelta <= 0) return;
            var busyDelta = Math.Max(0, totalDelta - idleDelta);
            // Example: idle 3,000, kernel 4,000 and user 2,000 ticks give total 6,000 and busy
            // 3,000, so 50.0; Math.Round keeps one decimal.
            _lastCpuPercent = (float)Math.Round(100f * busyDelta / totalDelta, 1);
        }
        catch
        {
            // ignore — serve last cached value
        }
        finally
        {
            _cpuSampling = false;
        }
    }

    /// <summary>
    /// Returns whole megabytes, truncated, and (0, 0) when the call fails.
    /// </summary>
    private static (long total, long avail) GetRam()
    {
        var stat = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (GlobalMemoryStatusEx(ref stat))
        {
            // Example: 17,179,869,184 bytes / 1024 / 1024 = 16,384 MB.
            var totalMb = (long)(stat.ullTotalPhys / 1024 / 1024);
            var availMb = (long)(stat.ullAvailPhys / 1024 / 1024);
            return (totalMb, availMb);
        }
        return (0, 0);
    }

    private static long GetRamUsedMb()
    {
        var (total, avail) = GetRam();
        // When the call failed, both values are 0 and so is used; Math.Max keeps the result
        // non-negative.
        var used = total - avail;
        return Math.Max(0, used); // Nur physisch genutzt, kein Pagefile
    }

    /// <summary>
    /// Queries GlobalMemoryStatusEx again, separately from GetRamUsedMb.
    /// </summary>
    private static long GetRamTotalMb() => GetRam().total;

    /// <summary>
    /// Cancelling both sources makes pending delay tasks return without firing; each block takes
    /// its own lock.
    /// </summary>
    public void Dispose()
    {
        _cpuSamplerTimer.Dispose();
        lock (_timerLock)
        {
            _timerCts?.Cancel();
            _timerCts?.Dispose();
            _timerCts = null;
            _timerTickTimer?.Dispose();
            _timerTickTimer = null;
        }
        lock (_powerLock)
        {
            _powerCts?.Cancel();
            _powerCts?.Dispose();
            _powerCts = null;
            _powerTickTimer?.Dispose();
            _powerTickTimer = null;
        }
        lock (_subLock)
        {
            foreach (var (_, timer) in _subs)
                timer.Dispose();
            _subs.Clear();
        }
    }

    [DllImport("user32.dll")] static extern bool LockWorkStation();
    [DllImport("powrprof.dll")] static extern bool SetSuspendState(bool disableWake, bool forceCritical, bool hibernate);
    /// <summary>
    /// SetLastError lets ForceExitWindows read the failure code through Win32Exception.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)] static extern bool ExitWindowsEx(uint uFlags, uint dwReserved);

    private const uint EWX_SHUTDOWN = 0x00000001;
    private const uint EWX_REBOOT = 0x00000002;
    /// <summary>
    /// ForceExitWindows adds this to each exit request.
    /// </summary>
    private const uint EWX_FORCE = 0x00000004;

    /// <summary>Forced shutdown or restart; a refusal throws with the Win32 error.</summary>
    private static void ForceExitWindows(uint flags)
    {
        // Example: EWX_REBOOT | EWX_FORCE = 0x2 | 0x4 = 0x6. The parameterless Win32Exception
        // takes the last Win32 error, which SetLastError preserves.
        if (!ExitWindowsEx(flags | EWX_FORCE, 0)) throw new System.ComponentModel.Win32Exception();
    }

    /// <summary>
    /// Find My PC: plays 3 beeps.
    /// </summary>
    private static void FindMyPC()
    {
        // Three Exclamation sounds with 600 ms pauses block the calling thread for about 1.8 s.
        for (var i = 0; i < 3; i++)
        {
            System.Media.SystemSounds.Exclamation.Play();
            System.Threading.Thread.Sleep(600);
        }
    }

    /// <summary>
    /// Tracks only what SetDND last set, and GetDNDState reads it without a lock.
    /// </summary>
    private volatile bool _dndActive;

    /// <summary>
    /// Receives true to mute and false to unmute.
    /// </summary>
    private readonly Func<bool, Task> _setMasterMute;

    /// <summary>
    /// Sets Do-Not-Disturb by muting the default audio endpoint.
    /// When enabled, also optionally starts a sleep-timer that stops media.
    /// </summary>
    private async Task<object?> SetDND(JsonElement? p)
    {
        if (!MessageRouter.TryGetParam<bool>(p, "enabled", out var enabled))
            throw new ProtocolException(MessageRouter.InvalidParams, "Missing or invalid parameter 'enabled'");

        var sleepTimerSec = 0;
        // Validated before any mute happens, so an out-of-range value leaves audio and timers
        // unchanged.
        if (MessageRouter.TryGetParam<int>(p, "sleepTimerSec", out var t))
        {
            if (t < SLEEP_TIMER_MIN_SEC || t > SLEEP_TIMER_MAX_SEC)
                throw new ProtocolException(MessageRouter.InvalidParams,
                    $"sleepTimerSec must be between {SLEEP_TIMER_MIN_SEC} and {SLEEP_TIMER_MAX_SEC}");
            sleepTimerSec = t;
        }

        // Enabling without sleepTimerSec leaves any pending sleep timer as it is.
        if (enabled)
        {
            await _setMasterMute(true);
            _dndActive = true;

            // Goes through SetSleepTimer's validation by building a JSON element, replacing any
            // pending sleep timer; its response is discarded.
            if (sleepTimerSec > 0)
            {
                // Auto-stop media after the timer fires.
                SetSleepTimer(JsonSerializer.SerializeToElement(
                    new { action = "mediaStop", delaySec = sleepTimerSec }));
            }
            _log.Info($"DND enabled (sleepTimerSec={sleepTimerSec})");
        }
        else
        {
            // If the mute callback throws, _dndActive stays unchanged and no event is pushed.
            await _setMasterMute(false);
            _dndActive = false;
            // Cancels whatever sleep timer is pending, including one set directly through
            // system.setSleepTimer.
            CancelSleepTimer();
            _log.Info("DND disabled");
        }

        // The payload matches system.getDND, including the nested sleep timer state.
        PushDNDChanged();
        return new { success = true, enabled = _dndActive };
    }

    private object GetDNDState()
    {
        return new
        {
            enabled = _dndActive,
            sleepTimer = GetSleepTimerState()
        };
    }

    private void PushDNDChanged() => Push("system.dndChanged", GetDNDState());

    // ── Process list ─────────────────────────────────────────────────────────

    /// <summary>
    /// Returns the top-N processes sorted by CPU or RAM.
    /// CPU% is approximated from the TotalProcessorTime delta between two snapshots;
    /// for simplicity we use a single snapshot interval tracked between calls.
    /// </summary>
    private static readonly Dictionary<int, (TimeSpan CpuTime, long RamMb, DateTime At)> _cpuSnapshot = new();
    /// <summary>
    /// Static, so the snapshot is shared by every SystemModule instance; the lock serialises
    /// overlapping requests, so each one compares against a complete previous snapshot.
    /// </summary>
    private static readonly object _cpuLock = new();

    /// <summary>
    /// Per-process CPU% is the processor time gained since the previous call divided by the wall
    /// time between the calls; on the first call every process reports 0.
    /// </summary>
    private object GetProcesses(JsonElement? p)
    {
        // Example: topN 0 becomes 1, 100 becomes 50, and an absent topN becomes 10.
        var topN = MessageRouter.TryGetParam<int>(p, "topN", out var n) ? Math.Clamp(n, 1, 50) : 10;
        // Any value other than "ram", in any casing, sorts by CPU with RAM as the tie-breaker.
        var sortBy = MessageRouter.TryGetParam<string>(p, "sortBy", out var s) ? s.ToLowerInvariant() : "cpu";

        var procs = System.Diagnostics.Process.GetProcesses();
        var now = DateTime.UtcNow;
        lock (_cpuLock)
        {
            // Update snapshot and compute deltas.
            var current = new Dictionary<int, (TimeSpan CpuTime, long RamMb, DateTime At)>();
            // Processes whose working set or processor time cannot be read are left out of the
            // result.
            foreach (var proc in procs)
            {
                try
                {
                    // Working set in whole MB, e.g. 52,428,800 bytes gives 50.
                    var ramMb = proc.WorkingSet64 / 1_048_576L;
                    var cpu = proc.TotalProcessorTime;
                    current[proc.Id] = (cpu, ramMb, now);
                }
                catch { /* process may have exited */ }
            }

            // Compute CPU% vs previous snapshot.
            var list = new List<Dictionary<string, object?>>();
            foreach (var (id, (cpuNow, ramNow, _)) in current)
            {
                double cpuPercent = 0;
                if (_cpuSnapshot.TryGetValue(id, out var prev))
                {
                    var dtMs = (now - prev.At).TotalMilliseconds;
                    // With 100 ms or less between calls, cpuPercent stays 0.
                    if (dtMs > 100)
                    {
                        // Example: 250 ms of processor time over 1,000 ms gives 25.0; the value is
                        // not divided by the processor count, so a process busy on two cores reads
                        // 200. Math.Max turns negatives, such as those from a reused PID, into 0.
                        var deltaMs = (cpuNow - prev.CpuTime).TotalMilliseconds;
                        cpuPercent = Math.Max(0, deltaMs / dtMs * 100);
                    }
                }
                string name;
                // The name is looked up again by id; a process that exited in the meantime is
                // listed as "???".
                try { name = System.Diagnostics.Process.GetProcessById(id).ProcessName; }
                catch { name = "???"; }

                list.Add(new Dictionary<string, object?>
                {
                    ["pid"]        = id,
                    ["name"]       = name,
                    ["cpuPercent"] = Math.Round(cpuPercent, 1),
                    ["ramMb"]      = ramNow,
                });
            }

            // Replace snapshot for next call.
            _cpuSnapshot.Clear();
            // The new snapshot holds only processes read this time, so PIDs that have exited drop
            // out.
            foreach (var (id, val) in current) _cpuSnapshot[id] = val;

            // Sort + top-N.
            var sorted = sortBy == "ram"
                ? list.OrderByDescending(x => x["ramMb"])
                : list.OrderByDescending(x => x["cpuPercent"]).ThenByDescending(x => x["ramMb"]);

            // ToList runs the sort and the Take while the lock is still held.
            return new { processes = sorted.Take(topN).ToList() };
        }
    }

    // ── Kill process ──────────────────────────────────────────────────────────

    private object KillProcess(JsonElement? p)
    {
        if (!MessageRouter.TryGetParam<int>(p, "pid", out var pid))
            throw new ProtocolException(MessageRouter.InvalidParams, "Missing parameter 'pid'");

        try
        {
            // GetProcessById throws ArgumentException when no process has that id; the handler
            // below maps it to "not found".
            using var proc = System.Diagnostics.Process.GetProcessById(pid);
            var name = proc.ProcessName;
            // Also terminates the process's descendants.
            proc.Kill(entireProcessTree: true);
            _log.Info($"Killed process {name} (PID {pid})");
            return new { success = true };
        }
        catch (ArgumentException)
        {
            throw new ProtocolException(MessageRouter.InternalError, $"Process {pid} not found");
        }
        catch (Exception ex)
        {
            // Any other failure, such as access being denied, is reported with the exception
            // message.
            throw new ProtocolException(MessageRouter.InternalError, "Kill failed: " + ex.Message);
        }
    }
}
