namespace Shared.Client.Tokens;

/// <summary>
/// How the key of a certificate is unlocked: by a PIN pad on the reader (HardwarePin) and whether
/// a PIN is needed at all.
/// </summary>
public class SmartCardProperties(bool hardwarePin, bool pinRequired)
{
    public bool HardwarePin { get; } = hardwarePin;

    public bool PinRequired { get; } = pinRequired;
}
