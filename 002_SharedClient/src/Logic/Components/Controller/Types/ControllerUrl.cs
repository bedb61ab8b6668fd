namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The address of a controller, with the SPA setting that came with the profile URL.
/// </summary>
public class ControllerUrl
{
    public Uri Url { get; }

    public string? Spa { get; }

    public ControllerUrl(Uri url, string? spa)
    {
        Url = url;
        Spa = spa;
    }

    public override string ToString() => Url.ToString();
}
