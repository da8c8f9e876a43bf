// Undocumented PolicyConfig COM interface, used to set the system default audio endpoint.
using System.Runtime.InteropServices;

namespace PhoneControl.Service.Modules;

/// <summary>
/// Role values passed as ints to the AudioPolicyConfig vtable calls and taken directly by
/// SetDefaultEndpoint.
/// </summary>
public enum ERole { eConsole = 0, eMultimedia = 1, eCommunications = 2 }

/// <summary>
/// With InterfaceIsIUnknown, the first method follows IUnknown's three slots, so SetDefaultEndpoint
/// is the eleventh method slot after them.
/// </summary>
[ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPolicyConfig
{
    // Placeholders keep the vtable slots; only SetDefaultEndpoint is called.
    [PreserveSig] int GetMixFormat(IntPtr deviceId, IntPtr format);
    [PreserveSig] int GetDeviceFormat(IntPtr deviceId, int useDefault, IntPtr format);
    [PreserveSig] int ResetDeviceFormat(IntPtr deviceId);
    [PreserveSig] int SetDeviceFormat(IntPtr deviceId, IntPtr endpointFormat, IntPtr mixFormat);
    [PreserveSig] int GetProcessingPeriod(IntPtr deviceId, int useDefault, IntPtr defaultPeriod, IntPtr minPeriod);
    [PreserveSig] int SetProcessingPeriod(IntPtr deviceId, IntPtr period);
    [PreserveSig] int GetShareMode(IntPtr deviceId, IntPtr mode);
    [PreserveSig] int SetShareMode(IntPtr deviceId, IntPtr mode);
    [PreserveSig] int GetPropertyValue(IntPtr deviceId, IntPtr key, IntPtr value);
    [PreserveSig] int SetPropertyValue(IntPtr deviceId, IntPtr key, IntPtr value);
    /// <summary>
    /// PreserveSig returns the HRESULT as an int instead of throwing, so callers must test for a
    /// negative value.
    /// </summary>
    [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, ERole role);
    [PreserveSig] int SetEndpointVisibility(IntPtr deviceId, int visible);
}

/// <summary>
/// Creating this empty ComImport class with new activates the COM object with this CLSID, and a
/// cast to IPolicyConfig then queries that interface.
/// </summary>
[ComImport, Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
internal class CPolicyConfigClient
{
}
