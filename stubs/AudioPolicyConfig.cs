// Stand-in for Windows' per-app default endpoints (Interop/AudioPolicyConfig.cs on Windows), off
// Windows: the routing of each (process, flow) is kept in memory.
namespace PhoneControl.Service.Modules;

public sealed class AudioPolicyConfig : IDisposable
{
    private readonly Dictionary<(int pid, string flow), string> _routes = new();

    public bool TryInit(out string error)
    {
        error = "";
        return true;
    }

    public bool SetAppDevice(int pid, string flow, string? deviceId, out string error)
    {
        if (!IsFlow(flow, out error))
            return false;
        if (deviceId == null)
            _routes.Remove((pid, flow));
        else
            _routes[(pid, flow)] = deviceId;
        return true;
    }

    public string? GetAppDevice(int pid, string flow, out string error) =>
        IsFlow(flow, out error) ? _routes.GetValueOrDefault((pid, flow)) : null;

    private static bool IsFlow(string flow, out string error)
    {
        error = flow is "render" or "capture" ? "" : $"Unknown flow '{flow}' (render or capture)";
        return error == "";
    }

    public void Dispose() { }
}
