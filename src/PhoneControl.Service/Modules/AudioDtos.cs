/*
 * Plain property bags for audio data: mixer entries, endpoints, per-process routing and saved
 * presets. Non-nullable strings start empty, so a new item serialises them as empty strings rather
 * than null, while the routed ids may be null.
 */
namespace PhoneControl.Service.Modules;

public sealed class MixerItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public float Volume { get; set; }
    public bool Muted { get; set; }
    public bool Active { get; set; }
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string? RoutedOutputDeviceId { get; set; }
    public string? RoutedInputDeviceId { get; set; }
}

public sealed class DeviceItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public float Volume { get; set; }
    public bool Muted { get; set; }
}

public sealed class AppDeviceItem
{
    public int Pid { get; set; }
    public string Name { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public float Volume { get; set; }
    public bool Muted { get; set; }
    public string? RoutedDeviceId { get; set; }
}

/// <summary>A saved audio preset, kept in presets.json.</summary>
public sealed class PresetData
{
    public string Name { get; set; } = "";
    public float MasterValue { get; set; }
    public bool MasterMuted { get; set; }
    public Dictionary<string, float> MixerVolumes { get; set; } = new();
    public Dictionary<string, string> AppRouting { get; set; } = new();
}
