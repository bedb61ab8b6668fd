using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;

/// <summary>
/// The answer to a UI call that runs contract logic: whether it succeeded and, if not, why.
/// </summary>
public class EmpowerJsonRpcResult
{
    /// <summary>
    /// True when the call did what it asked for.
    /// </summary>
    [JsonPropertyName("result")]
    public bool Result { get; init; }

    /// <summary>
    /// Why the call failed, in words the UI can show; left out when there is none.
    /// </summary>
    [JsonPropertyName("error")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Error { get; init; }

    public static EmpowerJsonRpcResult CreateResult(bool result)
    {
        return new EmpowerJsonRpcResult { Result = result };
    }

    public static EmpowerJsonRpcResult CreateError(string? error)
    {
        return new EmpowerJsonRpcResult { Result = false, Error = error };
    }
}
