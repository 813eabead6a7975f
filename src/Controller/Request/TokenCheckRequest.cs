namespace Shared.Client.Logic.Components.Controller.Request;

/// <summary>
/// Asks the controller whether a token it issued must be replaced (e.g. after a CA change).
/// </summary>
public class TokenCheckRequest
{
    public string Token { get; set; }
}
