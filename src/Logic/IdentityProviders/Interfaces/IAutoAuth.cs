namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// A provider handler that can renew a sign-in without the user's input; its renewal action is
/// then submitted as soon as it is shown.
/// </summary>
public interface IAutoAuth
{
    bool AutoAuth { get; }
}
