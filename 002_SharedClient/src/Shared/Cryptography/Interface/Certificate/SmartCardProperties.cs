namespace Shared.Cryptography.Interface.Certificate;

/// <summary>
/// How the key of an authentication certificate is unlocked.
/// </summary>
public class SmartCardProperties
{
    public bool PinRequired { get; set; }

    public bool HardwarePin { get; set; }
}
