namespace Shared.Service.Ipc;

/// <summary>
/// What the UI sends when it is loaded.
/// </summary>
public class ReadyParams
{
    /// <summary>
    /// Stored settings the UI keeps for the client, or null.
    /// </summary>
    public string StoredSettingsBlob { get; set; }

    public bool AutoLogin { get; set; }
}
