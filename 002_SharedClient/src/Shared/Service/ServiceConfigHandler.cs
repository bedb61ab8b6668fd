using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service;

/// <summary>
/// What a service tells its configurator about its state, and how it takes a new configuration.
/// </summary>
public abstract class ServiceConfigHandler
{
    private readonly StatusProvider _statusProvider;

    protected ServiceConfigHandler(StatusProvider statusProvider)
    {
        _statusProvider = statusProvider;
    }

    public virtual bool Suspended => _statusProvider.Suspended;

    /// <summary>
    /// Applies the stored configuration again.
    /// </summary>
    public virtual Task ReloadAsync()
    {
        Log.Info("Reloading the configuration.");
        // Signed out with the credentials kept; the setup then makes and selects the profile
        // from the stored configuration again, and its session signs in anew.
        _statusProvider.Logout(false);
        _statusProvider.CleanState();
        _statusProvider.SetupLogic.RetrieveSetupAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The service's status; with details, also that of each site.
    /// </summary>
    public StatusResponseContract GetStatus(bool showDetails)
    {
        var error = GetError();
        return new StatusResponseContract
        {
            Status = Suspended ? "Suspended" : GetConnectionStatus(),
            Errors = string.IsNullOrEmpty(error) ? new List<string>() : new List<string> { error },
            // The sites of every session of the selected profile's group.
            SiteDetails = showDetails
                ? _statusProvider.AppSettings.Setup.GetSessionsForCurrentProfile()
                    .SelectMany(sessionLogic => sessionLogic.SiteDetails).ToList()
                : null,
        };
    }

    /// <summary>
    /// Signs out, dropping the stored credentials.
    /// </summary>
    public virtual void Logout()
    {
        _statusProvider.Logout(true);
    }

    /// <summary>
    /// The last error, or null or empty when there is none.
    /// </summary>
    protected abstract string GetError();

    protected virtual string GetConnectionStatus()
    {
        return _statusProvider.ConnectionStatus.ToString();
    }
}
