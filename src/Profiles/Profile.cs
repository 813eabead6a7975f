using System.Text.Json.Serialization;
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

    /// <summary>
    /// The name of the identity provider on the controller; the session fetches the provider by it.
    /// </summary>
    public string IdentityProviderName { get; set; }

    /// <summary>
    /// The provider the controller returned for <see cref="IdentityProviderName"/>; set by the session, not stored.
    /// </summary>
    [JsonIgnore]
    public IdentityProvider IdentityProvider { get; set; }

    /// <summary>
    /// The fail-over group the profile belongs to, or null.
    /// </summary>
    public string Grouping { get; set; }

    /// <summary>
    /// The CA fingerprint of the collective whose profile configuration made this profile; null for the user's own.
    /// </summary>
    public string ConfiguringCollective { get; set; }

    public override string ToString() => $"'{Name}' ({ControllerUrl})";
}
