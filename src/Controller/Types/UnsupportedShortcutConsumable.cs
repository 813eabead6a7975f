using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Tells the user that a shortcut from <see cref="Source"/> is not supported.
/// </summary>
public class UnsupportedShortcutConsumable(string source) : IConsumable
{
    public string Source { get; } = source;
}
