namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the web UI shows about a session.
/// </summary>
public class SessionDetails
{
    public bool PortalBannerShown { get; set; }
}
