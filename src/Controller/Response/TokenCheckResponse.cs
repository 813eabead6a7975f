namespace Shared.Client.Logic.Components.Controller.Response;

/// <summary>
/// The answer to a <see cref="Request.TokenCheckRequest"/>.
/// </summary>
public class TokenCheckResponse
{
    public bool NeedsRefresh { get; set; }
}
