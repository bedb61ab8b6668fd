namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Data signed with the user's certificate, as proof of the user's identity; all base64.
/// </summary>
public class SignedData
{
    public string Data { get; set; }

    public string Signature { get; set; }

    public string Certificate { get; set; }
}
