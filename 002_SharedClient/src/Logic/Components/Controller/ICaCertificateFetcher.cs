using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Fetches the controller's CA certificate and the next CA certificate it will move to.
/// </summary>
public interface ICaCertificateFetcher
{
    string GetCaCertificate(ControllerUrl controllerUrl);

    string GetNextCaCertificate();
}
