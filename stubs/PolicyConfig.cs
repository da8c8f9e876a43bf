// Stand-in for the PolicyConfig COM server (Interop/PolicyConfig.cs on Windows), off Windows:
// SetDefaultEndpoint makes a stand-in endpoint its flow's default and tells the notification clients.
using NAudio.CoreAudioApi;
using PhoneControl.Service.Stubs;

namespace PhoneControl.Service.Modules;

public enum ERole { eConsole = 0, eMultimedia = 1, eCommunications = 2 }

public interface IPolicyConfig
{
    int SetDefaultEndpoint(string deviceId, ERole role);
}

public sealed class CPolicyConfigClient : IPolicyConfig
{
    public int SetDefaultEndpoint(string deviceId, ERole role)
    {
        CoreAudioHost.Sync();
        var endpoint = CoreAudioHost.Endpoints.Find(e => e.Id == deviceId && e.Present);
        if (endpoint == null)
            return CoreAudioHost.NotFound().HResult;
        foreach (var e in CoreAudioHost.Endpoints.Where(e => e.DataFlow == endpoint.DataFlow))
            e.Default = e == endpoint;
        CoreAudioHost.Notify(c => c.OnDefaultDeviceChanged(endpoint.DataFlow, (Role)role, deviceId));
        return 0;
    }
}
