namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Names the collective whose administrator sends a profile configuration.
/// </summary>
public class ConfiguringCollectiveIdentifier
{
    /// <summary>
    /// The collective's CA fingerprint, which identifies it (as Profile.CaFingerprint does).
    /// </summary>
    public string CaFingerprint { get; init; }
}
