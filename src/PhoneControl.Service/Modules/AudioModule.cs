/*
 * Serves audio requests and pushes audio events for a remote control client on Windows, through
 * NAudio's Core Audio wrappers. HandleAsync validates parameters on the calling thread, then
 * queues most COM work onto one ComWorker thread, which owns the enumerator, the session, device
 * and master-endpoint caches, and the per-app routing object. A two-second timer polls app
 * sessions and pushes the list when it differs from the last one. An endpoint notification client
 * queues device and default-device changes to the same worker, which then pushes fresh device
 * lists. A master level and mute, plus a per-device base ratio, live in memory and in JSON files
 * under the roaming application data folder, and each active output endpoint is set to master
 * times its base. Presets store these levels with per-app volumes and output routing so they can
 * be replayed later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using PhoneControl.Service.Logging;
using PhoneControl.Service.Server;

namespace PhoneControl.Service.Modules;

/// <summary>
/// Audio module -- device detection + event-driven notifications
///
/// Detection:
///  - EnumerateAudioEndPoints(Active) for devices
///  - AudioSessionManager.Sessions for app mixers
///
/// Notifications:
///  - Volume/mute: AudioEndpointVolume.OnVolumeNotification → pushed directly
///  - Device added/removed/state changed and default device changes:
///    IMMNotificationClient → pushed via OnDevicesChanged
///
/// App mixers are polled every 2 seconds.
/// Heavy COM operations are dispatched through a COM-worker thread.
/// </summary>
public sealed class AudioModule : IDisposable
{
    private readonly FileLogger _log;
    /// <summary>
    /// Single worker thread whose Run method returns a Task for the queued delegate; the COM
    /// objects and caches below are used inside such delegates, so they are touched from that one
    /// thread.
    /// </summary>
    private readonly ComWorker _comWorker;

    /// <summary>
    /// Both stay null until the constructor's queued job runs; Enum throws and the pollers and
    /// event handlers return early while _enumerator is null.
    /// </summary>
    private MMDeviceEnumerator? _enumerator;   // created on worker thread
    private NotificationClient? _notify;       // created on worker thread

    /// <summary>
    /// Assigned after construction; while it is null, Push drops events silently.
    /// </summary>
    public MessageRouter? Router { get; set; }

    /// <summary>
    /// Last mixer list pushed by PollMixers and its comparison baseline; savePreset reads volumes
    /// and routing from it, so a preset records the state as of the last detected change rather
    /// than a fresh read.
    /// </summary>
    private List<MixerItem> _lastMixers = new();

    // Session cache -- COM thread only
    private readonly Dictionary<int, CachedSession> _sessionCache = new();
    /// <summary>
    /// GetMixers stamps every PID it sees with the current time before pruning, so in practice an
    /// entry survives a poll only if its PID was found in that poll.
    /// </summary>
    private static readonly TimeSpan SessionTtl = TimeSpan.FromSeconds(5);
    // Device cache -- COM thread only
    private readonly Dictionary<string, MMDevice> _deviceCache = new();

    /// <summary>
    /// Keeps the session object for a PID so SetMixer can change its volume without enumerating
    /// every endpoint; LastSeen is refreshed by each poll and each successful SetMixer call.
    /// </summary>
    private sealed class CachedSession
    {
        public AudioSessionControl Session = null!;
        public DateTime LastSeen;
        public string DeviceId = "";
    }

    /// <summary>
    /// Directions FindDevice scans, render first and then capture.
    /// </summary>
    private static readonly DataFlow[] AllFlows = { DataFlow.Render, DataFlow.Capture };

    // --- Master endpoint (COM thread only) -------------------------------
    private AudioEndpointVolume? _masterVolume;
    /// <summary>
    /// Default render endpoint whose volume events are forwarded; it is replaced together with
    /// _masterVolume by RefreshMasterVolumeLocked.
    /// </summary>
    private MMDevice? _masterDevice;
    /// <summary>
    /// Holds the handler attached to _masterVolume.OnVolumeNotification for as long as that
    /// endpoint is held.
    /// </summary>
    private AudioEndpointVolumeNotificationDelegate? _volumeDelegate;
    /// <summary>
    /// ID of the endpoint above; GetMaster compares it with the current default to decide whether
    /// to rebuild.
    /// </summary>
    private string? _masterDeviceId;

    // --- Per-app routing (COM thread only, lazy-init) -------------------
    private AudioPolicyConfig? _policyConfig;

    // --- Subscriptions ---------------------------------------------------
    private readonly object _subLock = new();

    // --- Input level polling ------------------------------------
    private readonly List<(Connection conn, string id)> _inputSubs = new();
    /// <summary>
    /// Capture devices kept alive between 200 ms level polls, keyed by device ID; entries belong to
    /// this cache and are disposed when it is invalidated.
    /// </summary>
    private readonly Dictionary<string, MMDevice> _inputDeviceCache = new();
    private Timer? _mixerTimer;
    /// <summary>
    /// The mixer timer runs for the module's lifetime, while this one exists only while at least
    /// one input-level subscription is registered.
    /// </summary>
    private Timer? _inputLevelTimer;
    /// <summary>
    /// Mirrors the number of entries in _inputSubs; it is changed with Interlocked so that
    /// subscribe sees the step from 0 to 1 and unsubscribe sees the step down to 0.
    /// </summary>
    private int _inputLevelSubscribers;

    // --- Master volume persistence ---------------------------------------
    private string _masterVolumeFile = "";
    /// <summary>
    /// Path of a JSON object that maps device ID to base ratio; both paths stay empty if
    /// InitMasterVolumePersistence fails before assigning them.
    /// </summary>
    private string _baseVolumesFile  = "";
    /// <summary>
    /// Master level in 0..1, full volume by default when no file exists or loading fails.
    /// </summary>
    private float  _masterValue   = 1.0f;
    private bool   _masterMuted   = false;
    /// <summary>
    /// Per-device base ratio in 0..1, keyed by endpoint ID; the level written to a device is master
    /// times this ratio.
    /// </summary>
    private Dictionary<string, float> _baseVolumes = new();

    /// <summary>
    /// The constructor does not wait for the COM setup it queues, so _enumerator may still be null
    /// when it returns.
    /// </summary>
    public AudioModule(FileLogger log)
    {
        _log = log;
        _comWorker = new ComWorker("COM-Worker", _log);
        // Runs before the worker job is queued, so the loaded master value and base ratios are
        // already in place when ApplyMasterToAllDevices runs on the worker.
        InitMasterVolumePersistence();

        // --- Initialize COM enumerator & notification on worker ----------
        _comWorker.Run(() =>
        {
            // Created inside the worker job, so the enumerator lives on the same thread as every
            // later call made through Enum.
            _enumerator = new MMDeviceEnumerator();
            _notify = new NotificationClient(this);
            try
            {
                // A registration failure is logged and tolerated: device and default changes then
                // produce no pushes, while requests and polling still work.
                _enumerator.RegisterEndpointNotificationCallback(_notify);
                _log.Info("Audio: endpoint notifications registered");
            }
            catch (Exception ex)
            {
                _log.Warn($"Endpoint notification registration failed: {ex.Message}");
            }
            // Apply persisted master volume to all active render devices.
            ApplyMasterToAllDevices();
        });

        // Poll session state (volume, mute, active) and push changes.
        // Device changes are handled by notifications + targeted event handlers.
        _mixerTimer = new Timer(_ => _comWorker.Run(PollMixers),
            null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    // ----------------------------------------------------------------
    // Master mute (on/off without touching base volumes)
    // ----------------------------------------------------------------

    public Task<object?> SetMasterMuteAsync(bool muted)
    {
        // Mute only zeroes the effective level; _masterValue and the base ratios are kept, so
        // unmuting restores each device to master times base.
        return _comWorker.Run(() =>
        {
            _masterMuted = muted;
            SaveMasterVolume();
            ApplyMasterToAllDevices();
            return (object?)new { success = true, muted = _masterMuted };
        });
    }

    // ----------------------------------------------------------------
    // Event push helper
    // ----------------------------------------------------------------

    private void Push(string name, object? data)
    {
        // Broadcasts through the router; with no router attached, the event is dropped.
        Router?.PushEvent(name, data);
    }

    // ----------------------------------------------------------------
    // Router Integration
    // ----------------------------------------------------------------

    public bool Supports(string method)
    {
        // Ordinal prefix test, so only the lower-case "audio." prefix matches; unknown names under
        // it reach HandleAsync and fail there with UnknownMethod.
        return method.StartsWith("audio.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Parameters are read and validated before anything is queued, so a missing or out-of-range
    /// parameter throws ProtocolException synchronously from this method rather than through the
    /// returned task.
    /// </summary>
    public Task<object?> HandleAsync(string method, JsonElement? p, Connection connection)
    {
        switch (method)
        {
            case "audio.getMasterVolume":
                return _comWorker.Run(() => { var (v, m) = GetMasterState(); return (object?)new { volume = v, muted = m }; });

            case "audio.setMasterVolume":
                {
                    var value = GetFloatParam(p, "value");
                    return _comWorker.Run(() =>
                    {
                        // Setting an absolute level always clears master mute, and the new value
                        // is persisted before it is applied to the devices.
                        _masterValue = value;
                        if (_masterMuted)
                            _log.Info("setMasterVolume: clearing active mute");
                        _masterMuted = false;
                        SaveMasterVolume();
                        ApplyMasterToAllDevices();
                        return (object?)new { success = true, volume = _masterValue, muted = false };
                    });
                }

            case "audio.adjustMasterVolume":
                {
                    if (!MessageRouter.TryGetParam<float>(p, "delta", out var delta))
                        throw new ProtocolException(MessageRouter.InvalidParams, "Missing or invalid parameter 'delta'");
                    // The delta is signed and both bounds are inclusive, unlike the 0..1 levels
                    // checked by GetFloatParam.
                    if (delta < -1.0f || delta > 1.0f)
                        throw new ProtocolException(MessageRouter.InvalidParams, "delta must be between -1.0 and 1.0");
                    return _comWorker.Run(() =>
                    {
                        // Clamped after adding: master 0.9 with delta 0.2 gives 1.1, which is
                        // stored as 1.0; master 0.1 with delta -0.3 stores 0.
                        _masterValue = Math.Clamp(_masterValue + delta, 0, 1);
                        if (_masterMuted)
                            _log.Info("adjustMasterVolume: clearing active mute");
                        _masterMuted = false;
                        SaveMasterVolume();
                        ApplyMasterToAllDevices();
                        return (object?)new { volume = _masterValue, muted = false };
                    });
                }

            case "audio.setMuted":
                {
                    var muted = GetBoolParam(p, "muted");
                    // Takes the same path as SetMasterMuteAsync, so mute is persisted and applied
                    // to every active output device, not to a single endpoint.
                    return SetMasterMuteAsync(muted);
                }

            case "audio.getMixers":
                // Reads sessions fresh on the worker; unlike the timer, this neither updates
                // _lastMixers nor pushes an event.
                return _comWorker.Run(() => (object?)new { mixers = GetMixers() });

            case "audio.setMixerVolume":
                {
                    var id = GetStringParam(p, "id");
                    var value = GetFloatParam(p, "value");
                    // Taken on the request thread, so queueWait measures how long the job waited
                    // behind other worker jobs.
                    var t0 = DateTime.UtcNow;
                    _log.Info($"[DIAG] setMixerVolume req: id={id} vol={value:F3}");
                    return _comWorker.Run(() =>
                    {
                        var tStart = DateTime.UtcNow;
                        var queueWaitMs = (tStart - t0).TotalMilliseconds;
                        // Evaluated before SetMixer because SetMixer removes a failing cached
                        // session; a non-numeric id is never a hit.
                        bool cacheHit = int.TryParse(id, out var parsedPid) && _sessionCache.ContainsKey(parsedPid);
                        // Sessions without a SimpleAudioVolume are left unchanged but are still
                        // reported as success.
                        SetMixer(id, s => { if (s.SimpleAudioVolume != null) s.SimpleAudioVolume.Volume = value; });
                        var t1 = DateTime.UtcNow;
                        _log.Info($"[DIAG] setMixerVolume done: id={id} cacheHit={cacheHit} queueWait={queueWaitMs:F0}ms comTime={(t1 - tStart).TotalMilliseconds:F0}ms total={(t1 - t0).TotalMilliseconds:F0}ms");
                        return (object?)new { success = true };
                    });
                }

            case "audio.setMixerMuted":
                {
                    var id = GetStringParam(p, "id");
                    var muted = GetBoolParam(p, "muted");
                    return _comWorker.Run(() =>
                    {
                        SetMixer(id, s => { if (s.SimpleAudioVolume != null) s.SimpleAudioVolume.Mute = muted; });
                        return (object?)new { success = true };
                    });
                }

            case "audio.getOutputDevices":
                return _comWorker.Run(() =>
                {
                    var (items, defaultId) = GetDevices(DataFlow.Render);
                    return (object?)new { devices = items, currentDefaultId = defaultId };
                });

            case "audio.setDefaultOutputDevice":
                {
                    var id = GetStringParam(p, "id");
                    // SetDefaultDevice applies the ID to all three roles, not only the multimedia
                    // role that GetDevices reports as default.
                    return _comWorker.Run(() => { SetDefaultDevice(DataFlow.Render, id); return (object?)new { success = true }; });
                }

            case "audio.getInputDevices":
                return _comWorker.Run(() =>
                {
                    var (items, defaultId) = GetDevices(DataFlow.Capture);
                    return (object?)new { devices = items, currentDefaultId = defaultId };
                });

            case "audio.setDefaultInputDevice":
                {
                    var id = GetStringParam(p, "id");
                    return _comWorker.Run(() => { SetDefaultDevice(DataFlow.Capture, id); return (object?)new { success = true }; });
                }

            case "audio.setDeviceVolume":
                {
                    var id = GetStringParam(p, "id");
                    var value = GetFloatParam(p, "value");
                    return _comWorker.Run(() =>
                    {
                        // The device object belongs to _deviceCache, so it is not disposed here.
                        var device = FindDevice(id) ?? throw new ProtocolException(-32001, "Device not found");
                        // Store the per-device base ratio (change only, not master!)
                        _baseVolumes[id] = value;
                        SaveBaseVolumes();
                        // Apply: master controls the overall level, device ratio scales it
                        var effective = _masterMuted ? 0f : Math.Clamp(_masterValue * value, 0f, 1f);
                        device.AudioEndpointVolume.MasterVolumeLevelScalar = effective;
                        // Device mute follows master mute, so while master is muted the new ratio
                        // is saved but the device stays at 0.
                        device.AudioEndpointVolume.Mute = _masterMuted;
                        return (object?)new { success = true };
                    });
                }

            case "audio.setDeviceMuted":
                {
                    var id = GetStringParam(p, "id");
                    var muted = GetBoolParam(p, "muted");
                    return _comWorker.Run(() =>
                    {
                        var device = FindDevice(id) ?? throw new ProtocolException(-32001, "Device not found");
                        // Sets only the hardware mute and leaves _masterMuted untouched; the next
                        // ApplyMasterToAllDevices call sets every render device's mute back to the
                        // master state.
                        device.AudioEndpointVolume.Mute = muted;
                        return (object?)new { success = true };
                    });
                }

            case "audio.getAppDevices":
                return _comWorker.Run(() => (object?)new { apps = GetAppDevices() });

            case "audio.setAppDevice":
                {
                    var pid = GetIntParam(p, "pid");
                    var deviceId = GetStringParam(p, "deviceId");
                    // Any non-null "flow" string is passed through as given; only a missing or
                    // null value falls back to "render".
                    var flow = "render";
                    if (MessageRouter.TryGetParam<string>(p, "flow", out var f) && f != null)
                        flow = f;
                    // Zero, negative and 4 are rejected before any work is queued.
                    if (pid <= 0 || pid == 4)
                        throw new ProtocolException(MessageRouter.InvalidParams, "Invalid PID");
                    return _comWorker.Run(() =>
                    {
                        // Existence is checked against active render and capture endpoints alike,
                        // not against the requested flow.
                        if (!DeviceExists(deviceId))
                            throw new ProtocolException(-32001, "Device not found");
                        // Throws if routing cannot be initialized, and the next request tries
                        // again.
                        EnsurePolicyConfig();
                        if (!_policyConfig!.SetAppDevice(pid, flow, deviceId, out var psError))
                            throw new ProtocolException(MessageRouter.InternalError, $"Per-app routing failed: {psError}");
                        _log.Info($"Per-app device set: PID {pid} → {deviceId} ({flow})");
                        return (object?)new { success = true };
                    });
                }

            case "audio.clearAppDevice":
                {
                    var pid = GetIntParam(p, "pid");
                    var flow = "render";
                    if (MessageRouter.TryGetParam<string>(p, "flow", out var f) && f != null)
                        flow = f;
                    if (pid <= 0 || pid == 4)
                        throw new ProtocolException(MessageRouter.InvalidParams, "Invalid PID");
                    return _comWorker.Run(() =>
                    {
                        EnsurePolicyConfig();
                        // Passing null as the device ID removes the per-app assignment instead of
                        // setting one.
                        if (!_policyConfig!.SetAppDevice(pid, flow, null, out var caError))
                            throw new ProtocolException(MessageRouter.InternalError, $"Clear routing failed: {caError}");
                        _log.Info($"Per-app device cleared: PID {pid} ({flow})");
                        return (object?)new { success = true };
                    });
                }

            case "audio.getAppDevice":
                {
                    var pid = GetIntParam(p, "pid");
                    var flow = "render";
                    if (MessageRouter.TryGetParam<string>(p, "flow", out var f) && f != null)
                        flow = f;
                    if (pid <= 0 || pid == 4)
                        throw new ProtocolException(MessageRouter.InvalidParams, "Invalid PID");
                    return _comWorker.Run(() =>
                    {
                        EnsurePolicyConfig();
                        var routedId = _policyConfig!.GetAppDevice(pid, flow, out var gaError);
                        // A null ID without error text is returned as null, meaning the app has no
                        // routing of its own; only a null with an error message fails the request.
                        if (routedId == null && !string.IsNullOrEmpty(gaError))
                            throw new ProtocolException(MessageRouter.InternalError, gaError);
                        return (object?)new { routedDeviceId = routedId };
                    });
                }

            // --- Level Meter (IAudioMeterInformation) ----------------

            case "audio.subscribeInputLevel":
                {
                    var id = GetStringParam(p, "id");
                    return _comWorker.Run(() =>
                    {
                        // The lookup only rejects unknown IDs; level polling reopens the device
                        // through the capture-only input cache.
                        var dev = FindDevice(id)
                            ?? throw new ProtocolException(-32001, "Device not found");

                        lock (_subLock)
                        {
                            // The same connection may subscribe to the same ID more than once;
                            // each call adds an entry and increments the counter.
                            _inputSubs.Add((connection, id));
                        }

                        var count = Interlocked.Increment(ref _inputLevelSubscribers);
                        // Only the step from 0 to 1 starts the timer, and StartInputLevelTimer
                        // also returns early if a timer already exists.
                        if (count == 1)
                            StartInputLevelTimer();

                        _log.Info($"Input level subscription: {id} (subscribers={count})");
                        return (object?)new { success = true };
                    });
                }

            case "audio.unsubscribeInputLevel":
                {
                    // This branch runs on the calling thread and queues nothing; it touches only
                    // the locked list, the counter and the timer.
                    var id = GetStringParam(p, "id");

                    int removed;
                    lock (_subLock)
                    {
                        // Removes every entry for this connection and ID at once, so two earlier
                        // subscriptions are undone by one call and the counter drops by 2.
                        removed = _inputSubs.RemoveAll(s => ReferenceEquals(s.conn, connection) && s.id == id);
                    }

                    // When nothing was removed the counter is only read, so unsubscribing an
                    // unknown ID never moves the count or stops the timer.
                    var count = removed > 0
                        ? Interlocked.Add(ref _inputLevelSubscribers, -removed)
                        : Volatile.Read(ref _inputLevelSubscribers);
                    if (removed > 0 && count == 0)
                    {
                        StopInputLevelTimer();
                    }

                    _log.Info($"Input level unsubscription: {id} (subscribers={count})");
                    return Task.FromResult<object?>(new { success = true });
                }

            // --- Audio Presets ---------------------------------------

            case "audio.savePreset":
                {
                    var name = GetStringParam(p, "name");
                    return _comWorker.Run(() =>
                    {
                        // App volumes come from _lastMixers keyed by PID string, routing holds
                        // only apps that have a render routing, and master values come from
                        // memory.
                        var preset = new PresetData
                        {
                            Name = name,
                            MasterValue = _masterValue,
                            MasterMuted = _masterMuted,
                            MixerVolumes = _lastMixers.ToDictionary(m => m.Id, m => m.Volume),
                            AppRouting = _lastMixers
                                .Where(m => m.RoutedOutputDeviceId != null)
                                .ToDictionary(m => m.Id, m => m.RoutedOutputDeviceId!),
                        };
                        // Read-modify-write of the whole file: a preset with the same name is
                        // replaced, and a file that cannot be read is treated as empty and
                        // overwritten.
                        var presets = LoadPresets();
                        presets[name] = preset;
                        SavePresets(presets);
                        _log.Info($"Preset saved: {name}");
                        return (object?)new { success = true, name };
                    });
                }

            case "audio.applyPreset":
                {
                    var name = GetStringParam(p, "name");
                    return _comWorker.Run(() =>
                    {
                        var presets = LoadPresets();
                        if (!presets.TryGetValue(name, out var preset))
                            throw new ProtocolException(MessageRouter.InvalidParams, $"Preset not found: {name}");
                        // Restore order is master state first, then app volumes by PID, then
                        // render routing.
                        _masterValue = preset.MasterValue;
                        _masterMuted = preset.MasterMuted;
                        SaveMasterVolume();
                        ApplyMasterToAllDevices();
                        // Keys are the PIDs from save time: a PID now owned by a different process
                        // gets the stored volume, and failures are skipped one by one.
                        foreach (var (pid, vol) in preset.MixerVolumes)
                        {
                            try { SetMixer(pid, s => { if (s.SimpleAudioVolume != null) s.SimpleAudioVolume.Volume = vol; }); }
                            catch { /* process may no longer be running */ }
                        }
                        // EnsurePolicyConfig may throw here, after master and mixer volumes have
                        // already been applied; it is called only when there is routing to
                        // restore.
                        if (preset.AppRouting.Count > 0) EnsurePolicyConfig();
                        foreach (var (pid, devId) in preset.AppRouting)
                        {
                            try
                            {
                                // Non-numeric keys are skipped, and the result and error text from
                                // SetAppDevice are ignored.
                                if (int.TryParse(pid, out var parsedPid))
                                    _policyConfig!.SetAppDevice(parsedPid, "render", devId, out _);
                            }
                            catch { /* process may no longer be running */ }
                        }
                        _log.Info($"Preset applied: {name}");
                        return (object?)new { success = true, name };
                    });
                }

            case "audio.listPresets":
                // Reads the file directly on the calling thread with no COM work; a file that
                // cannot be read yields an empty list.
                return Task.FromResult<object?>(new { presets = LoadPresets().Keys.ToList() });

            case "audio.deletePreset":
                {
                    var name = GetStringParam(p, "name");
                    // Also runs on the calling thread; if the file cannot be parsed, LoadPresets
                    // returns an empty dictionary and the name is reported as not found.
                    var presets = LoadPresets();
                    if (!presets.Remove(name))
                        throw new ProtocolException(MessageRouter.InvalidParams, $"Preset not found: {name}");
                    SavePresets(presets);
                    _log.Info($"Preset deleted: {name}");
                    return Task.FromResult<object?>(new { success = true });
                }

            default:
                throw new ProtocolException(MessageRouter.UnknownMethod, $"Unknown method: {method}");
        }
    }

    // ---- Parameter extraction helpers ----

    private static float GetFloatParam(JsonElement? p, string name)
    {
        // Both bounds are inclusive: 0.0 and 1.0 are accepted, 1.01 is rejected.
        if (!MessageRouter.TryGetParam<float>(p, name, out var v))
            throw new ProtocolException(MessageRouter.InvalidParams, $"Missing or invalid parameter '{name}'");
        if (v < 0.0f || v > 1.0f)
            throw new ProtocolException(MessageRouter.InvalidParams, $"'{name}' must be between 0.0 and 1.0");
        return v;
    }

    private static bool GetBoolParam(JsonElement? p, string name)
    {
        if (!MessageRouter.TryGetParam<bool>(p, name, out var v))
            throw new ProtocolException(MessageRouter.InvalidParams, $"Missing or invalid parameter '{name}'");
        return v;
    }

    private static string GetStringParam(JsonElement? p, string name)
    {
        // A missing parameter and a JSON null both fail; an empty string passes through.
        return MessageRouter.GetParam<string>(p, name)
            ?? throw new ProtocolException(MessageRouter.InvalidParams, $"Missing or invalid parameter '{name}'");
    }

    private static int GetIntParam(JsonElement? p, string name)
    {
        if (!MessageRouter.TryGetParam<int>(p, name, out var v))
            throw new ProtocolException(MessageRouter.InvalidParams, $"Missing or invalid parameter '{name}'");
        return v;
    }

    // ---- Preset persistence -------------------------------------------------

    private static string PresetFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PhoneControl", "presets.json");

    /// <summary>
    /// Any failure, including a missing folder, an unreadable file or malformed JSON, returns an
    /// empty dictionary instead of throwing, and a JSON null also becomes empty.
    /// </summary>
    private Dictionary<string, PresetData> LoadPresets()
    {
        try
        {
            if (!File.Exists(PresetFilePath)) return new();
            var json = File.ReadAllText(PresetFilePath);
            return JsonSerializer.Deserialize<Dictionary<string, PresetData>>(json) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// With no argument the current file is reloaded and rewritten; the folder is created if
    /// needed, and write errors reach the caller, unlike in SaveMasterVolume.
    /// </summary>
    private void SavePresets(Dictionary<string, PresetData>? presets = null)
    {
        var toWrite = presets ?? LoadPresets();
        Directory.CreateDirectory(Path.GetDirectoryName(PresetFilePath)!);
        var json = JsonSerializer.Serialize(toWrite,
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(PresetFilePath, json);
    }

    /// <summary>
    /// Throws until the constructor's worker job has created the enumerator.
    /// </summary>
    private MMDeviceEnumerator Enum =>
        _enumerator ?? throw new InvalidOperationException("Enumerator not initialized");

    // ----------------------------------------------------------------
    // Master-volume persistence
    // ----------------------------------------------------------------

    private void InitMasterVolumePersistence()
    {
        // Any exception resets master to 1.0 unmuted, but base ratios read before the failure are
        // kept.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PhoneControl");
            Directory.CreateDirectory(dir);
            _masterVolumeFile = Path.Combine(dir, "master_volume.json");
            _baseVolumesFile  = Path.Combine(dir, "device_base_volumes.json");

            if (File.Exists(_masterVolumeFile))
            {
                var json = File.ReadAllText(_masterVolumeFile);
                var doc  = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("value", out var vEl))
                    _masterValue = Math.Clamp((float)vEl.GetDouble(), 0f, 1f);
                if (doc.RootElement.TryGetProperty("muted", out var mEl))
                    _masterMuted = mEl.GetBoolean();
                _log.Info($"Master volume loaded: value={_masterValue:F3}, muted={_masterMuted}");
            }
            else
            {
                _log.Info("Master volume file not found – defaulting to 100%");
            }

            if (File.Exists(_baseVolumesFile))
            {
                var json = File.ReadAllText(_baseVolumesFile);
                var doc  = JsonDocument.Parse(json);
                foreach (var prop in doc.RootElement.EnumerateObject())
                    _baseVolumes[prop.Name] = Math.Clamp((float)prop.Value.GetDouble(), 0f, 1f);
                _log.Info($"Base volumes loaded: {_baseVolumes.Count} devices");
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"Failed to load master volume persistence: {ex.Message}");
            _masterValue = 1.0f;
            _masterMuted = false;
        }
    }

    /// <summary>
    /// Writes {"value":…,"muted":…}, the shape InitMasterVolumePersistence reads; errors are only
    /// logged, so a request still succeeds when persistence fails.
    /// </summary>
    private void SaveMasterVolume()
    {
        try
        {
            var obj  = new { value = _masterValue, muted = _masterMuted };
            var json = JsonSerializer.Serialize(obj);
            File.WriteAllText(_masterVolumeFile, json);
        }
        catch (Exception ex)
        {
            _log.Warn($"Failed to save master volume: {ex.Message}");
        }
    }

    private void SaveBaseVolumes()
    {
        try
        {
            // The whole dictionary is rewritten each time, and errors are only logged.
            var json = JsonSerializer.Serialize(_baseVolumes);
            File.WriteAllText(_baseVolumesFile, json);
        }
        catch (Exception ex)
        {
            _log.Warn($"Failed to save base volumes: {ex.Message}");
        }
    }

    /// <summary>
    /// Set master volume on every active render endpoint to the current
    /// master value scaled by the device's base ratio.
    /// </summary>
    private void ApplyMasterToAllDevices()
    {
        // Only active render endpoints are touched, so capture devices keep their own levels.
        foreach (var dev in Enum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            try
            {
                var id = dev.ID;
                var vol = dev.AudioEndpointVolume;

                // A device without a stored base adopts its current level
                // as base; a current level of 0 falls back to base 1.0.
                if (!_baseVolumes.TryGetValue(id, out var baseVol))
                {
                    // For a device at 0.6 with no stored base and master 1.0, base 0.6 is stored
                    // and 0.6 is written back, so the first pass leaves the device where it was.
                    var currentHw = vol.MasterVolumeLevelScalar;
                    if (currentHw > 0f)
                    {
                        baseVol = currentHw;
                        _baseVolumes[id] = baseVol;
                    }
                    else
                    {
                        // This fallback is not stored, so the next call reads the hardware level
                        // again.
                        baseVol = 1.0f;
                        _log.Info("ApplyMasterToAllDevices: device at 0%, using fallback base=1.0");
                    }
                }

                // Master 0.5 with base 0.8 writes 0.4; with master muted, every device gets 0 and
                // hardware mute.
                var effective = _masterMuted ? 0f : Math.Clamp(_masterValue * baseVol, 0f, 1f);
                vol.MasterVolumeLevelScalar = effective;
                vol.Mute = _masterMuted;
            }
            catch { /* skip devices that become unavailable */ }
            finally { dev.Dispose(); }
        }
        // Persists bases adopted in this pass, so later passes keep using the level each device
        // had when it was first seen.
        SaveBaseVolumes();
        _log.Info($"ApplyMasterToAllDevices: master={_masterValue:F3}, muted={_masterMuted}");
    }

    /// <summary>
    /// Hardware levels are not read here, so volume changes made outside this module are not
    /// reflected.
    /// </summary>
    private (float volume, bool muted) GetMasterState()
    {
        // Master state is kept in memory and persisted to disk on explicit
        // set/adjust/mute only.
        return (_masterValue, _masterMuted);
    }

    /// <summary>
    /// Reads the current default render ID on each call and rebuilds only when no endpoint is held
    /// or the ID differs; a failed lookup leaves the ID null, which forces a rebuild, and if that
    /// also fails this throws ProtocolException.
    /// </summary>
    private AudioEndpointVolume GetMaster()
    {
        // Cheaply check if the default endpoint changed (no create-destroy churn)
        string? currentDefaultId = null;
        try
        {
            currentDefaultId = Enum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID;
        }
        catch { }

        if (_masterVolume == null || _masterDeviceId != currentDefaultId)
        {
            RefreshMasterVolumeLocked();
        }

        return _masterVolume
            ?? throw new ProtocolException(-32001, "No default output device");
    }

    /// <summary>Refreshes the master volume endpoint. Must run on COM worker.</summary>
    private void RefreshMasterVolumeLocked()
    {
        // The old endpoint objects are released before the new ones are fetched; if fetching
        // fails, both stay null while _masterDeviceId keeps the previous ID.
        try
        {
            // Tear down old
            _masterVolume?.Dispose();
            _masterVolume = null;
            _volumeDelegate = null;
            _masterDevice?.Dispose();
            _masterDevice = null;
            // Acquire new
            _masterDevice = Enum.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            _masterDeviceId = _masterDevice.ID;
            _masterVolume = _masterDevice.AudioEndpointVolume;
            _volumeDelegate = OnMasterVolumeChanged;
            // From here on, any hardware volume change on the default output raises
            // OnMasterVolumeChanged.
            _masterVolume.OnVolumeNotification += _volumeDelegate;
        }
        catch (Exception ex)
        {
            _log.Warn($"Could not get master volume: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on whatever thread the endpoint raises the callback on, not on the worker, and pushes
    /// the hardware level and mute as reported rather than _masterValue.
    /// </summary>
    private void OnMasterVolumeChanged(AudioVolumeNotificationData data)
    {
        try
        {
            Push("audio.masterVolumeChanged", new
            {
                volume = data.MasterVolume,
                muted = data.Muted
            });
        }
        catch { /* swallow -- notification must not crash audio thread */ }
    }

    // ----------------------------------------------------------------
    // Mixers (apps with audio)
    // ----------------------------------------------------------------

    private List<MixerItem> GetMixers()
    {
        // seenPids dedupes across endpoints, so an app with sessions on two outputs appears once,
        // under the first device enumerated; currentPids decides which cache entries survive the
        // prune below.
        var items = new List<MixerItem>();
        var seenPids = new HashSet<int>();
        var currentPids = new HashSet<int>();
            foreach (var dev in Enum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            try
            {
                var devId = dev.ID;
                var devName = dev.FriendlyName;
                var mgr = dev.AudioSessionManager;
                try
                {
                    for (int i = 0; i < mgr.Sessions.Count; i++)
                    {
                        try
                        {
                            var session = mgr.Sessions[i];
                            var pid = (int)session.GetProcessID;
                            // Sessions with PID 0 or lower, and later sessions of a PID already
                            // listed, are skipped.
                            if (pid <= 0 || seenPids.Contains(pid)) continue;
                            seenPids.Add(pid);
                            currentPids.Add(pid);
                            var vol = session.SimpleAudioVolume;
                            // Active means a current peak above 0.01 on the 0..1 meter scale, so
                            // near-silent sessions count as idle.
                            items.Add(new MixerItem
                            {
                                Id = pid.ToString(),
                                Name = ProcessName(pid),
                                Volume = vol?.Volume ?? 0,
                                Muted = vol?.Mute ?? false,
                                Active = session.AudioMeterInformation.MasterPeakValue > 0.01f,
                                DeviceId = devId,
                                DeviceName = devName,
                            });
                            // Each poll replaces the cache entry with the freshly enumerated
                            // session object, so SetMixer uses the most recent one.
                            _sessionCache[pid] = new CachedSession { Session = session, DeviceId = devId, LastSeen = DateTime.UtcNow };
                        }
                        catch { }
                    }
                }
                finally { mgr.Dispose(); }
            }
            catch { }
            finally { dev.Dispose(); }
        }
        // Remove sessions that have ended
        var now = DateTime.UtcNow;
        // ToList snapshots the keys first, because a dictionary cannot be changed while its Keys
        // are being enumerated.
        foreach (var pid in _sessionCache.Keys.Where(pid => !currentPids.Contains(pid) || (now - _sessionCache[pid].LastSeen) > SessionTtl).ToList())
            _sessionCache.Remove(pid);

        // Attach per-app routing info (only if policy config is active)
        if (_policyConfig != null)
        {
            // Both routed IDs stay null until per-app routing has been initialized by a routing
            // request or a preset; after that, each app is queried for both directions.
            foreach (var m in items)
            {
                int pid = int.TryParse(m.Id, out var p) ? p : 0;
                if (pid > 0)
                {
                    m.RoutedOutputDeviceId = _policyConfig.GetAppDevice(pid, "render", out _);
                    m.RoutedInputDeviceId = _policyConfig.GetAppDevice(pid, "capture", out _);
                }
            }
        }

        return items;
    }
    /// <summary>
    /// A process named foo gives "foo.exe"; an exited or inaccessible process falls back to the PID
    /// text, for example "1234".
    /// </summary>
    private static string ProcessName(int pid)
    {
        try
        {
            using var proc = Process.GetProcessById(pid);
            return proc.ProcessName + ".exe";
        }
        catch { return pid.ToString(); }
    }

    /// <summary>
    /// Does nothing until COM init has run, and errors are logged so the timer keeps firing.
    /// </summary>
    private void PollMixers()
    {
        if (_enumerator == null) return;
        try
        {
            var t0 = DateTime.UtcNow;
            var current = GetMixers();
            var tGm = DateTime.UtcNow;
            // The baseline and the push change together, so an unchanged poll neither pushes nor
            // replaces _lastMixers.
            if (MixersChanged(current, _lastMixers))
            {
                _lastMixers = current;
                _log.Info($"[DIAG] PollMixers: CHANGED → pushing mixersChanged ({current.Count} items, enum={(tGm - t0).TotalMilliseconds:F0}ms)");
                Push("audio.mixersChanged", new { mixers = current });
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"[DIAG] PollMixers error: {ex.Message}");
        }
    }

    /// <summary>
    /// IDs are unique because GetMixers dedupes PIDs, so ToDictionary cannot hit a duplicate key,
    /// and with equal counts, finding every current ID means both lists hold the same apps. A
    /// volume move of 0.0005 is ignored, while 0.002 or any other field difference counts as a
    /// change.
    /// </summary>
    private static bool MixersChanged(List<MixerItem> current, List<MixerItem> previous)
    {
        if (current.Count != previous.Count)
            return true;

        var old = previous.ToDictionary(x => x.Id);
        foreach (var m in current)
        {
            if (!old.TryGetValue(m.Id, out var o))
                return true;
            if (Math.Abs(m.Volume - o.Volume) > 0.001f ||
                m.Muted != o.Muted ||
                m.Active != o.Active ||
                m.Name != o.Name ||
                m.DeviceId != o.DeviceId ||
                m.DeviceName != o.DeviceName)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The fast path uses the cached session for the PID; if the action throws, the entry is
    /// dropped and a full scan of active render endpoints follows, acting on the first session
    /// whose PID text equals id.
    /// </summary>
    private void SetMixer(string id, Action<AudioSessionControl> action)
    {
        if (int.TryParse(id, out var pid) && _sessionCache.TryGetValue(pid, out var cached))
        {
            try
            {
                action(cached.Session);
                cached.LastSeen = DateTime.UtcNow;
                return;
            }
            catch
            {
                _sessionCache.Remove(pid);
            }
        }
        // Full enumeration fallback
        try
        {
            foreach (var dev in Enum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                try
                {
                    var mgr = dev.AudioSessionManager;
                    try
                    {
                        for (int i = 0; i < mgr.Sessions.Count; i++)
                        {
                            var session = mgr.Sessions[i];
                            // Compares text, so "0123" never matches PID 123 here, even though
                            // int.TryParse accepts it on the cache path, and a non-numeric id
                            // always ends in not found.
                            if (session.GetProcessID.ToString() == id)
                            {
                                action(session);
                                return;
                            }
                        }
                    }
                    finally { mgr.Dispose(); }
                }
                catch { }
                finally { dev.Dispose(); }
            }
        }
        catch (ProtocolException) { throw; }
        catch (Exception ex)
        {
            throw new ProtocolException(MessageRouter.InternalError, $"Mixer error: {ex.Message}");
        }
        // Reached when no session matched on any active render endpoint.
        throw new ProtocolException(-32001, "Mixer (process) not found");
    }

    // ----------------------------------------------------------------
    // Devices
    // ----------------------------------------------------------------

    private (List<DeviceItem> items, string defaultId) GetDevices(DataFlow flow)
    {
        // defaultId stays empty when the default lookup for this flow fails.
        var defaultId = "";
        try { defaultId = Enum.GetDefaultAudioEndpoint(flow, Role.Multimedia).ID; } catch { }

        var items = new List<DeviceItem>();
        // Devices that throw while their name or volume is read are left out of the list.
        foreach (var dev in Enum.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            try
            {
                var id = dev.ID;
                var vol = dev.AudioEndpointVolume;
                items.Add(new DeviceItem
                {
                    Id = id,
                    Name = dev.FriendlyName,
                    IsDefault = id == defaultId,
                    Volume = vol.MasterVolumeLevelScalar,
                    Muted = vol.Mute,
                });
            }
            catch { }
        }
        return (items, defaultId);
    }

    /// <summary>
    /// Find a device by scanning all active endpoints.
    /// Enumerated devices are cached to avoid redundant enumeration.
    /// </summary>
    private MMDevice? FindDevice(string id)
    {
        // Check cache first
        if (_deviceCache.TryGetValue(id, out var cached) && cached != null)
            return cached;

        // Cache miss -> clear stale entries, re-enumerate
        _deviceCache.Clear();
        // On a miss the cache is cleared and both flows are scanned, caching each device passed
        // until the match; returned objects belong to the cache and are disposed by
        // InvalidateDeviceCache, so callers must not dispose them.
        foreach (var flow in AllFlows)
        {
            try
            {
                foreach (var dev in Enum.EnumerateAudioEndPoints(flow, DeviceState.Active))
                {
                    _deviceCache[dev.ID] = dev;
                    if (dev.ID == id)
                        return dev;
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>Check if a device ID exists, using the device cache first.</summary>
    private bool DeviceExists(string id)
    {
        // A cached ID answers without any COM call; otherwise FindDevice re-enumerates, which also
        // refills the cache.
        return _deviceCache.ContainsKey(id) || FindDevice(id) != null;
    }

    // ----------------------------------------------------------------
    // Per-app routing (lazy init, COM thread)
    // ----------------------------------------------------------------

    private void EnsurePolicyConfig()
    {
        // Created once and reused; on failed init the field is reset to null, so each later call
        // retries and throws again until init succeeds.
        if (_policyConfig == null)
        {
            _policyConfig = new AudioPolicyConfig();
            if (!_policyConfig.TryInit(out var err))
            {
                _log.Warn($"AudioPolicyConfig init failed: {err} – falling back to ms-settings");
                _policyConfig = null;
                throw new ProtocolException(MessageRouter.InternalError, $"Per-app routing not available: {err}");
            }
            _log.Info("AudioPolicyConfig initialized (per-app routing enabled)");
        }
    }

    // ----------------------------------------------------------------
    // App Devices (per-process audio endpoint routing)
    // ----------------------------------------------------------------

    /// <summary>
    /// Returns active audio sessions with per-app device info,
    /// including the routed output device per app when routing is active.
    /// </summary>
    private List<AppDeviceItem> GetAppDevices()
    {
        // Lists each PID once with its render routing, like GetMixers, but neither fills nor
        // prunes the session cache, and routing stays null when per-app routing has not been
        // initialized.
        var items = new List<AppDeviceItem>();
        var seenPids = new HashSet<int>();

        foreach (var dev in Enum.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            try
            {
                var devId = dev.ID;
                var devName = dev.FriendlyName;
                var mgr = dev.AudioSessionManager;
                try
                {
                    for (int i = 0; i < mgr.Sessions.Count; i++)
                    {
                        try
                        {
                            var session = mgr.Sessions[i];
                            var pid = (int)session.GetProcessID;
                            if (pid <= 0 || seenPids.Contains(pid)) continue;
                            seenPids.Add(pid);

                            // Query routing preference via IAudioPolicyConfig
                            string? routedDeviceId = null;
                            if (_policyConfig != null)
                                routedDeviceId = _policyConfig.GetAppDevice(pid, "render", out _);

                            var vol = session.SimpleAudioVolume;
                            items.Add(new AppDeviceItem
                            {
                                Pid = pid,
                                Name = ProcessName(pid),
                                DeviceId = devId,
                                DeviceName = devName,
                                Volume = vol?.Volume ?? 0,
                                Muted = vol?.Mute ?? false,
                                RoutedDeviceId = routedDeviceId,
                            });
                        }
                        catch { }
                    }
                }
                finally { mgr.Dispose(); }
            }
            catch { }
            finally { dev.Dispose(); }
        }

        return items;
    }

    /// <summary>
    /// Validates the ID, then sets it as default for the console, multimedia and communications
    /// roles in that order; a nonzero HRESULT stops the loop, so roles set before the failure stay
    /// changed.
    /// </summary>
    private void SetDefaultDevice(DataFlow flow, string id)
    {
        if (!DeviceExists(id))
            throw new ProtocolException(-32001, "Device not found");

        IPolicyConfig? policyConfig = null;
        try
        {
            policyConfig = (IPolicyConfig)new CPolicyConfigClient();
            // Set as default for all roles via PolicyConfig API.
            var roles = new[] { ERole.eConsole, ERole.eMultimedia, ERole.eCommunications };
            foreach (var role in roles)
            {
                var hr = policyConfig.SetDefaultEndpoint(id, role);
                if (hr != 0)
                    throw new ProtocolException(MessageRouter.InternalError,
                        $"SetDefaultEndpoint({role}) failed (HRESULT 0x{hr:X8})");
            }
        }
        catch (ProtocolException) { throw; }
        catch (Exception ex)
        {
            throw new ProtocolException(MessageRouter.InternalError, $"SetDefaultDevice error: {ex.Message}");
        }
        finally
        {
            // Released in finally on success and failure alike.
            if (policyConfig != null && Marshal.IsComObject(policyConfig))
                Marshal.ReleaseComObject(policyConfig);
        }

        // On a render change the master endpoint is rebuilt right away; the default-change
        // notification, if registered, triggers the same refresh again on the worker.
        _log.Info($"Default {flow} device set to {id}");

        // Direct refresh for immediate UI feedback (COM thread)
        if (flow == DataFlow.Render)
            RefreshMasterVolumeLocked();

        // Cached device objects are disposed so the next FindDevice re-enumerates.
        InvalidateDeviceCache();
    }

    /// <summary>
    /// Disposes cached device objects before clearing, and also drops the capture-level cache.
    /// </summary>
    private void InvalidateDeviceCache()
    {
        foreach (var dev in _deviceCache.Values)
            try { dev.Dispose(); } catch { }
        _deviceCache.Clear();
        InvalidateInputDeviceCache();
    }

    /// <summary>
    /// The lock and the null check keep a second timer from being created; each tick only queues
    /// PollInputLevels on the worker, every 200 ms.
    /// </summary>
    private void StartInputLevelTimer()
    {
        lock (_subLock)
        {
            if (_inputLevelTimer != null) return;

            _inputLevelTimer = new Timer(_ => _comWorker.Run(PollInputLevels),
                null, TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(200));
            _log.Info("Input level timer started (5 Hz)");
        }
    }

    /// <summary>
    /// Shares _subLock with StartInputLevelTimer and Dispose, so start, stop and dispose cannot
    /// interleave on the field.
    /// </summary>
    private void StopInputLevelTimer()
    {
        lock (_subLock)
        {
            if (_inputLevelTimer == null) return;
            try { _inputLevelTimer.Dispose(); } catch { }
            _inputLevelTimer = null;
            _log.Info("Input level timer stopped (no subscribers)");
        }
    }

    /// <summary>
    /// Reading AudioMeterInformation probes the cached device; if that fails, the entry is disposed
    /// and removed and only capture endpoints are rescanned, with non-matching ones disposed. The
    /// result is null when the ID is not an active capture device.
    /// </summary>
    private MMDevice? GetCachedInputDevice(string id)
    {
        if (_inputDeviceCache.TryGetValue(id, out var cached))
        {
            try
            {
                _ = cached.AudioMeterInformation; // verify device alive
                return cached;
            }
            catch
            {
                try { cached.Dispose(); } catch { }
                _inputDeviceCache.Remove(id);
            }
        }

        try
        {
            foreach (var dev in Enum.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                if (dev.ID == id)
                {
                    _inputDeviceCache[id] = dev;
                    return dev;
                }
                dev.Dispose();
            }
        }
        catch { }

        return null;
    }

    private void InvalidateInputDeviceCache()
    {
        foreach (var dev in _inputDeviceCache.Values)
            try { dev.Dispose(); } catch { }
        _inputDeviceCache.Clear();
    }

    private void PollInputLevels()
    {
        if (_enumerator == null) return;

        List<(Connection conn, string id)> subs;
        // Snapshot taken under the lock, so subscribe and unsubscribe can change the list while
        // levels are being sent.
        lock (_subLock) { subs = _inputSubs.ToList(); }
        if (subs.Count == 0) return;

        foreach (var (conn, id) in subs)
        {
            try
            {
                var device = GetCachedInputDevice(id);
                // Unknown or inactive IDs are skipped silently on each tick.
                if (device == null) continue;

                var peak = device.AudioMeterInformation.MasterPeakValue;
                _log.Info($"[inputLevel] {id} = {peak:F4}");
                // Sent only to the subscribing connection, not broadcast through the router; a
                // connection subscribed twice to the same ID gets the value twice per tick.
                conn.SendEvent("audio.inputLevel", new { id, value = peak });
            }
            catch { }
        }
    }

    /// <summary>
    /// Device state changed (added/removed/stateChanged).
    /// Pushes the updated device list; runs on the COM worker.
    /// </summary>
    internal void HandleDeviceEvent(string deviceId, string eventType)
    {
        // Clears the device, input and session caches before anything else, since any of them may
        // hold objects for the changed device.
        if (_enumerator == null) return;
        try
        {
            InvalidateDeviceCache();
            _sessionCache.Clear();

            // The device may have been added or removed.  Determine its
            // data-flow direction so we can push the correct list.
            var flow = DataFlow.Render;
            var found = false;
            try
            {
                // The device is looked up only for its direction; if the lookup throws, nothing is
                // pushed for this event.
                var dev = Enum.GetDevice(deviceId);
                flow = dev.DataFlow;
                dev.Dispose();
                found = true;
            }
            catch { /* device may have been removed */ }

            if (found)
                OnDevicesChanged(flow);
        }
        catch (Exception ex)
        {
            _log.Warn($"HandleDeviceEvent failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Default endpoint changed in Windows (e.g. user chose a different sound card).
    /// The data-flow direction tells us whether this was render (master volume)
    /// or capture.
    /// </summary>
    internal void HandleDefaultDeviceChanged(DataFlow flow, string deviceId)
    {
        // The role is not passed in, so a default change reported for several roles rebuilds the
        // master endpoint and pushes the list once per report.
        if (_enumerator == null) return;
        try
        {
            if (flow == DataFlow.Render)
            {
                // Wipe stale master-volume endpoint so the UI sees fresh data
                RefreshMasterVolumeLocked();
            }
            OnDevicesChanged(flow);
        }
        catch (Exception ex)
        {
            _log.Warn($"HandleDefaultDeviceChanged failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Re-enumerates the whole list for the direction and pushes it together with the current
    /// default ID; failures are logged, not thrown.
    /// </summary>
    private void OnDevicesChanged(DataFlow flow)
    {
        try
        {
            if (flow == DataFlow.Render)
            {
                var (items, defaultId) = GetDevices(DataFlow.Render);
                Push("audio.outputDevicesChanged", new { devices = items, currentDefaultId = defaultId });
            }
            else
            {
                var (items, defaultId) = GetDevices(DataFlow.Capture);
                Push("audio.inputDevicesChanged", new { devices = items, currentDefaultId = defaultId });
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"OnDevicesChanged failed: {ex.Message}");
        }
    }

    // ----------------------------------------------------------------
    // Dispose (COM cleanup on worker thread)
    // ----------------------------------------------------------------

    public void Dispose()
    {
        // Timers are stopped first, so no new poll jobs are queued behind the cleanup.
        try { _mixerTimer?.Dispose(); } catch { }
        lock (_subLock)
        {
            try { _inputLevelTimer?.Dispose(); } catch { }
            _inputLevelTimer = null;
        }
        try
        {
            // Cleanup runs on the worker because the COM objects were created there; Dispose waits
            // at most 3 seconds and then disposes the worker whether or not the job finished.
            _comWorker.Run(() =>
            {
                if (_notify != null && _enumerator != null)
                {
                    try { _enumerator.UnregisterEndpointNotificationCallback(_notify); }
                    catch { }
                }
                InvalidateDeviceCache();
                InvalidateInputDeviceCache();
                _sessionCache.Clear();
                _masterVolume?.Dispose(); _masterVolume = null;
                _masterDevice?.Dispose(); _masterDevice = null;
                _volumeDelegate = null;
                _policyConfig?.Dispose(); _policyConfig = null;
            }).Wait(TimeSpan.FromSeconds(3));
        }
        catch { }
        _comWorker.Dispose();
    }

    // ----------------------------------------------------------------
    // Notification client
    // Must dispatch everything to the COM worker thread.
    // ----------------------------------------------------------------

    private sealed class NotificationClient : IMMNotificationClient
    {
        /// <summary>
        /// Each callback only queues work on the owner's worker and returns, so no cache or COM
        /// state is touched on the callback thread.
        /// </summary>
        private readonly AudioModule _owner;
        public NotificationClient(AudioModule owner) => _owner = owner;

        public void OnDeviceStateChanged(string deviceId, DeviceState state)
        {
            // State changes, additions and removals all lead into HandleDeviceEvent, which
            // re-reads the device's direction itself.
            _owner._comWorker.Run(() => _owner.HandleDeviceEvent(deviceId, "stateChanged"));
        }

        public void OnDeviceAdded(string deviceId)
        {
            _owner._comWorker.Run(() => _owner.HandleDeviceEvent(deviceId, "added"));
        }

        public void OnDeviceRemoved(string deviceId)
        {
            _owner._comWorker.Run(() => _owner.HandleDeviceEvent(deviceId, "removed"));
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string deviceId)
        {
            // The role is dropped here, and only the flow and ID reach the handler.
            _owner._comWorker.Run(() => _owner.HandleDefaultDeviceChanged(flow, deviceId));
        }

        /// <summary>
        /// Property changes are ignored.
        /// </summary>
        public void OnPropertyValueChanged(string deviceId, PropertyKey key) { }
    }
}
