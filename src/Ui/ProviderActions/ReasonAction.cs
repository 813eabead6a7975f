namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>Asks the user for a reason, recorded as a device claim under <see cref="ClaimsSuffix"/>.</summary>
public class ReasonAction(string id, string claimsSuffix, string message, string displayName, string groupId)
    : UserAction(id, message, displayName, groupId, false)
{
    public override string Type => "reason";

    public string ClaimsSuffix { get; } = claimsSuffix;

    /// <summary>Filled by the UI.</summary>
    public string Reason { get; set; }
}
