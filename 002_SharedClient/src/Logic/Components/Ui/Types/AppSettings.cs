using System.Security.Cryptography;
using Shared.Client.DeviceClaims;

namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// The client's settings as the interface sees them, with the state of updates and profile
/// switches.
/// </summary>
public class AppSettings
{
    public AppSettings(ClientType clientType, Setup.Setup setup)
    {
        ClientType = clientType;
        Setup = setup;
    }

    public ClientType ClientType { get; }

    public Setup.Setup Setup { get; }

    /// <summary>
    /// A key made for this run, which the interface uses to protect secrets it sends.
    /// </summary>
    public string CryptoKey { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    public bool PinCaching { get; set; }

    public bool NoIntroMessage { get; set; }

    /// <summary>
    /// The host the web interface is served from.
    /// </summary>
    public string BrowserHost { get; set; }

    public UpdateClientData UpdateClientData { get; } = new();

    public SwitchingProfileInformation LastProfileSwitch { get; set; } = new()
    {
        SwitchingStatus = ProfileSwitching.None,
        Timestamp = DateTime.Now,
    };
}
