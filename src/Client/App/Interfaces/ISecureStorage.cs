using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Protected storage for credentials, OIDC refresh tokens and the stored-settings blob.
/// </summary>
public interface ISecureStorage
{
    /// <summary>
    /// Raised when the stored data was replaced and profiles should be read again.
    /// </summary>
    event Action OnReload;

    /// <summary>
    /// The credentials stored for the settings profile, or null.
    /// </summary>
    Credentials FetchCredentials(string profile);

    bool HasCredentials(string profile);

    void StoreCredentials(Credentials credentials, string profile);

    void RemoveCredentials(string profile);

    /// <summary>
    /// The stored refresh token of the provider (as JSON), or null.
    /// </summary>
    string FetchOidcRefreshToken(string providerName);

    /// <summary>
    /// Keeps the provider's refresh token (as JSON, see OidcRefreshToken).
    /// </summary>
    void StoreOidcRefreshToken(string providerName, string refreshToken);

    void RemoveOidcRefreshToken(string providerName);

    List<SecureCertificate> FetchAuthenticationCertificates();

    /// <summary>
    /// Drops the credentials and refresh tokens; the settings go with ISettingsManager.Wipe.
    /// </summary>
    void Wipe();

    /// <summary>
    /// Replaces the stored settings with those in the blob.
    /// </summary>
    void SaveFromBlob(string blob);
}
