/*
 * Handles a login renewal that needs the user. ConsumeAsync keeps the renewal and shows an action
 * chosen by the kind of identity provider. ProcessAsync takes the answer, runs the web login or
 * stores the new password or certificate PIN, and then RenewedAsync removes the action and signals
 * Done at most once.
 */
using System.Security;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The renewal of a login that needs the user (a web login at the external identity provider, or
/// the password or certificate again): shown until the user answers it; the controller logic is
/// told when it can log in again.
/// </summary>
public class TokenRenewalHandler : UserActionLifeCycleHandler
{
    private readonly Func<IdentityProvider?> _identityProvider;
    private readonly Func<IdentityProvider, ProviderHandler> _createProviderHandler;
    /// <summary>
    /// The pending renewal; every renewal consumable sets it, and only RenewedAsync clears it.
    /// </summary>
    private TokenRenewalConsumable? _renewal;

    public TokenRenewalHandler(UserActionLifeCycleLogic logic, Func<IdentityProvider?> identityProvider,
        Func<IdentityProvider, ProviderHandler> createProviderHandler) : base(logic)
    {
        _identityProvider = identityProvider;
        _createProviderHandler = createProviderHandler;
    }

    /// <summary>
    /// The action follows the identity provider: a web login, the password, or the certificate.
    /// </summary>
    public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
    {
        if (action is not TokenRenewalConsumable renewal)
        {
            return Task.CompletedTask;
        }

        _renewal = renewal;
        // A credential provider gets a password action; a certificate provider with a secure
        // certificate gets one that knows whether a PIN is needed; any other provider, a
        // certificate provider without one, or none gets the web login.
        switch (_identityProvider())
        {
            case CredentialProvider:
                RequestAction(new RenewCredentialsAction(), props);
                break;
            case CertificateProvider { SecureCertificate: { } certificate }:
                RequestAction(new RenewCertificateAction(certificate.Signer.GetSmartCardProperties(certificate).PinRequired), props);
                break;
            default:
                RequestAction(new RenewExternalAction(), props);
                break;
        }

        return Task.CompletedTask;
    }

    public override async Task ProcessAsync(IUserAction action)
    {
        // With no pending renewal or no provider the answer is dropped and the action stays.
        if (_renewal == null || _identityProvider() is not { } identityProvider)
        {
            return;
        }

        switch (action)
        {
            case RenewExternalAction:
                // RenewedAsync is passed as the web login's callback, so Done is signalled only
                // through it.
                await _createProviderHandler(identityProvider).RenewTokenAsync(() => RenewedAsync(action), null, false, false).ConfigureAwait(false);
                break;
            case RenewCredentialsAction credentials when identityProvider is CredentialProvider credentialProvider:
                // The controller logic logs in again with the new password.
                credentialProvider.Credentials = new Credentials(credentialProvider.Credentials?.Username!, credentials.Password);
                await RenewedAsync(action).ConfigureAwait(false);
                break;
            case RenewCertificateAction certificate when identityProvider is CertificateProvider { SecureCertificate: { } secureCertificate }:
                // If no PIN was entered, none is stored and the renewal goes on without one.
                if (certificate.Pin != null)
                {
                    using var pin = new SecureString();
                    foreach (var c in certificate.Pin)
                    {
                        pin.AppendChar(c);
                    }

                    // The PIN is stored under the certificate's id; the SecureString is disposed
                    // when this block ends.
                    secureCertificate.Signer.StoreCertificatePin(secureCertificate.Id!, pin);
                }

                await RenewedAsync(action).ConfigureAwait(false);
                break;
        }
    }

    private async Task RenewedAsync(IUserAction action)
    {
        Log.Info("The login was renewed by the user.");
        // The renewal is taken and cleared before any await, so an answer arriving meanwhile finds
        // none and stops at the guard, and Done runs at most once.
        var renewal = _renewal;
        _renewal = null;
        await Logic.RemoveRequestAsync(action).ConfigureAwait(false);
        renewal?.Done();
    }
}
