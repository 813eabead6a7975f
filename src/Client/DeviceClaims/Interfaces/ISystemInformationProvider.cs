namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Takes the system information that becomes part of the device claims.
/// </summary>
public interface ISystemInformationProvider
{
    /// <summary>
    /// Information the web UI reports about its system and browser.
    /// </summary>
    void SetWebInformation(string locale, string os, string deviceId, object browser);
}
