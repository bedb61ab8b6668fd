/*
 * A user action for a certificate password prompt; it carries the remedy properties and a
 * parameterless factory for the signed data, both fixed at construction.
 */
using System;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCertificateAction : UserAction
    {
        public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction, string groupId)
            : base(id, message, groupId: groupId)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public RemedyProperties RemedyProperties { get; }
        public Func<SignedData> CreateSignedDataFunction { get; }

        /// <summary>
        /// Strips "Action" from the class name and lowercases the first letter:
        /// "EnterPasswordCertificateAction" becomes "EnterPasswordCertificate", then
        /// "enterPasswordCertificate".
        /// </summary>
        public override string Type => nameof(EnterPasswordCertificateAction).Replace("Action", "", StringComparison.Ordinal)[0..1].ToLower() +
                                       nameof(EnterPasswordCertificateAction).Replace("Action", "", StringComparison.Ordinal).Substring(1);
    }
}
