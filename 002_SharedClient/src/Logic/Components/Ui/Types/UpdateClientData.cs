namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// Where a client update stands, for the interface.
/// </summary>
public class UpdateClientData
{
    public bool IsClientUpdating { get; set; }

    public bool HasError { get; set; }

    public string ErrorMessage { get; set; }
}
