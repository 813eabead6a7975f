namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the web UI shows about a session.
/// </summary>
public class SessionDetails
{
    public bool PortalBannerShown { get; set; }

    /// <summary>Why the session last stopped (a failed first connect, a forced logout); null while none.</summary>
    public string ErrorMessage { get; set; }
}
