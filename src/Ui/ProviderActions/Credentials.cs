using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>A user name with its password.</summary>
public class Credentials(string username, SecureBytes password)
{
    public string Username { get; } = username;

    public SecureBytes SecurePassword { get; } = password;
}
