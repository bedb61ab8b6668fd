namespace Shared.Client.Logic.Provider;

/// <summary>
/// Allows to override source IP that is used to detect in which country app is available.
/// </summary>
public class OverrideSrcIpProvider
{
    private string? _overrideSrcIp;
    public event Action? OnOverrideSrcUpdated;

    /// <summary>
    /// The event fires only on an actual change; assigning the same value is silent.
    /// </summary>
    public string? OverrideSrcIp 
    {
        get => _overrideSrcIp;
        set
        {
            var prev = _overrideSrcIp;
            _overrideSrcIp = value;
            if (_overrideSrcIp != prev)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
