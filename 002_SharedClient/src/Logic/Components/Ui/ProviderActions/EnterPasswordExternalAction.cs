/*
 * A password prompt for an external provider; the provider name is read once from the remedy
 * properties at construction.
 */
using System;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordExternalAction : UserAction
    {
        public EnterPasswordExternalAction(string id, string message, RemedyProperties remedyProperties, string groupId)
            : base(id, message, groupId: groupId)
        {
            RemedyProperties = remedyProperties;
            // Null remedy properties give a null Name instead of throwing.
            Name = remedyProperties?.Name;
        }

        public RemedyProperties RemedyProperties { get; }
        public string Name { get; }

        /// <summary>
        /// Gives "enterPasswordExternal".
        /// </summary>
        public override string Type => nameof(EnterPasswordExternalAction).Replace("Action", "", StringComparison.Ordinal)[0..1].ToLower() +
                                       nameof(EnterPasswordExternalAction).Replace("Action", "", StringComparison.Ordinal).Substring(1);

    }
}
