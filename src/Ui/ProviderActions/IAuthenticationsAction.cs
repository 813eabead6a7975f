namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>A login action that can run as an auto-login with stored credentials.</summary>
public interface IAuthenticationsAction
{
    bool AutoLoginOngoing { get; set; }
}
