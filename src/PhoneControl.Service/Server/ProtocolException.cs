namespace PhoneControl.Service.Server;

/// <summary>An error that the router answers with its JSON-RPC code and message.</summary>
public sealed class ProtocolException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
