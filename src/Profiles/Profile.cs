using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A controller the user can connect to, with the identity provider to sign in through.
/// </summary>
public class Profile
{
    public string Id { get; set; }

    public string Name { get; set; }

    public string ControllerUrl { get; set; }

    public string CaFingerprint { get; set; }

    public IdentityProvider IdentityProvider { get; set; }

    /// <summary>
    /// The fail-over group the profile belongs to, or null.
    /// </summary>
    public string Grouping { get; set; }
}
