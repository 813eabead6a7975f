using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The VPN driver's status of one site, as its "status" call reports it.
/// </summary>
public class SiteStatus
{
    /// <summary>
    /// False when the driver cannot reach any gateway of the site.
    /// </summary>
    [JsonPropertyName("reachable")]
    public bool Reachable { get; set; }
}
