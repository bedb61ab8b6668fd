namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the client logic of one mode; the client issue fills in its members.
/// </summary>
public class LogicFactory
{
}
