namespace Shared.Client.App;

/// <summary>
/// An administrator's choice for a user option: forced on, forced off, or shown to the user.
/// </summary>
public enum Toggle
{
    Enabled,
    Disabled,
    Show,
}
