/*
 * Checks that the WebSocket routes a JSON-RPC call to its module and answers unknown methods, bad
 * parameters and unparsable text with the standard error codes.
 */
namespace PhoneControl.Service.Tests;

public class ServerTests
{
    [Fact]
    public async Task WebSocket_RoutesRequestsToTheModules_AndAnswersErrors()
    {
        await using var pc = await Pc.StartAsync();
        await using var phone = await Phone.ConnectAsync();

        var status = await phone.CallAsync("system.getStatus");
        Assert.Equal(Environment.MachineName, status.Str("name"));
        Assert.Equal(-32601, await phone.ErrorAsync("phone.unknown"));
        Assert.Equal(-32602, await phone.ErrorAsync("audio.setMasterVolume", new { value = "loud" }));
        // The raw text is cut off mid-object, so the server cannot parse it and has to answer
        // -32700 rather than drop it.
        var parseError = await phone.SendRawAsync("{\"jsonrpc\": \"2.0\", \"method\": ");
        Assert.Equal(-32700, parseError.Get("error").Num("code"));
    }
}
