namespace Shared.Communication.Rpc;

/// <summary>
/// An error the other side of a JSON-RPC connection answered with.
/// </summary>
public class RpcError
{
    public int Code { get; init; }

    public string Message { get; init; } = "";

    public override string ToString() => $"{Code}: {Message}";
}
