/*
 * Fixed English texts shown to the user; each expression-bodied property returns the same literal
 * on every read.
 */
namespace Shared.Client.Resources;

/// <summary>
/// The texts the client shows the user.
/// </summary>
public static class DisplayMessages
{
    public static string ApiIncompatibleError => "This client version cannot talk to the controller. Please update the client.";
    /// <summary>
    /// Shown by RemedyHandler when signing for a certificate password remedy yields nothing.
    /// </summary>
    public static string CertificateFailed => "Login with the certificate failed.";
    public static string ClientUpdateServiceError => "The update service is not available.";
    public static string ClientUpdateStartError => "The client update could not be started.";
    public static string ControllerConnectionError => "Could not connect to the controller.";
    public static string DefaultOnBoardingOtpPushMessage => "Approve the login request on your device.";
    /// <summary>
    /// RemedyHandler shows this when no gateway is found for a site's reason or no identity
    /// provider is set for a second factor.
    /// </summary>
    public static string InternalError => "An internal error occurred.";
    public static string InvalidCertificateError => "The certificate is not valid.";
    public static string InvalidClaimsToken => "The login is no longer valid. Please log in again.";
    public static string InvalidControllerUrl => "The controller URL is not valid.";
    public static string InvalidIdentityProvider => "The identity provider is not valid.";
    /// <summary>
    /// Both second-factor handlers show this when a FIDO2 seed is answered with no security key
    /// present.
    /// </summary>
    public static string Fido2NoAuthenticator => "No security key was found.";
    public static string InvalidOtp => "The one-time code is not correct.";
    public static string InvalidPassword => "The user name or password is not correct.";
    public static string LicenseError => "There is no valid license for this client.";
    public static string LoginFailed => "Login failed.";
    public static string NoEntitlementToken => "You have no access to any site.";
    public static string NotAController => "The address is not a controller.";
    public static string OnBoardingFailedError => "Setting up the second factor failed.";
    public static string PleaseContactYourAdministrator => "Please contact your administrator.";
    public static string ProcessFailedToStart => "The program could not be started.";
    public static string ProfilesControlledByAdmin => "The profiles of this collective are managed by your administrator.";
    public static string SamlFailed => "Login at the identity provider failed.";
}
