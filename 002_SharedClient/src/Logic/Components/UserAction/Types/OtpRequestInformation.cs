namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The user's answer to a second factor asked for by a gateway.
/// </summary>
public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; set; }

    /// <summary>
    /// What the user typed, or what is sent in its place.
    /// </summary>
    public string Otp { get; set; }

    /// <summary>
    /// True when the password goes as the answer, as some push methods need.
    /// </summary>
    public bool SendPassword { get; set; }

    /// <summary>
    /// The RADIUS state of the challenge being answered; null for others.
    /// </summary>
    public string? State { get; set; }

    public bool Push { get; set; }

    public bool FIDO2 { get; set; }

    public override string ToString()
    {
        return $"[RemedyProperties: {RemedyProperties}, Push: {Push}, FIDO2: {FIDO2}, State: {State != null}]";
    }
}
