namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The session's login runs out: the user agrees to renew it with the login certificate, giving
/// its PIN when the certificate's key needs one.
/// </summary>
public class RenewCertificateAction : UserAction
{
    public const string ActionId = "renew-certificate";

    public RenewCertificateAction(bool pinRequired) : base(ActionId, null)
    {
        PinRequired = pinRequired;
    }

    public bool PinRequired { get; }

    /// <summary>
    /// Never logged.
    /// </summary>
    public string? Pin { get; set; }

    public override string ToString() => $"{Type} '{Id}', PinRequired: {PinRequired}";
}
