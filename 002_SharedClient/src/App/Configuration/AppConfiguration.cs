namespace Shared.Client.App.Configuration;

/// <summary>
/// What one mode of the program hands to the client logic; the client issue fills in its members.
/// </summary>
public class AppConfiguration
{
}
