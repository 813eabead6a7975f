using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// A new profile configuration, applied in the background once the user agrees.
/// </summary>
public class ProfileConfigurationUpdateConsumable(Func<Task> applyProfileConfiguration) : IConsumable
{
    public Task ApplyProfileConfigurationAsync() => applyProfileConfiguration();
}
