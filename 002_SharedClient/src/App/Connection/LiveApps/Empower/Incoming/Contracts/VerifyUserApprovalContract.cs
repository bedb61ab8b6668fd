namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The user's approval of the client's use; it carries no values.
/// </summary>
public class VerifyUserApprovalContract
{
}
