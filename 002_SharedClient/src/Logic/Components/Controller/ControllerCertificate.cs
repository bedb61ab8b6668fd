using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Names the VPN client certificate of a user in secure storage.
/// </summary>
public static class ControllerCertificate
{
    public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
    {
        return $"{controllerUrl.Url.Host}:{distinguishedName}";
    }
}
