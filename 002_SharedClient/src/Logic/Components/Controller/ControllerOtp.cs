using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Picks the message shown when a one-time password is rejected.
/// </summary>
public static class ControllerOtp
{
    /// <summary>
    /// A rejection that is not about the entered value is shown as an internal error. Push and
    /// FIDO2 have no typed value, so a rejection of those is a failed authentication.
    /// </summary>
    public static string GetOtpErrorMessage(bool push, bool fido2, bool invalidInput)
    {
        if (!invalidInput)
        {
            return DisplayMessages.InternalError;
        }

        if (push || fido2)
        {
            return DisplayMessages.LoginFailed;
        }

        return DisplayMessages.InvalidOtp;
    }
}
