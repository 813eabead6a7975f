namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Body of the controller's 412 answer when on-boarding is required.
/// </summary>
public class OnBoardingRestErrorContract
{
    public bool OtpRequired { get; set; }
    public string OtpMessage { get; set; }
    public string Username { get; set; }
    public string Message { get; set; }
}
