// Stand-in for the Windows PC that this machine lacks: its audio endpoints, audio sessions and
// media sessions, read from the JSON file in PHONECONTROL_STANDIN, else standin.json beside the
// program, and read again when it changes. The Core Audio and SMTC stand-ins read it through here.
using System.Text.Json;

namespace PhoneControl.Service.Stubs;

internal sealed class StandInFile
{
    public List<Endpoint> AudioEndpoints { get; set; } = [];
    public List<AudioSessionState> AudioSessions { get; set; } = [];
    public List<MediaSessionState> MediaSessions { get; set; } = [];
}

internal static class StandIn
{
    private static readonly object Lock = new();
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private static string _path = "";
    private static DateTime _written;
    private static StandInFile _file = new();
    private static int _version;

    /// <summary>The folder of the file, where its thumbnails are.</summary>
    public static string Folder => Path.GetDirectoryName(_path) ?? AppContext.BaseDirectory;

    /// <summary>The file as last read, and how often it was read; read again when its path or write time changed.</summary>
    public static (StandInFile file, int version) Current()
    {
        lock (Lock)
        {
            var env = Environment.GetEnvironmentVariable("PHONECONTROL_STANDIN");
            var path = Path.GetFullPath(string.IsNullOrEmpty(env)
                ? Path.Combine(AppContext.BaseDirectory, "standin.json") : env);
            var written = File.GetLastWriteTimeUtc(path);
            if (path != _path || written != _written)
            {
                try
                {
                    _file = JsonSerializer.Deserialize<StandInFile>(File.ReadAllText(path), Options) ?? new();
                    _path = path;
                    _written = written;
                    _version++;
                }
                catch (Exception ex) when (ex is IOException or JsonException) { } // half written: read it next time
            }
            return (_file, _version);
        }
    }
}
