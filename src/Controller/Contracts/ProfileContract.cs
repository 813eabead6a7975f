namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// One configured profile of a <see cref="ProfileSettingsContract"/>.
/// </summary>
public class ProfileContract
{
    public string Name { get; set; }
    public string ControllerUrl { get; set; }
    public string CaFingerprint { get; set; }
    public string IdentityProvider { get; set; }
    /// <summary>Optional fail-over group.</summary>
    public string? Group { get; set; }
}
