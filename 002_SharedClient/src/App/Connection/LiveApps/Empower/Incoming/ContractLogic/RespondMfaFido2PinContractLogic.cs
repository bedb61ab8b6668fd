using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers a second-factor user action with the FIDO2 PIN.
/// </summary>
public class RespondMfaFido2PinContractLogic : RespondMfaContractLogic
{
    public RespondMfaFido2PinContractLogic(RespondMfaContract contract)
        : base(contract, "No second factor is waiting for a security key.")
    {
    }
}
