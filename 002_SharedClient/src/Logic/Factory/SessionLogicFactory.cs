using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Makes the session of a profile: its controller, gateways and VPN driver link.
/// </summary>
public class SessionLogicFactory
{
    private readonly AppConfiguration _appConfiguration;
    private readonly ClientType _clientType;
    private readonly ITextCommunicationFactory? _vpnDriverCommunicationFactory;
    private readonly Func<IVpnDriver>? _vpnDriverFactory;

    /// <param name="vpnDriverCommunicationFactory">Opens a channel to the VPN driver service; null for the proxy client.</param>
    /// <param name="vpnDriverFactory">Makes the proxy client's driver; null when the VPN driver service is used.</param>
    public SessionLogicFactory(AppConfiguration appConfiguration, ClientType clientType,
        ITextCommunicationFactory? vpnDriverCommunicationFactory, Func<IVpnDriver>? vpnDriverFactory)
    {
        _appConfiguration = appConfiguration;
        _clientType = clientType;
        _vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
        _vpnDriverFactory = vpnDriverFactory;
    }

    public Task<ISessionLogic> CreateAsync(Profile profile)
    {
        throw new NotImplementedException("issue 7");
    }
}
