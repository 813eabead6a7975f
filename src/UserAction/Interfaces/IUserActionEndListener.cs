namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>Told once when the interaction it started has ended (answered or cancelled).</summary>
public interface IUserActionEndListener
{
    void UserActionFinished();
}
