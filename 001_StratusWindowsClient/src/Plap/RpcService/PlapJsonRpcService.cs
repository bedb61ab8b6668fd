/*
 * Exposes JSON-RPC methods on top of the configurator service to check configuration, initialize,
 * onboard with a PIN, log in and out, read login status and test domain connectivity. Most calls
 * delegate to PlapLoginHandler, while login and logout also update IPlapSessionConsumer, whose
 * active-session flag gates repeated requests. The domain passed to request-login is kept for the
 * LDAP check, and request-initialize clears it. The LDAP check runs in the background and is
 * polled, so a call reports success only once the cached task has finished and returned true.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using StreamJsonRpc;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Stratus.WindowsClient.SystemInformation;
using ContextType = System.DirectoryServices.AccountManagement.ContextType;

namespace Stratus.WindowsClient.Plap.RpcService;

internal class PlapJsonRpcService : ConfiguratorJsonRpcService
{
    private readonly PlapLoginHandler _plapLoginHandler;
    private readonly ConfigureParser _configureParser;
    private readonly IPlapSessionConsumer _plapSessionConsumer;
    
    /// <summary>
    /// Background LDAP probe shared across check-ldap-connection calls; null means none has started
    /// or the last one was discarded.
    /// </summary>
    private Task<bool> _checkLdapTask;
    /// <summary>
    /// Last domain from request-login, set back to null by request-initialize; IsConnectedToLdap
    /// uses it unless WMI reports a domain.
    /// </summary>
    private string _domain;

    public PlapJsonRpcService(
        PlapLoginHandler plapLoginHandler,
        ConfigureParser configureParser,
        IPlapSessionConsumer plapSessionConsumer) : base(configureParser,plapLoginHandler)
    {
        _plapLoginHandler = plapLoginHandler;
        _configureParser = configureParser;
        _plapSessionConsumer = plapSessionConsumer;
        IgnoreAuthenticationParameters = true;
    }

    [JsonRpcMethod("check-config")]
    public GenericContract CheckConfig()
    {
        Log.Info("Received request to check config");
        // Both the controller URL and the provider must report Configured; if either does not,
        // Success is false.
        var configSuccess = _configureParser.GetControllerUrlResponse().Configured &&
                            _configureParser.GetProviderResponse().Configured;
        return new GenericContract { Success = configSuccess };
    }

    [JsonRpcMethod("request-initialize")]
    public async Task<StatusResponseContract> RequestInitializeAsync(string username, string domain)
    {
        Log.Info("Received request to initialize");
        _domain = null;
        return new StatusResponseContract
        {
            Status = (await _plapLoginHandler.InitializeAsync(username, domain,_plapSessionConsumer.PlapUser,
                _plapSessionConsumer.UserPlapSessionIsActive)).ToString()
        };
    }

    [JsonRpcMethod("check-initialize")]
    public StatusResponseContract CheckInitialize(string username, string domain)
    {
        Log.Info("Received request to check if service is initialized");
        var isInitialized = _plapLoginHandler.IsInitialized();
        return new StatusResponseContract { Status = isInitialized.ToString() };
    }

    [JsonRpcMethod("request-login")]
    public async Task<GenericContract> RequestLoginAsync(string username, string domain, string password)
    {
        Log.Info($"Received login request for '{username}'");
        var contract = new GenericContract { Success = false }; 
        _domain = domain;
        
        // An active session returns Success false before the consumer is told about the user or
        // the handler sees the credentials.
        if (_plapSessionConsumer.UserPlapSessionIsActive)
        {
            Log.Info("User is already logged in, skipping action");
            return contract;
        }
        
        // The consumer records the user before the login outcome is known, so it stays set even if
        // LoginAsync returns false.
        _plapSessionConsumer.LoggedInPlapUser(username,domain);
        
        var credentials = new Credentials(username, password);
        var success = await _plapLoginHandler.LoginAsync(credentials).ConfigureAwait(false);
        
        contract.Success= success;

        return contract;
    }

    [JsonRpcMethod("request-onboarding")]
    public async Task<GenericContract> RequestOnboardingAsync(string pin)
    {
        return new GenericContract
        {
            Success = await _plapLoginHandler.OnboardAsync(pin).ConfigureAwait(false)
        };
    }

    [JsonRpcMethod("get-login-status")]
    public LoginContract GetLoginStatus()
    {
        Log.Info("Received request to get login status");
        return _plapLoginHandler.GetPlapLoginContract();
    }

    [JsonRpcMethod("check-ldap-connection")]
    public async Task<GenericContract> CheckLdapConnectionAsync(bool forceKill)
    {
        Log.Info($"Received request to check LDAP connection for domain '{_domain}' with force kill set to '{forceKill}'");

        // Dropping the reference does not stop a probe that is already running; it only makes the
        // check below start a new one.
        if (forceKill)
        {
            Log.Info("Stop any ongoing LDAP check");
            _checkLdapTask = null;
        }

        // A new probe starts when none exists or the last one finished with false, and a running
        // or successful probe is reused. The await here only runs on a completed task, so it does
        // not wait. Example: the first call starts a probe and returns false; a later call, after
        // the probe returned true, gives Success true without probing again.
        if (_checkLdapTask == null || (_checkLdapTask.IsCompleted && !await _checkLdapTask.ConfigureAwait(false)))
        {
            Log.Info("Start a new LDAP check");
            _checkLdapTask = Task.Run(IsConnectedToLdap);
        }

        // While the probe is still running the caller gets false and has to ask again.
        return new GenericContract { Success = _checkLdapTask.IsCompleted && await _checkLdapTask.ConfigureAwait(false) };
    }

    [JsonRpcMethod("request-logout")]
    public new GenericContract RequestLogout()
    {
        Log.Info("Received request to logout");
        var logoutContract = new GenericContract { Success = false };
        
        if (_plapSessionConsumer.UserPlapSessionIsActive)
        {
            Log.Info("User is already logged in, skipping action");
            return logoutContract;
        }
        
        _plapSessionConsumer.LoggedOutPlapUser();
        logoutContract.Success= _plapLoginHandler.RequestLogout();
        return logoutContract;
    }

    /// <summary>
    /// The base service calls this override. It goes straight to the login handler and leaves the
    /// session consumer's state unchanged.
    /// </summary>
    protected override void Logout()
    {
        _plapLoginHandler.RequestLogout();
    }

    private bool IsConnectedToLdap()
    {
        var domain = _domain;
        // On a domain-joined machine a non-empty WMI domain takes precedence; otherwise the last
        // login domain is used, which may be null.
        if (WMIHandler.GetWMIInfo("Win32_ComputerSystem", "PartOfDomain")?.ToLower() == "true")
        {
            var wmiDomain = WMIHandler.GetWMIInfo("Win32_ComputerSystem", "Domain");
            if (!string.IsNullOrEmpty(wmiDomain))
                domain = wmiDomain;
        }
        
        try
        {
            Log.Debug($"Query if LDAP is connected to domain '{domain}'");
            // Any failure to bind to the domain is caught below and reported as not connected.
            using var domainContext = new PrincipalContext(ContextType.Domain, domain);
            Log.Debug($"Connected to '{domainContext.ConnectedServer}'");
            return !string.IsNullOrEmpty(domainContext.ConnectedServer);
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to check for connected server '{e.Message}'");
            return false;
        }
    }
}
