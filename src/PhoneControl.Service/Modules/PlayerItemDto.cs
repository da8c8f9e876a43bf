/*
 * One media player's state as a plain property bag: track metadata, position and duration in
 * milliseconds, and playback flags, with non-nullable strings defaulting to empty.
 */
namespace PhoneControl.Service.Modules;

public sealed class PlayerItemDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Title { get; set; }
    public string? Artist { get; set; }
    public string? Album { get; set; }
    public string? ArtUri { get; set; }
    public long PositionMs { get; set; }
    public long DurationMs { get; set; }
    public string State { get; set; } = "";
    public string PositionSource { get; set; } = "";
    public bool SeekBroken { get; set; }
    public bool Shuffle { get; set; }
    public int Repeat { get; set; }
    public bool Stale { get; set; }
}
