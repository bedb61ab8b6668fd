using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// The user action for configurations that involves both our ui and external provider(s).
    /// </summary>
    public class ExternalLoginAction : AuthenticationLoginAction
    {
        /// <summary>
        /// This value will be true when user pressed the "Continue to log in" button.
        /// </summary>
        public bool LoginInProgress { get; set; }

        /// <summary>
        /// Used to differ between the two different ways the user can switch profile;
        /// which profile to use (e.g. if more than one is setup for the selected collective) and remote login. 
        /// </summary>
        public string Username { get; set; } 

        /// <summary>
        /// Used to differ between the two different ways the user can switch profile;
        /// which profile to use (e.g. if more than one is setup for the selected collective) and remote login. 
        /// </summary>
        public string Provider { get; set; }

        /// <summary>
        /// Enlisted together with username, will indicate (if true) that the user would like to switch user.
        /// </summary>
        public bool SwitchUser { get; set; }

        /// <summary>
        /// Id number of the app instance that was last involved in the user action.
        /// </summary>
        public Guid? LiveAppInstance { get; set; }

    }
}
