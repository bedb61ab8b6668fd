/*
 * Maps each remedy consumable to a user action and, once the user answers, checks or forwards the
 * answer. ConsumeAsync picks the action type by the kind of remedy and, for password remedies, by
 * the current identity provider. ProcessAsync later receives the answered action and sends it to a
 * validator on the remedy action handler or to the gateway of the site that asked. Every answer
 * ends in AnswerAsync, which either removes the action or asks for new input with an error.
 * RemoveAsync detaches the handler and withdraws every action type it can create.
 */
using System.Security;
using System.Security.Cryptography;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns the remedies gateways ask for into actions for the user and hands the answers on: a
/// second factor and a password to the controller (whose new claims token the gateways then get),
/// a reason back to the gateway of the site that asked. A message is only acknowledged.
/// </summary>
public class RemedyHandler : UserActionLifeCycleHandler
{
    /// <summary>
    /// Sets up second-factor seeds and validates passwords, signatures and one-time codes; each
    /// validation's result decides whether the action is removed or asked again.
    /// </summary>
    private readonly IRemedyActionHandler _remedyActionHandler;
    /// <summary>
    /// Called at each use rather than once, so a change of provider during the session is seen by
    /// the next remedy or answer.
    /// </summary>
    private readonly Func<IdentityProvider?> _identityProvider;
    /// <summary>
    /// Looked up by the action's Source; a null result ends the reason with an internal error.
    /// </summary>
    private readonly Func<string, ControlChannelGatewayClient?> _gatewayOfSite;
    /// <summary>
    /// Optional; the SAML answer case runs only when it is set.
    /// </summary>
    private readonly Func<IdentityProvider, ProviderHandler>? _createProviderHandler;
    /// <summary>
    /// Optional; when null, every FIDO2 second factor is refused with the no-security-key error.
    /// </summary>
    private readonly Fido2Handler? _fido2Handler;

    /// <param name="identityProvider">The session's identity provider.</param>
    /// <param name="gatewayOfSite">The control channel of a site's gateway, null while it has none.</param>
    /// <param name="createProviderHandler">Runs a web login at the external identity provider.</param>
    /// <param name="fido2Handler">Finds the security key a FIDO2 second factor needs.</param>
    public RemedyHandler(UserActionLifeCycleLogic logic, IRemedyActionHandler remedyActionHandler,
        Func<IdentityProvider?> identityProvider, Func<string, ControlChannelGatewayClient?> gatewayOfSite,
        Func<IdentityProvider, ProviderHandler>? createProviderHandler = null, Fido2Handler? fido2Handler = null) : base(logic)
    {
        _remedyActionHandler = remedyActionHandler;
        _identityProvider = identityProvider;
        _gatewayOfSite = gatewayOfSite;
        _createProviderHandler = createProviderHandler;
        _fido2Handler = fido2Handler;
    }

    /// <summary>
    /// Each case only requests an action and validates nothing yet; a consumable of any other type
    /// is ignored. Cases are tried in order, so the guarded password cases must stay above the
    /// unguarded one.
    /// </summary>
    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        switch (action)
        {
            case RemedyDisplayMessage displayMessage:
                RequestAction(new DisplayMessageAction(displayMessage.ActionId, displayMessage.Message, displayMessage.GroupId), props);
                break;
            case RemedyReason reason:
                RequestAction(new ReasonAction(reason.ActionId, reason.Message, reason.RemedyProperties, props?.Source, reason.GroupId), props);
                break;
            // Taken only when the provider is a certificate provider holding a secure certificate;
            // otherwise the later password cases apply.
            case RemedyEnterPassword enterPassword when _identityProvider() is CertificateProvider { SecureCertificate: { } certificate }:
                // The smart card's properties decide the action: if a PIN is needed, the callback
                // takes the PIN the user typed, otherwise it signs without one. Signing sits
                // inside the callback, so nothing is signed until the user answers.
                RequestAction(certificate.Signer.GetSmartCardProperties(certificate).PinRequired
                    ? new EnterPasswordCertificatePinAction(enterPassword.ActionId, enterPassword.Message, enterPassword.RemedyProperties,
                        pin => Sign(certificate, pin), enterPassword.GroupId)
                    : new EnterPasswordCertificateAction(enterPassword.ActionId, enterPassword.Message, enterPassword.RemedyProperties,
                        () => Sign(certificate, null), enterPassword.GroupId), props);
                break;
            case RemedyEnterPassword enterPassword when _identityProvider() is SamlProvider:
                RequestAction(new EnterPasswordExternalAction(enterPassword.ActionId, enterPassword.Message, enterPassword.RemedyProperties, enterPassword.GroupId), props);
                break;
            // Any other provider, including none at all, gets the credentials action.
            case RemedyEnterPassword enterPassword:
                RequestAction(new EnterPasswordCredentialsAction(enterPassword.ActionId, enterPassword.Message, enterPassword.RemedyProperties, enterPassword.GroupId), props);
                break;
            case RemedyOtp otp:
                var identityProvider = _identityProvider();
                // The provider id must parse as a Guid and the handler must produce a seed. On any
                // failure, including no identity provider, the remedy is logged and dropped with
                // no action, so the user sees nothing for it.
                if (identityProvider == null || !Guid.TryParse(otp.RemedyProperties.ProviderId, out var providerId)
                    || !_remedyActionHandler.InitializeOtpSeed(identityProvider, providerId, out IOtpSeed otpSeed))
                {
                    Log.Warn($"No second factor could be set up for '{otp.ActionId}'.");
                    break;
                }

                RequestAction(new RemedyOtpAction(otp.ActionId, otp.Message, otp.RemedyProperties, otpSeed, otp.GroupId), props);
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The sites that asked for remedies are gone (the session logged out): the handler stops and
    /// takes away the actions it made, so an answer to one is refused as for any unknown action.
    /// </summary>
    public Task RemoveAsync()
    {
        Logic.RemoveHandler(this);
        return Logic.RemoveRequestsAsync(typeof(DisplayMessageAction), typeof(ReasonAction), typeof(EnterPasswordCertificatePinAction),
            typeof(EnterPasswordCertificateAction), typeof(EnterPasswordExternalAction), typeof(EnterPasswordCredentialsAction),
            typeof(RemedyOtpAction));
    }

    /// <summary>
    /// Runs when the user has answered an action; only the action types this handler creates are
    /// acted on.
    /// </summary>
    public override async Task ProcessAsync(IUserAction action)
    {
        switch (action)
        {
            // A message needs no answer, so answering it just removes it without going through
            // AnswerAsync.
            case DisplayMessageAction:
                await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
                break;
            case ReasonAction reason:
                await AnswerReasonAsync(reason).ConfigureAwait(false);
                break;
            case RemedyOtpAction otp:
                await AnswerOtpAsync(otp).ConfigureAwait(false);
                break;
            // The web login runs first; the callback reads the provider's token at the time it
            // runs and sends it to the validator in place of a password.
            case EnterPasswordExternalAction external when _identityProvider() is SamlProvider saml && _createProviderHandler != null:
                await _createProviderHandler(saml).RenewTokenAsync(async () =>
                {
                    var samlInfo = new EnterPasswordInfo { RemedyProperties = external.RemedyProperties, SamlToken = saml.Token };
                    await AnswerAsync(external, _remedyActionHandler.ValidateEnterPassword(samlInfo, out var samlError) ? null : samlError).ConfigureAwait(false);
                }, null, true, false).ConfigureAwait(false);
                break;
            case EnterPasswordCertificateAction certificate:
                // The stored callback signs without a PIN.
                await AnswerSignedAsync(certificate, certificate.RemedyProperties, certificate.CreateSignedDataFunction).ConfigureAwait(false);
                break;
            case EnterPasswordCertificatePinAction certificatePin:
                // Wrapped so the PIN the user entered is read only when signing runs inside
                // AnswerSignedAsync.
                await AnswerSignedAsync(certificatePin, certificatePin.RemedyProperties,
                    () => certificatePin.CreateSignedDataFunction(certificatePin.Pin)).ConfigureAwait(false);
                break;
            case EnterPasswordCredentialsAction enterPassword:
                var info = new EnterPasswordInfo { RemedyProperties = enterPassword.RemedyProperties, Password = enterPassword.Password };
                // A true result passes null, so AnswerAsync removes the action; false passes the
                // handler's error and the form is shown again.
                await AnswerAsync(action, _remedyActionHandler.ValidateEnterPassword(info, out var errorMessage) ? null : errorMessage).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// The controller checks the certificate's signature of random data in place of a password.
    /// </summary>
    private async Task AnswerSignedAsync(IUserAction action, RemedyProperties remedyProperties, Func<SignedData?> sign)
    {
        // Signing runs synchronously here; a null result, whether the key did not sign, refused
        // the PIN or gave no certificate, is shown as the one certificate error.
        var signedData = sign();
        if (signedData == null)
        {
            await AnswerAsync(action, new ErrorMessage(DisplayMessages.CertificateFailed)).ConfigureAwait(false);
            return;
        }

        var info = new EnterPasswordInfo { RemedyProperties = remedyProperties, SignedData = signedData };
        await AnswerAsync(action, _remedyActionHandler.ValidateEnterPassword(info, out var errorMessage) ? null : errorMessage).ConfigureAwait(false);
    }

    /// <summary>
    /// Random data signed with the certificate's key (with the PIN when one is given); null when
    /// the key does not sign or refuses the PIN.
    /// </summary>
    private static SignedData? Sign(SecureCertificate certificate, string? pin)
    {
        // Fresh 32 random bytes for every answer, so no two answers sign the same data.
        var data = RandomNumberGenerator.GetBytes(32);
        byte[]? signature;
        if (pin == null)
        {
            // The out value is discarded; only the returned signature counts.
            signature = certificate.Signer.SignSecureCertificateData(certificate, data, out _);
        }
        else
        {
            // The PIN is copied char by char into a SecureString that the using disposes when the
            // method ends.
            using var securePin = new SecureString();
            foreach (var c in pin)
            {
                securePin.AppendChar(c);
            }

            try
            {
                signature = certificate.Signer.SignSecureCertificateDataUsingPin(certificate, data, securePin);
            }
            catch (CryptographicException e)
            {
                Log.Info($"The certificate's key refused the PIN: {e.Message}");
                return null;
            }
        }

        // The certificate's DER form goes with the signature; without either one there is nothing
        // to check, so the result is null.
        var der = certificate.Signer.FetchSecureCertificateDer(certificate);
        if (signature == null || der == null)
        {
            return null;
        }

        // All three byte arrays are sent as Base64 text.
        return new SignedData
        {
            Data = Convert.ToBase64String(data),
            Signature = Convert.ToBase64String(signature),
            Certificate = Convert.ToBase64String(der),
        };
    }

    private async Task AnswerReasonAsync(ReasonAction reason)
    {
        // Source is the site that raised the remedy, carried over from ConsumeAsync's props; no
        // source, or no gateway for it, ends in an internal error shown on the action.
        var gateway = reason.Source == null ? null : _gatewayOfSite(reason.Source);
        if (gateway == null)
        {
            await AnswerAsync(reason, new ErrorMessage(DisplayMessages.InternalError)).ConfigureAwait(false);
            return;
        }

        try
        {
            // The action is removed only after the gateway took the reason; a throw while sending
            // keeps the action and shows the exception's message.
            await gateway.SendReasonAsync(reason.Id, reason.Reason).ConfigureAwait(false);
            await AnswerAsync(reason, null).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Warn($"The reason for '{reason.Id}' was not taken: {e.Message}");
            await AnswerAsync(reason, new ErrorMessage(e.Message)).ConfigureAwait(false);
        }
    }

    private async Task AnswerOtpAsync(RemedyOtpAction otp)
    {
        // A FIDO2 seed needs a key present right now; with no FIDO2 handler the check fails too,
        // and the user is asked again before anything is sent.
        if (otp.OtpSeed is FIDO2Otp && _fido2Handler?.IsAuthenticatorPresent() != true)
        {
            await AnswerAsync(otp, new ErrorMessage(DisplayMessages.Fido2NoAuthenticator)).ConfigureAwait(false);
            return;
        }

        // The typed code and the push choice come from the user; the FIDO2 flag, the send-password
        // flag (only for a push seed with it set) and the RADIUS state (only for a RADIUS
        // challenge, else null) come from the seed's type.
        var info = new OtpRequestInformation
        {
            RemedyProperties = otp.RemedyProperties,
            Otp = otp.Pin,
            Push = otp.Push,
            FIDO2 = otp.OtpSeed is FIDO2Otp,
            SendPassword = otp.OtpSeed is PushOtp { SendPassword: true },
            State = (otp.OtpSeed as RadiusChallenge)?.State,
        };
        ErrorMessage? errorMessage = null;
        try
        {
            // A missing provider is thrown as an ErrorMessageException, so the catch below turns
            // it into the internal error like any other refusal.
            var identityProvider = _identityProvider() ?? throw new ErrorMessageException(DisplayMessages.InternalError);
            // The callback reports true once the logic no longer knows the action, for example
            // after RemoveAsync withdrew it, which lets the validation see that nobody awaits it
            // any more.
            await _remedyActionHandler.ValidateOtpAsync(identityProvider, info, () => Logic.GetUserActionFromId(otp.Id) == null).ConfigureAwait(false);
        }
        catch (ErrorMessageException e)
        {
            errorMessage = e.ErrorMessage;
        }
        catch (Exception e)
        {
            // Any other exception is logged and shown with its raw message.
            Log.Warn($"The second factor for '{otp.Id}' was not taken: {e.Message}");
            errorMessage = new ErrorMessage(e.Message);
        }

        await AnswerAsync(otp, errorMessage).ConfigureAwait(false);
    }

    /// <summary>
    /// An answer taken removes the action; a refused one shows it again with the error.
    /// </summary>
    private async Task AnswerAsync(IUserAction action, ErrorMessage? errorMessage)
    {
        // Processing is cleared in both outcomes, so a refused action can be answered again.
        action.Processing = false;
        if (errorMessage == null)
        {
            await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
            return;
        }

        // The error is set on the same action, which is handed back for new input rather than
        // recreated.
        action.ErrorMessage = errorMessage;
        Logic.RequestNewInput(action);
    }
}
