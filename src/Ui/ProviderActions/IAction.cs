namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>Anything the action center holds for the UI to answer.</summary>
public interface IAction
{
    void RemoveErrorMessage();
}
