// Per-process default audio endpoints via the internal WinRT factory Windows.Media.Internal.AudioPolicyConfig.
using System.Runtime.InteropServices;

namespace PhoneControl.Service.Modules;

/// <summary>
/// Holds one factory reference from TryInit and calls two of its vtable entries directly.
/// SetAppDevice writes a process's persisted default endpoint for a flow, and GetAppDevice reads it
/// back. Both need TryInit to have succeeded, and both report the failures they check through error
/// with a false or null result. Dispose releases the factory.
/// </summary>
public sealed unsafe class AudioPolicyConfig : IDisposable
{
    private const string ClassId = "Windows.Media.Internal.AudioPolicyConfig";
    /// <summary>
    /// The API takes a full device interface path, so the short endpoint id is wrapped in this
    /// prefix plus the flow's suffix, and Unwrap strips the wrapping again.
    /// </summary>
    private const string DevicePrefix = @"\\?\SWD#MMDEVAPI#";
    private const string RenderSuffix = "#{e6327cad-dcec-4949-ae8a-991e976a79d2}";
    private const string CaptureSuffix = "#{2eef81be-33fa-4800-9670-1cd474972c3f}";

    // Windows 10 21H2+ first, then older Windows 10.
    private static readonly Guid[] FactoryIids =
    {
        new("ab3d4648-e242-459f-b02f-541c70306324"),
        new("2a59116d-6c4f-45e0-a74f-707e3fef9258"),
    };

    // Vtable slots: IUnknown (3) + IInspectable (3) + 19 unused.
    private const int SlotSetPersisted = 25;
    private const int SlotGetPersisted = 26;

    /// <summary>
    /// A COM reference owned by this object, zero until TryInit succeeds and zero again after
    /// Dispose; every native call goes through its vtable.
    /// </summary>
    private IntPtr _factory;

    public bool TryInit(out string error)
    {
        error = "";
        if (_factory != IntPtr.Zero)
            return true;
        try
        {
            var hr = WindowsCreateString(ClassId, (uint)ClassId.Length, out var hClass);
            if (hr < 0)
            {
                error = $"WindowsCreateString failed (HRESULT 0x{hr:X8})";
                return false;
            }
            try
            {
                // Interface ids are tried in order, and the first call that gives a non-null
                // factory wins; if none does, hr holds the last attempt's code for the message.
                foreach (var iid in FactoryIids)
                {
                    // A foreach variable is read-only and cannot be passed by ref, so each iid is
                    // copied before the call.
                    var id = iid;
                    hr = RoGetActivationFactory(hClass, ref id, out var factory);
                    if (hr >= 0 && factory != IntPtr.Zero)
                    {
                        _factory = factory;
                        return true;
                    }
                }
                error = $"RoGetActivationFactory failed (HRESULT 0x{hr:X8})";
                return false;
            }
            finally { _ = WindowsDeleteString(hClass); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            error = $"AudioPolicyConfig not available: {ex.Message}";
            return false;
        }
    }

    public bool SetAppDevice(int pid, string flow, string? deviceId, out string error)
    {
        // The flow is checked before initialisation, so a bad flow string reports the flow error
        // even when TryInit never ran.
        if (!TryGetFlow(flow, out var dataFlow, out error))
            return false;
        if (_factory == IntPtr.Zero)
        {
            error = "AudioPolicyConfig not initialized";
            return false;
        }

        var hDevice = IntPtr.Zero; // null HSTRING clears the persisted endpoint
        if (!string.IsNullOrEmpty(deviceId))
        {
            // Example: deviceId "abc" with flow render gives DevicePrefix + "abc" + RenderSuffix,
            // which Unwrap turns back into "abc".
            var full = DevicePrefix + deviceId + (dataFlow == 0 ? RenderSuffix : CaptureSuffix);
            var hr = WindowsCreateString(full, (uint)full.Length, out hDevice);
            if (hr < 0)
            {
                error = $"WindowsCreateString failed (HRESULT 0x{hr:X8})";
                return false;
            }
        }
        try
        {
            var set = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, int, IntPtr, int>)Slot(SlotSetPersisted);
            // The same device is written for the console and multimedia roles, while
            // communications is left as it was; a console failure returns before multimedia is
            // written.
            foreach (var role in new[] { ERole.eConsole, ERole.eMultimedia })
            {
                var hr = set(_factory, (uint)pid, dataFlow, (int)role, hDevice);
                if (hr < 0)
                {
                    error = $"SetPersistedDefaultAudioEndpoint failed (HRESULT 0x{hr:X8})";
                    return false;
                }
            }
            return true;
        }
        finally
        {
            if (hDevice != IntPtr.Zero)
                _ = WindowsDeleteString(hDevice);
        }
    }

    public string? GetAppDevice(int pid, string flow, out string error)
    {
        if (!TryGetFlow(flow, out var dataFlow, out error))
            return null;
        if (_factory == IntPtr.Zero)
        {
            error = "AudioPolicyConfig not initialized";
            return null;
        }

        var get = (delegate* unmanaged[Stdcall]<IntPtr, uint, int, int, IntPtr*, int>)Slot(SlotGetPersisted);
        IntPtr hDevice = IntPtr.Zero;
        // Only multimedia is read back, which is one of the two roles that SetAppDevice writes.
        var hr = get(_factory, (uint)pid, dataFlow, (int)ERole.eMultimedia, &hDevice);
        if (hr < 0)
        {
            error = $"GetPersistedDefaultAudioEndpoint failed (HRESULT 0x{hr:X8})";
            return null;
        }
        // A null HSTRING means no persisted endpoint for this pid and flow; it gives null with the
        // empty error set by TryGetFlow.
        if (hDevice == IntPtr.Zero)
            return null;
        try
        {
            // The raw buffer belongs to the HSTRING, so it is copied into a managed string before
            // the finally deletes it.
            var buffer = WindowsGetStringRawBuffer(hDevice, out var length);
            if (buffer == IntPtr.Zero || length == 0)
                return null;
            return Unwrap(Marshal.PtrToStringUni(buffer, (int)length));
        }
        finally { _ = WindowsDeleteString(hDevice); }
    }

    public void Dispose()
    {
        if (_factory != IntPtr.Zero)
        {
            Marshal.Release(_factory);
            _factory = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Reads entry index of the vtable whose address sits at the start of the COM object; this is
    /// only valid while _factory is non-zero.
    /// </summary>
    private IntPtr Slot(int index) => (*(IntPtr**)_factory)[index];

    private static bool TryGetFlow(string flow, out int dataFlow, out string error)
    {
        error = "";
        // The switch compares case-sensitively, so only "render" (0) and "capture" (1) are
        // accepted, and "Render" gives -1.
        dataFlow = flow switch { "render" => 0, "capture" => 1, _ => -1 };
        if (dataFlow >= 0)
            return true;
        error = $"Invalid flow '{flow}' (expected 'render' or 'capture')";
        return false;
    }

    // Strips the \\?\SWD#MMDEVAPI#...#{interface guid} wrapping.
    private static string Unwrap(string id)
    {
        if (!id.StartsWith(DevicePrefix, StringComparison.OrdinalIgnoreCase))
            return id;
        id = id.Substring(DevicePrefix.Length);
        // Example: after the prefix, "abc#{guid}" is cut at the last "#{" to give "abc"; with no
        // "#{", the rest is returned whole.
        var cut = id.LastIndexOf("#{", StringComparison.Ordinal);
        return cut >= 0 ? id.Substring(0, cut) : id;
    }

    /// <summary>
    /// Each import binds by exact name from combase.dll in System32. A missing DLL or entry point
    /// throws on the first call, and only TryInit catches that.
    /// </summary>
    [DllImport("combase.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);

    [DllImport("combase.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string sourceString, uint length, out IntPtr hstring);

    [DllImport("combase.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll", ExactSpelling = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr WindowsGetStringRawBuffer(IntPtr hstring, out uint length);
}
