/*
 * Reads whole text messages from each phone's socket and sends each one's JSON-RPC response back
 * before reading the next, so one phone's requests are answered in order. A method name is offered
 * to audio, media and system in that order, and the first module whose Supports returns true
 * handles it. Every failure becomes an error response with the request id if one was read. A
 * ProtocolException supplies its own code, while anything else is logged as InternalError. Open
 * connections are tracked so that PushEvent can broadcast.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using PhoneControl.Service.Logging;
using PhoneControl.Service.Modules;

namespace PhoneControl.Service.Server;

/// <summary>JSON-RPC 2.0 over WebSocket: hands each request to the module that supports its method.</summary>
public sealed class MessageRouter
{
    public const int ParseError = -32700;
    public const int InvalidRequest = -32600;
    public const int UnknownMethod = -32601;
    public const int InvalidParams = -32602;
    public const int InternalError = -32603;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so DeviceId appears as
    /// deviceId on the wire.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new(JsonSerializerDefaults.Web);

    private readonly FileLogger _log;
    private readonly (Func<string, bool> Supports, Func<string, JsonElement?, Connection, Task<object?>> HandleAsync)[] _modules;
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();

    public MessageRouter(FileLogger log, AudioModule audio, MediaModule media, SystemModule system)
    {
        _log = log;
        _modules = [(audio.Supports, audio.HandleAsync), (media.Supports, media.HandleAsync), (system.Supports, system.HandleAsync)];
    }

    public static string Serialize(object message) => JsonSerializer.Serialize(message, WireOptions);

    /// <summary>The named member of params as T, or default when it is absent or of another type.</summary>
    public static T? GetParam<T>(JsonElement? p, string name) => TryGetParam<T>(p, name, out var value) ? value : default;

    public static bool TryGetParam<T>(JsonElement? p, string name, out T value)
    {
        value = default!;
        // Params that are not an object, or lack the member, give false; for example, [1,2] or
        // {"x":1} asked for "y" both fail.
        if (p is not { ValueKind: JsonValueKind.Object } obj || !obj.TryGetProperty(name, out var element))
            return false;
        try
        {
            value = element.Deserialize<T>()!;
            // A JSON null member counts as absent: nullable targets give null here, and
            // non-nullable value types throw JsonException, which is caught below.
            return value != null;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Sends an event to every open connection.</summary>
    public void PushEvent(string name, object? data)
    {
        // Keys is a snapshot, so connections added or removed meanwhile do not disturb the loop;
        // each send is started without waiting for it.
        foreach (var connection in _connections.Keys)
            connection.SendEvent(name, data);
    }

    /// <summary>Serves one phone's WebSocket until it closes; each text message is one request.</summary>
    public async Task ServeAsync(WebSocket socket, CancellationToken ct)
    {
        var connection = new Connection(socket);
        _connections.TryAdd(connection, 0);
        _log.Info($"Connection opened ({_connections.Count} open)");
        try
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, ct);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                    continue;
                // GetBuffer avoids a copy but can be longer than the data, so only Length bytes
                // are decoded; SetLength(0) then reuses the stream for the next message.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                await connection.SendAsync(await HandleAsync(text, connection));
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            // The connection is removed whether the loop ended by close, cancellation or socket
            // error; other exceptions still propagate after this.
            _connections.TryRemove(connection, out _);
            _log.Info($"Connection closed ({_connections.Count} open)");
        }
    }

    /// <summary>Answers one request text with its result or error.</summary>
    public async Task<string> HandleAsync(string text, Connection connection)
    {
        // Declared outside the try so that error responses can echo it. It stays null when parsing
        // failed or no id was sent, and then serialises as "id": null.
        object? id = null;
        try
        {
            JsonElement request;
            try { request = JsonDocument.Parse(text).RootElement; }
            catch (JsonException) { throw new ProtocolException(ParseError, "Parse error"); }
            if (request.ValueKind != JsonValueKind.Object
                || !request.TryGetProperty("method", out var m) || m.ValueKind != JsonValueKind.String)
                throw new ProtocolException(InvalidRequest, "Invalid request");
            if (request.TryGetProperty("id", out var idElement))
                id = idElement;
            var method = m.GetString()!;
            JsonElement? p = request.TryGetProperty("params", out var pe) ? pe : null;
            // _modules holds tuples, so FirstOrDefault gives a tuple of nulls when nothing
            // matches, and a null Supports marks that case.
            var module = _modules.FirstOrDefault(x => x.Supports(method));
            if (module.Supports == null)
                throw new ProtocolException(UnknownMethod, $"Unknown method: {method}");
            var result = await module.HandleAsync(method, p, connection);
            return Serialize(new { jsonrpc = "2.0", id, result });
        }
        catch (Exception ex)
        {
            var code = ex is ProtocolException pex ? pex.Code : InternalError;
            if (code == InternalError)
                _log.Warn($"Request failed: {ex.Message}");
            return Serialize(new { jsonrpc = "2.0", id, error = new { code, message = ex.Message } });
        }
    }
}
