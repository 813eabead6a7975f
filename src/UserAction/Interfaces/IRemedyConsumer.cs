namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>Takes the remedies a gateway sends and the session's other events.</summary>
public interface IRemedyConsumer
{
    Task ConsumeAsync(IConsumable action);
}
