/*
 * Keeps one set of credentials in memory and ignores profileId, so all profiles share the same
 * slot. Storing fills the slot, fetching empties it, and removing resets it to NullCredentials.
 */
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Stratus.WindowsClient.SettingsManagement;

namespace Stratus.WindowsClient.Plap.Configuration
{
    public class PlapSecureStorage : SecureStorage
    {
        public PlapSecureStorage(ICertificateManager certificateManager, Keychain keychain) : base(certificateManager, keychain, null)
        {
        }

        public override bool HasCredentials(string profileId)
        {
            return credentials != null && !credentials.IsNullOrEmpty();
        }

        public override Credentials FetchCredentials(string profileId)
        {
            // A second fetch without a new store returns NullCredentials.
            var res = credentials;
            //Assuming these are only used once.
            credentials = NullCredentials;
            return res;
        }

        public override void StoreCredentials(Credentials credentials, string profileId)
        {
            this.credentials = credentials;
        }

        public override void RemoveCredentials(string profileId)
        {
            credentials = NullCredentials;
        }

        /// <summary>
        /// Static fields are initialized before any instance exists, so the instance field below
        /// can use NullCredentials even though it is declared after it.
        /// </summary>
        private static readonly Credentials NullCredentials = new Credentials("", "");

        private Credentials credentials = NullCredentials;
    }
}
