namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A gateway of an entitled site, as the controller sends it with the entitlement tokens.
/// </summary>
public class GatewayContract
{
    public string Site { get; set; }
    public string Id { get; set; }
    public string Address { get; set; }
    public string Protocol { get; set; }
    public int Weight { get; set; }
}
