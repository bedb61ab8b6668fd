/*
 * Turns the configurator's settings into stored settings through IConfiguratorManager and the
 * profiles of Setup, and reads them back as text for get-config. Parse calls the setters in a
 * fixed order and collects one ResultContract per setting it tried, so a failing setting does not
 * stop the others. Both a changed profile link and RemoveConfiguration clear the existing profiles
 * through RemoveProfiles, and drop the CA certificate of a controller host that is left behind.
 * GetStoredConfiguration answers with two entries: the controller URL, then the way to sign in.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Service.Logging;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator;

/// <summary>
/// Applies a configuration the configurator sends to the service's settings, and reports what
/// is configured.
/// </summary>
public class ConfigureParser
{
    private readonly IConfiguratorManager _configuratorManager;
    private readonly Setup _setup;

    public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
    {
        _configuratorManager = configuratorManager;
        _setup = setup;
    }

    /// <summary>
    /// Applies each value the configuration holds; one result per value. Authentication values
    /// are skipped when ignoreAuthenticationParameters is set.
    /// </summary>
    public ConfigurationResponseContract Parse(ConfigurationContract configuration, bool ignoreAuthenticationParameters)
    {
        // Results start empty, so a contract with every option null yields an empty list, and
        // ConfiguratorJsonRpcService then skips the reload.
        var response = new ConfigurationResponseContract();
        // The profile goes first: a new profile drops the profiles of the old one, and with them
        // the credentials stored for them, before new credentials are stored.
        if (configuration.ProfileLink != null)
        {
            response.Results.Add(SetProfileLink(configuration.ProfileLink));
        }

        if (configuration.LogLevel != null)
        {
            response.Results.Add(SetLogLevel(configuration.LogLevel));
        }

        // The profile link and log level results already added are still returned; credentials and
        // certificates are then neither stored nor reported.
        if (ignoreAuthenticationParameters)
        {
            return response;
        }

        // Either value alone is enough to get here; SetCredentials then reports a failure rather
        // than storing half a pair.
        if (configuration.Username != null || configuration.Password != null)
        {
            response.Results.Add(SetCredentials(configuration.Username, configuration.Password));
        }

        // A certificate of the Local Computer store overrides the p12/pfx file.
        if (configuration.LocalComputerCertificateName != null)
        {
            response.Results.Add(SetLocalComputerCertificate(configuration.LocalComputerCertificateName));
        }
        else if (configuration.AuthenticationCertificatePath != null)
        {
            // The file is tried even when no certificate password was sent.
            response.Results.Add(SetAuthenticationCertificate(configuration.AuthenticationCertificatePath,
                configuration.AuthenticationCertificatePassword ?? ""));
        }

        return response;
    }

    /// <summary>
    /// Whether a controller URL is configured, and which.
    /// </summary>
    public InformationContract GetControllerUrlResponse()
    {
        // A null controller URL is what counts as no profile link.
        var controllerUrl = _configuratorManager.ControllerUrl;
        return controllerUrl == null
            ? new InformationContract { Configured = false, Response = "No profile link is configured." }
            : new InformationContract { Configured = true, Response = $"Profile link: {controllerUrl}" };
    }

    /// <summary>
    /// Whether a way to sign in (credentials or a certificate) is configured, and which.
    /// </summary>
    public InformationContract GetProviderResponse()
    {
        var certificateName = _configuratorManager.PreferredAuthenticationCertificateName;
        // A chosen certificate wins over an identity provider and over stored credentials; the
        // store label follows UseLocalComputerCertificateStore.
        if (!string.IsNullOrEmpty(certificateName))
        {
            var store = _configuratorManager.UseLocalComputerCertificateStore ? "Local Computer" : "service";
            return new InformationContract { Configured = true, Response = $"Authentication certificate: {certificateName} ({store} store)" };
        }

        // The identity provider of a profile made from the link is asked before the credentials,
        // since a storage may hand out its credentials only once.
        var identityProvider = _setup.SelectedProfile?.IdentityProvider;
        if (identityProvider != null)
        {
            return new InformationContract { Configured = true, Response = $"Identity provider: {identityProvider.Name}" };
        }

        var credentials = _configuratorManager.GetCredentials();
        // Credentials are checked for null first, since IsNullOrEmpty is called on the instance.
        if (credentials != null && !credentials.IsNullOrEmpty())
        {
            return new InformationContract { Configured = true, Response = $"Username: {credentials.Username}" };
        }

        return new InformationContract { Configured = false, Response = "No credentials or certificate are configured." };
    }

    public StoredConfigurationContract GetStoredConfiguration()
    {
        // Always these two entries, in this order.
        return new StoredConfigurationContract { Configs = [GetControllerUrlResponse(), GetProviderResponse()] };
    }

    /// <summary>
    /// Removes the stored controller URL, credentials and certificate choice.
    /// </summary>
    public void RemoveConfiguration()
    {
        Log.Info("Removing the configuration.");
        // The host is read before RemoveControllerUrl below, while it is still known, so its CA
        // certificate can be removed.
        var controllerUrl = _configuratorManager.ControllerUrl;
        if (controllerUrl != null)
        {
            _configuratorManager.RemoveCaCert(controllerUrl.Host);
        }

        RemoveProfiles();
        _configuratorManager.RemoveControllerUrl();
        _configuratorManager.RemoveCredentials();
        _configuratorManager.RemoveAuthenticationCertificateName();
        // Resets the store choice together with the certificate name removed above.
        _configuratorManager.UseLocalComputerCertificateStore = false;
    }

    private ResultContract SetProfileLink(string profileLink)
    {
        // Validation comes first, so an invalid link changes nothing: no profiles are removed and
        // the stored URL stays.
        Uri controllerUrl;
        try
        {
            // The administrators' control is not asked about: the configurator takes it back.
            controllerUrl = UrlFormatter.ValidateControllerUrl(profileLink, null, out _);
        }
        catch (UrlException e)
        {
            Log.Warn(e.Message);
            return Failure($"Profile link '{profileLink}' not set: {e.UserFriendlyError}");
        }

        // The stored URL is built from the trimmed text, while validation got the text as sent.
        var link = profileLink.Trim();
        var previousUrl = _configuratorManager.ControllerUrl;
        if (previousUrl != null && !string.Equals(previousUrl.ToString(), new Uri(WithScheme(link)).ToString(), StringComparison.Ordinal))
        {
            Log.Info("The profile link changed; the profiles of the previous one are removed.");
            // The CA certificate is kept when only the scheme, port or path changes; host names
            // are compared without case.
            if (!string.Equals(previousUrl.Host, controllerUrl.Host, StringComparison.OrdinalIgnoreCase))
            {
                _configuratorManager.RemoveCaCert(previousUrl.Host);
            }

            RemoveProfiles();
        }

        // This runs on every accepted link, also an unchanged one.
        _configuratorManager.RemoveProfilesControlledByAdminCollectives();
        _configuratorManager.ControllerUrl = new Uri(WithScheme(link));
        return Success($"Profile link set to {link}");
    }

    private ResultContract SetLogLevel(string text)
    {
        // Text that names no log level gives null.
        var logLevel = text.ToLogLevel();
        if (logLevel == null)
        {
            return Failure($"Log level '{text}' is not one of: {string.Join(", ", Enum.GetNames<LogLevel>())}");
        }

        // Kept in the manager's settings and also set on Log, so it applies at once.
        _configuratorManager.LogLevel = logLevel.Value;
        Log.Level = logLevel.Value;
        Log.Info($"Log level set to {logLevel.Value}.");
        return Success($"Log level set to {logLevel.Value}");
    }

    private ResultContract SetCredentials(string? username, string? password)
    {
        // Null and empty count alike; both values are needed.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return Failure("Credentials not set: both a username (-u) and a password (-p) are needed.");
        }

        _configuratorManager.StoreCredentials(new Credentials(username, password));
        return Success($"Credentials set for user {username}");
    }

    private ResultContract SetAuthenticationCertificate(string path, string password)
    {
        string? name;
        try
        {
            // The returned name identifies the certificate; an empty or null name means the file
            // could not be opened.
            name = _configuratorManager.StoreAuthenticationCert(path, password);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Warn($"Could not read the certificate file '{path}': {e.Message}");
            return Failure($"Authentication certificate not set: {e.Message}");
        }

        if (string.IsNullOrEmpty(name))
        {
            return Failure($"Authentication certificate not set: '{path}' could not be opened with the password given.");
        }

        // A certificate from a file selects the service store, replacing an earlier Local Computer
        // choice.
        _configuratorManager.PreferredAuthenticationCertificateName = name;
        _configuratorManager.UseLocalComputerCertificateStore = false;
        return Success($"Authentication certificate set to {name}");
    }

    private ResultContract SetLocalComputerCertificate(string name)
    {
        var certificates = _configuratorManager.GetLocalComputerCertificates();
        // The name must match exactly, with case; for an empty store All is true, so the failure
        // lists none.
        if (certificates.All(certificate => certificate.Name != name))
        {
            var available = certificates.Count == 0
                ? "none"
                : string.Join(", ", certificates.Select(certificate => certificate.Name));
            return Failure($"Certificate '{name}' is not in the Local Computer store. Available certificates: {available}");
        }

        _configuratorManager.PreferredAuthenticationCertificateName = name;
        // The flag tells GetProviderResponse and later sign-ins to look in the Local Computer
        // store.
        _configuratorManager.UseLocalComputerCertificateStore = true;
        return Success($"Authentication certificate set to {name} (Local Computer store)");
    }

    /// <summary>
    /// Removes every profile and its session; the service makes them again from the profile link.
    /// </summary>
    private void RemoveProfiles()
    {
        // Used both by RemoveConfiguration and by a changed profile link.
        foreach (var profile in _setup.FetchAllProfiles())
        {
            _setup.RemoveProfile(profile);
        }
    }

    private static string WithScheme(string link) => link.Contains("://", StringComparison.Ordinal) ? link : "https://" + link;

    private static ResultContract Success(string response) => new() { Success = true, Response = response };

    private static ResultContract Failure(string response) => new() { Success = false, Response = response };
}
