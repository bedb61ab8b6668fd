/*
 * Extends the login action with three flags: remember the credentials, use stored credentials, and
 * mark an automatic login in progress. The certificate, credentials and external actions inherit
 * them.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
    {
        public bool RememberMe { get; set; }
        public bool UseStoredCredentials { get; set; }
        public bool AutoLoginOngoing { get; set; }
    }
}
