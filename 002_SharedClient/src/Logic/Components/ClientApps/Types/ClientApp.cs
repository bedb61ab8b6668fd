namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An app a site offers the user, by the name the site gives it, and the url that opens it.
/// </summary>
public class ClientApp(string site, string name, string? url = null)
{
    public string Site { get; } = site;

    public string Name { get; } = name;

    public string? Url { get; } = url;
}
