namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>An event for the user-action handlers (a remedy, a renewal, a notice).</summary>
public interface IConsumable
{
}
