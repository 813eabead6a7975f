/*
 * Keeps one in-memory StoredData and mirrors it to an encrypted file. The constructor creates or
 * reads the key and then loads the file. Reads take the lock and look up the dictionaries. Every
 * write goes through Change, which applies the edit and rewrites the whole file with AES-GCM. A
 * null profile or provider name uses the empty-string key. SaveFromBlob swaps in all three
 * sections at once and then raises OnReload, and SettingsManager reads and writes its values
 * through GetSetting and SetSetting.
 */
using System.Security.Cryptography;
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Utility.Json;
using Stubs.Devices;

namespace Shared.Client.App;

/// <summary>
/// Keeps credentials, OIDC refresh tokens and settings in one file (storage.dat) in the folder
/// given, encrypted with AES-GCM under a key kept in storage.key beside it. The stored-settings
/// blob is this data as JSON: <c>{"credentials": {profile: {"username", "password" (base64)}},
/// "oidcRefreshTokens": {provider: json}, "settings": {name: value}}</c>. Authentication
/// certificates are those of the smart-card reader.
/// </summary>
public class SecureStorage : ISecureStorage
{
    /// <summary>
    /// One lock guards both _data and each file write, so a read never sees a change that is only
    /// half applied.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _file;
    private readonly byte[] _key;
    private StoredData _data;

    public SecureStorage(string folder)
    {
        Directory.CreateDirectory(folder);
        var keyFile = Path.Combine(folder, "storage.key");
        // The key is created only on the first run in a folder and reused after that; without this
        // storage.key, a storage.dat written under it cannot be decrypted.
        if (!File.Exists(keyFile))
        {
            File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
        }

        _key = File.ReadAllBytes(keyFile);
        _file = Path.Combine(folder, "storage.dat");
        // When storage.dat is missing the data starts empty, and no file is written until the
        // first Change.
        _data = File.Exists(_file) ? Serializer.ToObject<StoredData>(Decrypt(File.ReadAllBytes(_file))) : new StoredData();
    }

    public event Action OnReload;

    public Credentials FetchCredentials(string profile)
    {
        lock (_lock)
        {
            // A null profile maps to "", as in StoreCredentials and RemoveCredentials, so null and
            // "" name the same entry; the base64 password is decoded back into bytes.
            return _data.Credentials.TryGetValue(profile ?? "", out var stored)
                ? new Credentials(stored.Username, new SecureBytes(Convert.FromBase64String(stored.Password)))
                : null;
        }
    }

    public bool HasCredentials(string profile)
    {
        lock (_lock)
        {
            return _data.Credentials.ContainsKey(profile ?? "");
        }
    }

    public void StoreCredentials(Credentials credentials, string profile)
    {
        // A null password is stored as empty base64 and comes back as empty bytes.
        var password = credentials.SecurePassword?.ToArray() ?? [];
        Change(data => data.Credentials[profile ?? ""] = new StoredCredentials
        {
            Username = credentials.Username,
            Password = Convert.ToBase64String(password),
        });
        // Zeroes the plain byte copy once it is encoded; the base64 text stays in _data.
        Array.Clear(password);
    }

    public void RemoveCredentials(string profile) => Change(data => data.Credentials.Remove(profile ?? ""));

    public string FetchOidcRefreshToken(string providerName)
    {
        lock (_lock)
        {
            return _data.OidcRefreshTokens.GetValueOrDefault(providerName ?? "");
        }
    }

    public void StoreOidcRefreshToken(string providerName, string refreshToken) =>
        Change(data => data.OidcRefreshTokens[providerName ?? ""] = refreshToken);

    public void RemoveOidcRefreshToken(string providerName) => Change(data => data.OidcRefreshTokens.Remove(providerName ?? ""));

    public List<SecureCertificate> FetchAuthenticationCertificates()
    {
        // With no current reader the result is an empty list, not null.
        return SmartCardReader.Current?.Certificates
            .Select(certificate => new SecureCertificate(certificate, SecureCertificatePurpose.SmartCardReader))
            .ToList() ?? [];
    }

    /// <summary>
    /// Stored settings stay; ClearSettings drops those.
    /// </summary>
    public void Wipe() => Change(data =>
    {
        data.Credentials = new();
        data.OidcRefreshTokens = new();
    });

    /// <summary>Replaces all stored data with the blob's, then raises OnReload.</summary>
    /// <exception cref="FormatException">a blob that is not the storage's JSON</exception>
    public void SaveFromBlob(string blob)
    {
        var data = Serializer.ToObject<StoredData>(blob) ?? throw new FormatException("Empty stored-settings blob");
        Change(stored =>
        {
            // A section missing from the blob becomes an empty dictionary, so a partial blob
            // clears what it lacks.
            stored.Credentials = data.Credentials ?? new();
            stored.OidcRefreshTokens = data.OidcRefreshTokens ?? new();
            stored.Settings = data.Settings ?? new();
        });
        // Raised outside the lock, after the new file has been written.
        OnReload?.Invoke();
    }

    /// <summary>A stored setting (see SettingsManager), or null.</summary>
    public string GetSetting(string name)
    {
        lock (_lock)
        {
            return _data.Settings.GetValueOrDefault(name);
        }
    }

    /// <summary>Stores a setting; null removes it.</summary>
    public void SetSetting(string name, string value) => Change(data =>
    {
        if (value == null)
        {
            data.Settings.Remove(name);
        }
        else
        {
            data.Settings[name] = value;
        }
    });

    public void ClearSettings() => Change(data => data.Settings.Clear());

    /// <summary>
    /// Each change applies the edit in memory, serializes all the data to JSON and encrypts it
    /// under a fresh random 12-byte nonce.
    /// </summary>
    private void Change(Action<StoredData> change)
    {
        lock (_lock)
        {
            change(_data);
            var plain = Encoding.UTF8.GetBytes(Serializer.ToJson(_data));
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(_key, 16))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            // The file holds the 12-byte nonce, the 16-byte tag, then cipher text as long as the
            // JSON; for example, 100 bytes of JSON make a 128-byte file.
            File.WriteAllBytes(_file, [.. nonce, .. tag, .. cipher]);
        }
    }

    private string Decrypt(byte[] file)
    {
        // 28 is 12 nonce bytes plus 16 tag bytes, matching the layout Change writes; the cipher
        // text starts at offset 28.
        var plain = new byte[file.Length - 28];
        using var aes = new AesGcm(_key, 16);
        aes.Decrypt(file.AsSpan(0, 12), file.AsSpan(28), file.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private class StoredData
    {
        public Dictionary<string, StoredCredentials> Credentials { get; set; } = new();
        public Dictionary<string, string> OidcRefreshTokens { get; set; } = new();
        public Dictionary<string, string> Settings { get; set; } = new();
    }

    private class StoredCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
