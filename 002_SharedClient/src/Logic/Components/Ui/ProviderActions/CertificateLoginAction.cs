/*
 * Holds the certificate list, the chosen certificate and the PIN flags of a certificate login. The
 * UI picks a certificate by thumbprint, and a change of choice marks the PIN for cleaning. A
 * service response instead takes the certificate from the configurator and submits at once.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using System.Collections.Generic;
using System.Security;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CertificateLoginAction : AuthenticationLoginAction
    {
        public List<SecureCertificate> Certificates { get; set; }
        public SecureCertificate SelectedCertificate { get; set; }
        public bool UsePinCaching { get; set; }
        public SecureString Pin { get; set; }
        public bool ShowPinUi { get; set; }
        public bool CancelPinUi { get; set; }
        public bool CleanPin { get; set; }
        public bool Refresh { get; set; }

        /// <summary>
        /// Matches the thumbprint against each certificate's Id; a null list or no match leaves
        /// SelectedCertificate null. CleanPin is set whenever the Id differs from before: switching
        /// A to B, or A to none, sets it, while reselecting A does not. It is never reset to false
        /// here.
        /// </summary>
        public void SetCertificateThumbprint(string certificateThumbprint)
        {
            var previouslySelectedCertificateThumbprint = SelectedCertificate?.Id;
            SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);

            if (previouslySelectedCertificateThumbprint != SelectedCertificate?.Id)
            {
                CleanPin = true;
            }
        }

        /// <summary>
        /// Drops any entered PIN and flags the PIN prompt as cancelled.
        /// </summary>
        public void SetCancelPin()
        {
            Pin = null;
            CancelPinUi = true;
        }

        /// <summary>
        /// Overrides any UI choice with the configurator's authentication certificate before
        /// submitting.
        /// </summary>
        public override Task ServiceResponseAsync(IConfiguratorManager configurationManager)
        {
            SelectedCertificate = configurationManager.GetAuthenticationCert();
            return SubmitAsync();
        }
    }
}
