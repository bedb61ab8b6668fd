using System.Security.Cryptography;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App;

/// <summary>
/// The client's settings as the UI sees and changes them while it runs.
/// </summary>
public class AppSettings
{
    public AppSettings(ClientType clientType, Setup setup)
    {
        ClientType = clientType;
        Setup = setup;
    }

    public ClientType ClientType { get; }

    public Setup Setup { get; }

    /// <summary>
    /// A key made for this run of the client, that secrets from the UI are kept under in memory.
    /// </summary>
    public byte[] CryptoKey { get; } = RandomNumberGenerator.GetBytes(32);

    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    public bool PinCaching { get; set; }

    public bool NoIntroMessage { get; set; }

    /// <summary>
    /// Host the web UI was loaded from.
    /// </summary>
    public string? BrowserHost { get; set; }

    public UpdateClientData UpdateClientData { get; } = new();

    public SwitchingProfileInformation LastProfileSwitch { get; set; } = new();
}
