using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhoneControl.Service.Tests;

/// <summary>The program as Program.cs builds it, on 127.0.0.1:8765, over a stand-in PC and an ApplicationData of its own.</summary>
public sealed class Pc : IAsyncDisposable
{
    public static readonly int Pid = Environment.ProcessId;
    /// <summary>
    /// HdmiLine and NewsLine end with a comma and newline, so tests can cut either out of StandIn
    /// with Replace and keep the JSON valid; LiveLine is the last media session and so has no
    /// comma.
    /// </summary>
    public const string HdmiLine = """    { "id": "hdmi", "name": "HDMI", "flow": "render", "volume": 0.8 },""" + "\n";
    public const string NewsLine = """    { "app": "Radio.exe", "status": "paused", "ignoresSeek": true, "tracks": [ { "title": "News", "durationMs": 600000 } ] },""" + "\n";
    /// <summary>
    /// LiveLine shares its app with NewsLine but has its own key, so the two Radio.exe sessions
    /// keep their own session objects across rereads.
    /// </summary>
    public const string LiveLine = """    { "app": "Radio.exe", "key": "live", "status": "playing", "canSeek": false, "tracks": [ { "title": "Live", "thumbnail": "art.png" } ] }""";
    public static readonly string StandIn = $$"""
{ "audioEndpoints": [
    { "id": "spk", "name": "Speakers", "flow": "render", "volume": 0.5, "default": true },
{{HdmiLine}}    { "id": "mic", "name": "Mic", "flow": "capture", "volume": 1.0, "peak": 0.25, "default": true } ],
  "audioSessions": [ { "pid": {{Pid}}, "endpoint": "spk", "volume": 1.0, "peak": 0.3 } ],
  "mediaSessions": [
    { "app": "Player.exe", "status": "playing", "tracks": [
      { "title": "One", "artist": "A", "durationMs": 200000, "thumbnail": "art.png" }, { "title": "Two", "durationMs": 180000 } ] },
{{NewsLine}}{{LiveLine}} ] }
""";
    public static readonly byte[] Art = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3];

    public string Dir { get; } = Directory.CreateTempSubdirectory("phonecontrol").FullName;
    private readonly WebApplication _app;
    private int _writes;

    private Pc()
    {
        File.WriteAllBytes(Path.Combine(Dir, "art.png"), Art);
        Write(StandIn);
        Environment.SetEnvironmentVariable("PHONECONTROL_STANDIN", Path.Combine(Dir, "standin.json"));
        // On Linux .NET takes ApplicationData from XDG_CONFIG_HOME, so the service's kept files
        // land under Dir/PhoneControl, where the tests read them.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        _app = Program.Build([], "http://127.0.0.1:8765");
    }

    public static async Task<Pc> StartAsync()
    {
        var pc = new Pc();
        await pc._app.StartAsync();
        return pc;
    }

    /// <summary>Changes the stood-in PC: writes its file with a new write time.</summary>
    public void Write(string json)
    {
        var path = Path.Combine(Dir, "standin.json");
        File.WriteAllText(path, json);
        // Each write gets a write time one second later than the last and ahead of now. StandIn
        // rereads only when the path or write time changes, so it sees every write even when two
        // land within the file system's time resolution.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(++_writes));
    }

    /// <summary>What the C stand-ins print (to file descriptor 1) while action runs.</summary>
    public static async Task<string> StandInOutputAsync(Func<Task> action)
    {
        // Swaps file descriptor 1 for a temp file through libc, so it catches what native code
        // writes straight to descriptor 1; anything else in the process writing there meanwhile
        // lands in the file too.
        var path = Path.GetTempFileName();
        using (var file = File.OpenHandle(path, FileMode.Open, FileAccess.Write))
        {
            // dup keeps a copy of the real stdout, so the finally block can put it back and then
            // close the copy.
            var stdout = dup(1);
            dup2((int)file.DangerousGetHandle(), 1);
            try { await action(); }
            finally { dup2(stdout, 1); close(stdout); }
        }
        // Read only after stdout is restored and the handle is closed.
        return File.ReadAllText(path);
    }

    [DllImport("libc")] private static extern int dup(int fd);
    [DllImport("libc")] private static extern int dup2(int fd, int target);
    [DllImport("libc")] private static extern int close(int fd);

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

/// <summary>A phone: one WebSocket to /ws, its answers and the events it got.</summary>
public sealed class Phone : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly List<JsonElement> _events = [];
    private int _id;

    public static async Task<Phone> ConnectAsync()
    {
        var phone = new Phone();
        await phone._socket.ConnectAsync(new Uri("ws://127.0.0.1:8765/ws"), CancellationToken.None);
        // The read loop runs unawaited for the phone's whole life and ends once the socket leaves
        // Open.
        _ = phone.ReadAsync();
        return phone;
    }

    private async Task ReadAsync()
    {
        // Fragments pile up in message until EndOfMessage, so a text longer than 64 KiB or split
        // into frames still parses whole.
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        while (_socket.State == WebSocketState.Open)
        {
            var received = await _socket.ReceiveAsync(buffer, CancellationToken.None);
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage)
                continue;
            var m = JsonDocument.Parse(message.ToArray()).RootElement;
            message.SetLength(0);
            // Messages without an id are events, and answers complete the pending request with
            // their id. A non-number id counts as 0, which is the id that SendRawAsync waits on.
            if (!m.TryGetProperty("id", out var id))
                lock (_events) _events.Add(m);
            else if (_pending.TryRemove(id.ValueKind == JsonValueKind.Number ? id.GetInt32() : 0, out var answer))
                answer.SetResult(m);
        }
    }

    private async Task<JsonElement> SendAsync(int id, string text)
    {
        // The request is registered before sending, so an answer that comes back at once still
        // finds it; RunContinuationsAsynchronously keeps the test's continuation off the read
        // loop.
        var answer = _pending[id] = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        // A missing answer fails the test after 10 seconds with a TimeoutException.
        return await answer.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    public Task<JsonElement> RequestAsync(string method, object? p = null)
    {
        // Ids start at 1, so they never clash with the 0 of SendRawAsync.
        var id = Interlocked.Increment(ref _id);
        // params is an empty object when none is given.
        return SendAsync(id, JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = p ?? new { } }));
    }

    /// <summary>Sends a text that is no request; its answer has no id.</summary>
    public Task<JsonElement> SendRawAsync(string text) => SendAsync(0, text);

    public async Task<JsonElement> CallAsync(string method, object? p = null)
    {
        var answer = await RequestAsync(method, p);
        // Gives the result, or throws with the whole answer text when there is none, as with an
        // error answer.
        return answer.TryGetProperty("result", out var result) ? result : throw new Exception($"{method}: {answer}");
    }

    public async Task<int> ErrorAsync(string method, object? p = null) =>
        (await RequestAsync(method, p)).GetProperty("error").GetProperty("code").GetInt32();

    /// <summary>The params of the first event of that name (and match) got since connecting or ClearEvents.</summary>
    public async Task<JsonElement> EventAsync(string name, Func<JsonElement, bool>? match = null, int seconds = 5)
    {
        // Polls every 50 ms. Matched events are not removed, so an older event that matches is
        // found again until ClearEvents.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(50))
            lock (_events)
                foreach (var e in _events)
                    if (e.GetProperty("method").GetString() == name && (match?.Invoke(e.GetProperty("params")) ?? true))
                        return e.GetProperty("params");
        throw new TimeoutException($"no {name} event");
    }

    public bool HasEvent(string name)
    {
        lock (_events) return _events.Any(e => e.GetProperty("method").GetString() == name);
    }

    public void ClearEvents()
    {
        lock (_events) _events.Clear();
    }

    public ValueTask DisposeAsync()
    {
        // Abort drops the connection without a close handshake, which ends the read loop.
        _socket.Abort();
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}

public static class JsonExtensions
{
    public static JsonElement Get(this JsonElement e, string name) => e.GetProperty(name);
    public static double Num(this JsonElement e, string name) => e.GetProperty(name).GetDouble();
    /// <summary>
    /// GetString gives null for a JSON null, which the tests use to check an unset routing.
    /// </summary>
    public static string? Str(this JsonElement e, string name) => e.GetProperty(name).GetString();
    public static bool Flag(this JsonElement e, string name) => e.GetProperty(name).GetBoolean();
    /// <summary>
    /// Copies the elements into an array so tests can index and count them.
    /// </summary>
    public static JsonElement[] Items(this JsonElement e, string name) => [.. e.GetProperty(name).EnumerateArray()];
}
