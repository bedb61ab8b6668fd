/*
 * Base of the provider login actions. It records whether to go to login before submitting with
 * processing, and exposes Processing as Authenticating. It routes service responses to an override
 * that each derived action supplies.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class LoginAction : ProcessingAction, ILoginAction
    {
        public bool GoToLogin { get; private set; }

        /// <summary>
        /// GoToLogin is set before the submission starts, and each call overwrites it; it defaults
        /// to false.
        /// </summary>
        public async Task SubmitWithLinksAsync(bool goToLogin = false)
        {
            GoToLogin = goToLogin;
            await SubmitWithProcessingAsync().ConfigureAwait(false);
        }

        public bool Authenticating
        {
            get => Processing;
            set => Processing = value;
        }

        public Task PlapResponseAsync(IConfiguratorManager configurationManager)
        {
            return ServiceResponseAsync(configurationManager);
        }

        /// <summary>
        /// A derived action without its own handling throws ProviderNotSupportedException here.
        /// </summary>
        public virtual Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            throw new ProviderNotSupportedException("Identity provider is not supported");
        }
    }
}
