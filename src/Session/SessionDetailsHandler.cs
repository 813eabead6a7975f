namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// Keeps a session's details for the web UI and tells it when they change.
/// </summary>
public class SessionDetailsHandler
{
    public event Action OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; } = new();

    /// <summary>
    /// Applies the change to the details and tells the web UI.
    /// </summary>
    public void Update(Action<SessionDetails> change)
    {
        lock (SessionDetails)
        {
            change(SessionDetails);
        }

        OnWebStatusUpdated?.Invoke();
    }
}
