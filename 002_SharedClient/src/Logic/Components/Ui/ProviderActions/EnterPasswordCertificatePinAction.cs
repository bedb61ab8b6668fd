/*
 * A certificate prompt like the password one, but with a settable Pin and a signed-data factory
 * that takes a string. Remedy properties and factory are fixed at construction.
 */
using System;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificatePinAction : UserAction
    {
        public EnterPasswordCertificatePinAction(string id, string message, RemedyProperties remedyProperties, Func<string, SignedData> createSignedDataFunction, string groupId)
            : base(id, message, groupId: groupId)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public RemedyProperties RemedyProperties { get; }
        public Func<string, SignedData> CreateSignedDataFunction { get; }
        /// <summary>
        /// Settable by whoever answers the action; nothing in this class passes it to
        /// CreateSignedDataFunction.
        /// </summary>
        public string Pin { get; set; }

        /// <summary>
        /// Gives "enterPasswordCertificatePin": "Action" is removed and the first letter is
        /// lowercased.
        /// </summary>
        public override string Type => nameof(EnterPasswordCertificatePinAction).Replace("Action", "", StringComparison.Ordinal)[0..1].ToLower() +
                                       nameof(EnterPasswordCertificatePinAction).Replace("Action", "", StringComparison.Ordinal).Substring(1);
    }
}
