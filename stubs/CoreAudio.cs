// Stand-in for Windows Core Audio as NAudio.CoreAudioApi wraps it, off Windows: the endpoints and
// sessions of the stand-in file (StandIn.cs), only the members that AudioModule calls. Writes stay in
// memory and are seen through every object of that endpoint or session; a changed endpoint volume or
// mute raises OnVolumeNotification; on a reload a new endpoint raises OnDeviceAdded and one gone from
// the file is unplugged (OnDeviceStateChanged NotPresent), as Windows keeps it.
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi
{
    using PhoneControl.Service.Stubs;

    public enum DataFlow { Render, Capture, All }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public enum Role { Console, Multimedia, Communications }

    /// <summary>
    /// PropertyKey has no fields in this stub, unlike NAudio's, which holds a format id and a
    /// property id.
    /// </summary>
    public struct PropertyKey { }

    /// <summary>
    /// This stub's notification data carries only master volume and mute; NAudio's also carries the
    /// event context and per-channel volumes.
    /// </summary>
    public sealed class AudioVolumeNotificationData(float masterVolume, bool muted)
    {
        public float MasterVolume { get; } = masterVolume;
        public bool Muted { get; } = muted;
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public sealed class MMDeviceEnumerator
    {
        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            CoreAudioHost.Sync();
            return CoreAudioHost.Endpoints
                .Where(e => (dataFlow == DataFlow.All || e.DataFlow == dataFlow) && (stateMask & e.State) != 0)
                .Select(e => new MMDevice(e)).ToList();
        }

        /// <summary>
        /// The role argument is ignored here, so the one endpoint marked Default answers for every
        /// role, while Windows keeps a separate default per role.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            CoreAudioHost.Sync();
            return new(CoreAudioHost.Endpoints.Find(e => e.Present && e.Default && e.DataFlow == dataFlow)
                ?? throw CoreAudioHost.NotFound());
        }

        public MMDevice GetDevice(string id)
        {
            CoreAudioHost.Sync();
            return new(CoreAudioHost.Endpoints.Find(e => e.Id == id) ?? throw CoreAudioHost.NotFound());
        }

        public void RegisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (CoreAudioHost.Clients) CoreAudioHost.Clients.Add(client);
        }

        public void UnregisterEndpointNotificationCallback(IMMNotificationClient client)
        {
            lock (CoreAudioHost.Clients) CoreAudioHost.Clients.Remove(client);
        }
    }

    public sealed class MMDevice : IDisposable
    {
        private readonly Endpoint _endpoint;
        private AudioEndpointVolume? _volume;

        internal MMDevice(Endpoint endpoint) => _endpoint = endpoint;

        public string ID => _endpoint.Id;
        public string FriendlyName => _endpoint.Name;
        public DataFlow DataFlow => _endpoint.DataFlow;
        public AudioEndpointVolume AudioEndpointVolume => _volume ??= new(_endpoint);
        public AudioMeterInformation AudioMeterInformation => new(() => _endpoint.Peak);
        public AudioSessionManager AudioSessionManager => new(_endpoint.Id);

        public void Dispose()
        {
            _volume?.Dispose();
            _volume = null;
        }
    }

    public sealed class AudioEndpointVolume : IDisposable
    {
        private readonly Endpoint _endpoint;
        private AudioEndpointVolumeNotificationDelegate? _handlers;

        internal AudioEndpointVolume(Endpoint endpoint) => _endpoint = endpoint;

        public float MasterVolumeLevelScalar
        {
            get => _endpoint.Volume;
            set => _endpoint.Volume = value;
        }

        public bool Mute
        {
            get => _endpoint.Muted;
            set => _endpoint.Muted = value;
        }

        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification
        {
            add { if (_handlers == null) _endpoint.Changed += Notify; _handlers += value; }
            remove { _handlers -= value; if (_handlers == null) _endpoint.Changed -= Notify; }
        }

        private void Notify() => _handlers?.Invoke(new(_endpoint.Volume, _endpoint.Muted));

        public void Dispose()
        {
            _endpoint.Changed -= Notify;
            _handlers = null;
        }
    }

    public sealed class AudioMeterInformation(Func<float> peak)
    {
        public float MasterPeakValue => peak();
    }

    public sealed class AudioSessionManager(string endpointId) : IDisposable
    {
        public IReadOnlyList<AudioSessionControl> Sessions { get; } =
            CoreAudioHost.Sessions.Where(s => s.Endpoint == endpointId).Select(s => new AudioSessionControl(s)).ToList();

        public void Dispose() { }
    }

    public sealed class AudioSessionControl
    {
        private readonly AudioSessionState _state;

        internal AudioSessionControl(AudioSessionState state)
        {
            _state = state;
            SimpleAudioVolume = new(state);
        }

        public uint GetProcessID => (uint)_state.Pid;
        public SimpleAudioVolume SimpleAudioVolume { get; }
        public AudioMeterInformation AudioMeterInformation => new(() => _state.Peak);
    }

    public sealed class SimpleAudioVolume
    {
        private readonly AudioSessionState _state;

        internal SimpleAudioVolume(AudioSessionState state) => _state = state;

        public float Volume
        {
            get => _state.Volume;
            set => _state.Volume = value;
        }

        public bool Mute
        {
            get => _state.Muted;
            set => _state.Muted = value;
        }
    }
}

namespace NAudio.CoreAudioApi.Interfaces
{
    public interface IMMNotificationClient
    {
        void OnDeviceStateChanged(string deviceId, DeviceState newState);
        void OnDeviceAdded(string pwstrDeviceId);
        void OnDeviceRemoved(string deviceId);
        void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId);
        void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key);
    }
}

namespace PhoneControl.Service.Stubs
{
    /// <summary>One audio endpoint of the stand-in file.</summary>
    internal sealed class Endpoint
    {
        private float _volume;
        private bool _muted;

        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Flow { get; set; } = "render";
        public float Peak { get; set; }
        public bool Default { get; set; }

        public float Volume
        {
            get => _volume;
            set { if (_volume != value) { _volume = value; Changed?.Invoke(); } }
        }

        public bool Muted
        {
            get => _muted;
            set { if (_muted != value) { _muted = value; Changed?.Invoke(); } }
        }

        internal bool Present = true;
        internal event Action? Changed;
        internal DataFlow DataFlow => Flow == "capture" ? DataFlow.Capture : DataFlow.Render;
        internal DeviceState State => Present ? DeviceState.Active : DeviceState.NotPresent;
    }

    /// <summary>One app's audio session on an endpoint.</summary>
    internal sealed class AudioSessionState
    {
        public int Pid { get; set; }
        public string Endpoint { get; set; } = "";
        public float Volume { get; set; } = 1f;
        public bool Muted { get; set; }
        public float Peak { get; set; }
    }

    /// <summary>The stood-in PC's audio: every endpoint seen (unplugged ones kept), the sessions, the notification clients.</summary>
    internal static class CoreAudioHost
    {
        public static readonly List<Endpoint> Endpoints = [];
        public static List<AudioSessionState> Sessions = [];
        public static readonly List<IMMNotificationClient> Clients = [];
        private static int _seen;

        public static COMException NotFound() => new("Element not found.", unchecked((int)0x80070490));

        public static void Notify(Action<IMMNotificationClient> call)
        {
            List<IMMNotificationClient> clients;
            lock (Clients) clients = [.. Clients];
            foreach (var client in clients)
                call(client);
        }

        /// <summary>Takes in the stand-in file when it was read again.</summary>
        public static void Sync()
        {
            lock (Endpoints)
            {
                var (file, version) = StandIn.Current();
                if (version == _seen)
                    return;
                var first = _seen == 0;
                _seen = version;
                foreach (var e in file.AudioEndpoints)
                {
                    var live = Endpoints.Find(x => x.Id == e.Id);
                    if (live == null)
                    {
                        Endpoints.Add(e);
                        if (!first)
                            Notify(c => c.OnDeviceAdded(e.Id));
                        continue;
                    }
                    (live.Name, live.Flow, live.Peak, live.Default) = (e.Name, e.Flow, e.Peak, e.Default);
                    live.Volume = e.Volume;
                    live.Muted = e.Muted;
                    if (!live.Present)
                    {
                        live.Present = true;
                        Notify(c => c.OnDeviceStateChanged(e.Id, DeviceState.Active));
                    }
                }
                foreach (var gone in Endpoints.Where(x => x.Present && !file.AudioEndpoints.Exists(e => e.Id == x.Id)))
                {
                    gone.Present = false;
                    Notify(c => c.OnDeviceStateChanged(gone.Id, DeviceState.NotPresent));
                }
                Sessions = file.AudioSessions.Select(s =>
                {
                    var live = Sessions.Find(x => x.Pid == s.Pid && x.Endpoint == s.Endpoint);
                    if (live == null)
                        return s;
                    (live.Volume, live.Muted, live.Peak) = (s.Volume, s.Muted, s.Peak);
                    return live;
                }).ToList();
            }
        }
    }
}
