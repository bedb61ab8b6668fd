/*
 * Carries a username and password for a credentials login; on a service response it copies both
 * from the configurator and submits.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.App.Interfaces;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        public string Username { get; set; }
        public SecureBytes Password { get; set; }

        public override async Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            var credentials = configurationManager.GetCredentials();
            Username = credentials?.Username;
            Password = credentials?.SecurePassword?.Clone();
            // Missing credentials leave both fields null, yet the action is still submitted, with
            // RememberMe on and stored credentials off.
            RememberMe = true;
            UseStoredCredentials = false;
            await SubmitAsync();
        }
    }
}
