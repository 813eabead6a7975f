namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>Base of the sign-in renewal prompts; one is pending at a time.</summary>
public abstract class RenewUserAction() : UserAction("token-renewal", null, null, null, false);
