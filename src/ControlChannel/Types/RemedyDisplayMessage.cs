using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A message a gateway asks the user to read.
/// </summary>
public class RemedyDisplayMessage : IConsumable
{
    public string ActionIdentifier { get; init; }

    public string Message { get; init; }

    public string GroupId { get; init; }
}
