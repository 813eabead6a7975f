namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The session state that the controller logic reads.
/// </summary>
public interface ISiteStatusProvider
{
    bool Suspended { get; }
}
