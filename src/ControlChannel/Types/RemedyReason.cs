using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway asks the user for a reason, which becomes a device claim.
/// </summary>
public class RemedyReason : IConsumable
{
    public string ActionIdentifier { get; init; }

    public string Message { get; init; }

    public RemedyProperties RemedyProperties { get; init; }

    public string GroupId { get; init; }
}
