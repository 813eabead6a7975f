namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>Shows that a profile configuration update is being applied, and its error if it fails.</summary>
public class ProfileConfigurationUpdateAction() : UserAction("profile-configuration-update", null, null, null, false)
{
    public override string Type => "profileConfigurationUpdate";
}
