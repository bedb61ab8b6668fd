/*
 * A user action asking for the password of stored credentials; it keeps the remedy properties and
 * a settable Password, which ToString masks.
 */
using Shared.Client.Logic.Components.UserAction.Types;
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCredentialsAction : UserAction
    {
        public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties, string groupId)
            : base(id, message, groupId: groupId)
        {
            RemedyProperties = remedyProperties;
        }

        public RemedyProperties RemedyProperties { get; }
        public string Password { get; set; }

        public override string ToString()
        {
            // Prints *** in place of Password, so the value does not appear in ToString output.
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: ***";
        }

        /// <summary>
        /// Gives "enterPasswordCredentials" from the class name.
        /// </summary>
        public override string Type => nameof(EnterPasswordCredentialsAction).Replace("Action", "", StringComparison.Ordinal)[0..1].ToLower() +
                                       nameof(EnterPasswordCredentialsAction).Replace("Action", "", StringComparison.Ordinal).Substring(1);
    }
}
