// Stand-in for System.Media.SystemSounds (System.Windows.Extensions on Windows), off Windows:
// playing a sound prints one line to standard output.
namespace System.Media;

public sealed class SystemSound(string name)
{
    public void Play() => Console.WriteLine($"stand-in SystemSounds: {name}.Play()");
}

public static class SystemSounds
{
    public static SystemSound Exclamation { get; } = new("Exclamation");
}
