namespace Shared.Vpn;

/// <summary>
/// The outcome of opening a tunnel: an error code and the text that explains it.
/// </summary>
public struct VpnDriverError
{
    public VpnDriverError(VpnErrorCode vpnErrorCode, string? message)
    {
        VpnErrorCode = vpnErrorCode;
        Message = message;
    }

    public VpnErrorCode VpnErrorCode { get; set; }

    public string? Message { get; set; }

    public string ToLogString()
    {
        return string.IsNullOrEmpty(Message) ? $"{VpnErrorCode}" : $"{VpnErrorCode}: {Message}";
    }
}
