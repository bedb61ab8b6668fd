namespace Shared.Client.App;

/// <summary>
/// Where a client update started from the UI stands, for the UI to show.
/// </summary>
public class UpdateClientData
{
    public bool IsClientUpdating { get; set; }

    public bool HasError { get; set; }

    public string? ErrorMessage { get; set; }
}
