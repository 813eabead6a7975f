namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A set of profiles configured from outside (e.g. by an administrator) for one collective.
/// </summary>
public class ProfileSettingsContract
{
    public List<ProfileContract> Profiles { get; set; } = new();
}
