using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public delegate void CleanUpStateDelegate();

public delegate void LogoutDelegate(bool clearCredentials, ErrorMessage errorMessage);

public delegate void PendingConsumerActionsUpdatedDelegate();

public delegate void ReadyDelegate();

public delegate void RefreshSelectedProfileDelegate();

/// <summary>A SAML sign-in link for the UI to open; <paramref name="instance"/> names the UI instance that asked, if any.</summary>
public delegate void SamlLinkDelegate(string url, Guid? instance);

public delegate void SendCurrentStateDelegate();

public delegate void SendStoredSettingsDelegate(string secureStorageBlob);

public delegate void ShutdownDelegate();

public delegate void SuspendOrResumeDelegate();

public delegate void WeblinkActivatedDelegate(string url);
