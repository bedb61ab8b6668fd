namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An app a site offers the user, by the name the site gives it.
/// </summary>
public class ClientApp(string site, string name)
{
    public string Site { get; } = site;

    public string Name { get; } = name;
}
