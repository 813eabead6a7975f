namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>What a remedy concerns: its identity provider (Guid.Empty = the session's own), claim suffix and display name.</summary>
public class RemedyProperties
{
    public Guid ProviderId { get; init; }

    public string ClaimSuffix { get; init; }

    public string DisplayName { get; init; }

    public override string ToString() => ClaimSuffix;
}
