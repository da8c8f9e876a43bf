using System.Net.WebSockets;
using System.Text;

namespace PhoneControl.Service.Server;

/// <summary>One phone's WebSocket; sends on it never overlap.</summary>
public sealed class Connection(WebSocket socket)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public void SendEvent(string name, object? data) =>
        _ = SendAsync(MessageRouter.Serialize(new { jsonrpc = "2.0", method = name, @params = data }));

    public async Task SendAsync(string text)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception) { /* the phone went away; the receive loop ends it */ }
        finally { _sendLock.Release(); }
    }
}
