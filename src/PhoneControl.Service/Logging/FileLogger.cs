/*
 * Appends one line per message to service.log in a PhoneControl folder under the application data
 * folder, which is created when the logger is built. Info, Warn and Error differ only in the level
 * tag, and a lock keeps concurrent appends from interleaving.
 */
namespace PhoneControl.Service.Logging;

/// <summary>Timestamped log lines in ApplicationData/PhoneControl/service.log, safe from many threads.</summary>
public sealed class FileLogger
{
    private readonly object _lock = new();
    private readonly string _path;

    public FileLogger()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "PhoneControl");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "service.log");
    }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);

    private void Write(string level, string message)
    {
        lock (_lock)
        {
            // Timestamps use local time with milliseconds, and any write failure drops the line
            // without a report.
            try { File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}"); }
            catch { /* logging must never break the caller */ }
        }
    }
}
