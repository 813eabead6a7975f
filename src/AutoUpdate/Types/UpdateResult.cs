namespace Shared.Client.Logic.Components.AutoUpdate.Types;

/// <summary>
/// The state of a client update and, once downloaded, how to start it.
/// </summary>
public class UpdateResult
{
    public UpdateClientState State { get; init; }

    public StartUpdatingDelegate StartUpdateAction { get; init; }

    public string UpdateLink { get; init; }

    public bool IsUpgradableGnomeSoftware { get; init; }
}
