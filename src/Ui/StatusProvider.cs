/*
 * Sits between the UI and the client logic. UI calls for logout, suspend, resume, profile
 * switching, settings and readiness are forwarded to SessionCollectionLogic, SetupLogic, the
 * settings manager and secure storage, and events from setup, logs, storage and the current
 * session are turned into this class's own events. Most getters read through the session
 * collection's current session and fall back to shared default objects or neutral values when
 * there is none. HandleSessionChanging moves the action-center and web-status subscriptions to
 * each new session. Many operations end in SendCurrentState, and SessionCollectionLogic must be
 * assigned before any member that uses it is called.
 */
using Shared.Client.Helpers;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Service.Ipc;
using Shared.Utility.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui
{
    public class StatusProvider : IActionCenterConsumer
    {
        /// <summary>
        /// Events for the UI side; each is raised with a null-conditional invoke, so it is fine for
        /// an event to have no subscriber.
        /// </summary>
        public event SuspendOrResumeDelegate OnSuspendOrResume;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;
        public event ShutdownDelegate OnShutdown;
        public event ReadyDelegate OnReady;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event SamlLinkDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event LogoutDelegate OnLogout;
        public event System.Action OnWebStatusUpdated;
        
        private readonly LogPackageHandler _logPackageHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        /// <summary>
        /// Public and shared: the setters below change it in place before persisting it.
        /// </summary>
        public readonly AppSettings AppSettings;
        
        /// <summary>
        /// Set when a web-profile reload is requested while the connection is not idle; Logout
        /// consumes it.
        /// </summary>
        private bool _profilesNeedReload;
        public SetupLogic SetupLogic { get; }
        private readonly SessionCollection _sessionCollection;
        
        /// <summary>
        /// A backing field read directly by several members, which throw NullReferenceException if
        /// it was never assigned through the setter.
        /// </summary>
        private SessionCollectionLogic _sessionCollectionLogic;

        public SessionCollectionLogic SessionCollectionLogic
        {
            private get => _sessionCollectionLogic;
            // Each assignment subscribes three handlers on the new instance: its state changes
            // re-send state, a finished profile switch is recorded, and a selected profile id is
            // saved as the settings manager's Profile. The getter is private, so outside code can
            // only assign.
            set
            {
                _sessionCollectionLogic = value;
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
                _sessionCollectionLogic.OnProfileSelected += profileId =>
                {
                    _settingsManager.Profile = profileId;
                };
            }
        }
        
        public bool IsSessionFallback()
        {
            return _sessionCollectionLogic.IsFallbackSession();
        }

        public DateTimeOffset GetFirstUnavailableAtAtInGroup()
        {
            return _sessionCollectionLogic.GetFirstUnavailableAtAtInGroup();
        }
        /// <summary>
        /// Null when the collection has no current session; the properties below use that to fall
        /// back.
        /// </summary>
        private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;
        public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;
        private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
        /// <summary>
        /// The default store is created once and never replaced, so this never returns null, even
        /// without a session.
        /// </summary>
        public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;
 
        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();
        /// <summary>
        /// Same fallback pattern: without a session the caller gets a shared default settings
        /// object.
        /// </summary>
        public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;
        public string HelpUrl => CurrentSessionLogic?.HelpUrl;
        public bool ShouldAutoLogin { get; set; }
        
        /// <summary>
        /// Unlike the neighbouring properties this has no null fallback, so it needs a current
        /// session with a profile.
        /// </summary>
        public bool IsProfileGroup => CurrentSessionLogic.Profile.Grouping != null;

        private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();
        public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;
        /// <summary>
        /// Idle when there is no session, which lets ReloadWebProfiles reload at once.
        /// </summary>
        public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;
        public bool Suspended => CurrentSessionLogic?.IsSuspended == true;
        /// <summary>
        /// The profile's CA fingerprint serves as the collective identifier; null when there is no
        /// session.
        /// </summary>
        public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

        /// <summary>
        /// Collectives managed by administrator
        /// </summary>
        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }
        
        /// <summary>
        /// Provider which is aggregating status information from the different logic generators.
        /// </summary>
        /// <param name="setupLogic">The logic which is keeping track of the setup state.</param>
        /// <param name="logPackageHandler">The logic handling logs.</param>
        /// <param name="settingsManager">Managing persistent settings.</param>
        public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, AppSettings appSettings, SessionCollection sessionCollection)
        {
            // These subscriptions are made once, here. Setup updates re-send state, log saving
            // asks HandleSaveLogs for extra data, a secure-storage reload triggers
            // ReloadWebProfiles, and session-collection changes rewire session events and record
            // the start of a profile switch.
            SetupLogic = setupLogic;
            SetupLogic.OnSetupUpdated += SendCurrentState;
            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogs += HandleSaveLogs;
            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
            _secureStorage.OnReload += ReloadWebProfiles;
            _systemInformationProvider = systemInformationProvider;
            AppSettings = appSettings;
            _sessionCollection = sessionCollection;
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
            _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
        }

        /// <summary>
        /// Returns a fresh empty list rather than null when there is no action center.
        /// </summary>
        public List<IAction> GetPendingConsumerActions() => ActionCenter != null ? ActionCenter.GetPendingConsumerActions() : new List<IAction>();

        /// <summary>
        /// Get user action from action ID.
        /// </summary>
        /// <param name="id">The if of the action.</param>
        /// <returns>The corresponding action from the actinon center.</returns>
        public IUserAction GetUserActionFromId(string id) => ActionCenter?.GetUserActionFromId(id);
        
        /// <summary>
        /// Marks a switch as in progress with the local time and pushes state at once, before the
        /// switch finishes.
        /// </summary>
        private void HandleOnStartProfileSwitch()
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation
            {
                SwitchingStatus = ProfileSwitching.Switching, 
                Timestamp = new DateTimeOffset(DateTime.Now),
            };
            SendCurrentState();
        }
        

        private void HandleOnFinishProfileSwitch()
        {
            // Only a Switching record moves to Done, with a new timestamp; any other status is
            // left untouched, and no state is sent here. LastProfileSwitch must already be set.
            if ((AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching))
            {
                AppSettings.LastProfileSwitch = new SwitchingProfileInformation
                {
                    SwitchingStatus = ProfileSwitching.Done, 
                    Timestamp = new DateTimeOffset(DateTime.Now),
                };
            }
        }

        /// <summary>
        /// Moves subscriptions to the given session. Handlers are first removed from whatever
        /// ActionCenter and SessionDetailsHandler the current session exposes, then added to the
        /// new one, so repeated changes do not stack handlers. Removing a C# event handler that was
        /// never added does nothing.
        /// </summary>
        private void HandleSessionChanging(ISessionLogic sessionLogic)
        {   
            if (ActionCenter != null)
            {   
                ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState; 
            }

            if (SessionDetailsHandler != null)
            {
                SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
            }
            
            // A null session leaves everything detached, so no session events reach the UI until a
            // later change supplies a session.
            if (sessionLogic == null)
            {
                Log.Info($"No session currently in use");
                return;
            }
            
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
    
            // Raised right after attaching, so the UI refreshes web status for the new session
            // without waiting for that session's first update.
            OnWebStatusUpdated?.Invoke();
            
            Log.Debug("Session has been updated");
            // From here on, pending actions, web links, SAML links and state requests from the new
            // action center are forwarded.
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState; 
        }
        
        /// <summary>
        /// Sends the current state.
        /// </summary>
        public void SendCurrentState()
        {
            // Many handlers in this class end here; it only raises the event and builds no state
            // itself.
            OnSendCurrentState?.Invoke();
        }
        
        /// <summary>
        /// Clean state.
        /// </summary>
        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        /// <summary>
        /// Log out of the connection.
        /// </summary>
        public void Logout(bool clearCredentials)
        {
            Log.Debug($"Logging out");
            _sessionCollectionLogic.Logout(clearCredentials);

            // Runs a reload that ReloadWebProfiles deferred. For example, a reload requested while
            // connecting sets the flag, and the next Logout clears it and starts the reload.
            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                SetupLogic.ReloadProfilesForWebAsync();
            }
        }

        public async Task SuspendAsync()
        {
            Log.Debug($"Suspending");

            // Awaited before notifying, so subscribers are told only after suspension completes.
            await SessionCollectionLogic.SuspendAsync();
            NotifyOnSuspendOrResume();
        }

        public void Resume()
        {
            Log.Debug($"Resuming");

            // Resume is synchronous, and subscribers are notified straight after it returns.
            SessionCollectionLogic.Resume();
            NotifyOnSuspendOrResume();
        }

        /// <summary>
        /// Gently shutdown the core.
        /// </summary>
        public void Shutdown()
        {
            Log.Debug($"Shutting down");

            // Only raises OnShutdown; stopping the work is left to its subscribers.
            OnShutdown?.Invoke();
        }
        
        /// <summary>
        /// Switch profile.
        /// </summary>
        /// <param name="id">Profile id.</param>
        public void SwitchProfile(string id)
        {
            Log.Debug($"Switch profile {id}");
            SetupLogic.SetProfileAsync(id);
        }

        /// <summary>
        /// Aborts authentication for on-boarding with profile selection and stays in profile selection.
        /// </summary>
        public void AbortProfileSelection()
        {
            _sessionCollectionLogic.AbortProfileSelection();
        }
        
        public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

        /// <summary>
        /// Request reload of web profiles.
        /// </summary>
        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");
            // Reloads at once only when idle; otherwise sets the flag so the reload runs on the
            // next Logout.
            if (ConnectionStatus == ConnectionStatus.Idle)
            {
                SetupLogic.ReloadProfilesForWebAsync();
            }
            else
            {
                _profilesNeedReload = true;
            }
        }

        /// <summary>
        /// Clear all profiles.
        /// </summary>
        public void ClearProfiles()
        {
            // Each profile of the session collection is handed to SetupLogic for removal.
            foreach (var profile in _sessionCollection.Profiles)
            {
                SetupLogic.RemoveProfileAsync(profile);
            }
        }

        /// <summary>
        /// Wipe all data.
        /// </summary>
        public void WipeData()
        {
            Log.Debug("Wiping data");
            // Clears secure storage, then settings; the in-memory AppSettings values are not reset
            // here.
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        /// <summary>
        /// UI is loaded.
        /// </summary>
        /// <param name="readyParams">The ready parameters.</param>
        public void Ready(ReadyParams readyParams)
        {
            // The check avoids serializing the parameters when debug logging is off.
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams, null)}'");
            }

            Log.Trace($"Received ready");

            // A null or empty blob skips restoring. Otherwise the blob goes into secure storage
            // first, and AutoSaml and NoIntroMessage are then read back from the settings manager
            // into AppSettings.
            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info("Received storage blob from the UI.");
                _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);

                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                // With the intro suppressed, the portal banner counts as already shown on the
                // current session details, or on the default handler when there is no session.
                if (AppSettings.NoIntroMessage)
                {
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }

            // OnReady and the state push happen before ShouldAutoLogin is assigned, so anything
            // they trigger still sees the previous value.
            OnReady?.Invoke();
            SendCurrentState();

            ShouldAutoLogin = readyParams.AutoLogin;
        }

        /// <summary>
        /// Set auto login.
        /// </summary>
        /// <param name="autoStart">Auto login.</param>
        public void SetAutoStart(bool autoStart)
        {
            // The setters below follow one pattern: they change AppSettings, then UpdateSettings
            // persists it (unless running as a service) and re-sends state.
            AppSettings.AutoStart = autoStart;

            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Set automatically do SAML, if only one is available.
        /// </summary>
        /// <param name="autoSaml">Automatically do SAML.</param>
        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;

            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Set keeping the credentials for controller.
        /// </summary>
        /// <param name="value">Keeping credentials.</param>
        public void SetKeepCredentials(bool value)
        {
            AppSettings.KeepCredentials = value;

            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Set caching the certificate pin.
        /// </summary>
        /// <param name="pinCaching">The pin caching.</param>
        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            
            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Set locale.
        /// </summary>
        /// <param name="locale">Client locale.</param>
        public void SetLocale(string locale)
        {
            Log.Info($"Setting locale to {locale}.");

            // The locale is applied to translations only; it is not stored in AppSettings and no
            // state push follows.
            I18NHelper.SetLanguageFromLocale(locale);
        }

        /// <summary>
        /// Should the client show the intro popup or not.
        /// </summary>
        /// <param name="noIntroMessage">True if should not show the popup.</param>
        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;

            UpdateSettings(AppSettings);
        }

        /// <summary>
        /// Set system and device information.
        /// </summary>
        /// <param name="locale">Locale of the client.</param>
        /// <param name="os">Operating system.</param>
        /// <param name="version">Operating system version.</param>
        /// <param name="deviceId">Device identification.</param>
        /// <param name="browser">Browser information.</param>
        /// <param name="host">Browser information host.</param>
        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");

            // The OS version is only logged and the host goes to AppSettings; neither reaches the
            // system information provider.
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            AppSettings.BrowserHost = host;
        }

        /// <summary>
        /// Prepares and saves a logs zipfile to a location.
        /// </summary>
        /// <returns>The filepath of the zipfile.</returns>
        public string SaveLogs()
        {
            // The log handler may call HandleSaveLogs through OnSaveLogs while it builds the
            // package.
            return _logPackageHandler.SaveLogs();
        }

        /// <summary>
        /// The portal banner, which is telling if the first custom Portal page should be showed or not.
        /// </summary>
        public void PortalIntroductionShown()
        {
            SessionCollectionLogic.PortalBannerShown();
        }

        public void SendStoredSettings(string secureStorageBlob)
        {
            // The blob is only passed on to subscribers; nothing is stored here.
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        #region New design of notify
        
        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace($"[NotifyOnSettingsUpdated]");

            // In service mode this returns before persisting, clearing a cached PIN or sending
            // state, so AppSettings changes stay in memory only.
            if (_settingsManager.IsService)
            {
                // Settings are read from UI - no need to update them
                return;
            }

            // All five flags are written each time, not only the changed one. After that, a false
            // PinCaching removes the cached PIN from the selected profile's certificate; this does
            // nothing when that profile's provider is not a CertificateProvider.
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.KeepCredentials = settings.KeepCredentials;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;

            // Do not cache pin any more
            if (!settings.PinCaching)
            {
                (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateProvider)?.SecureCertificate?.RemoveCertificatePin();
            }

            SendCurrentState();
        }

        private void NotifyOnSuspendOrResume()
        {
            Log.Trace($"[NotifyOnSuspendOrResume]");

            // Subscribers run first, and the state is pushed after them.
            OnSuspendOrResume?.Invoke();
            SendCurrentState();
        }

        /// <summary>
        /// A null settings object or identifier returns early with a log entry and no state push.
        /// Applying profiles directly also turns ShouldAutoLogin on; this method never turns it
        /// off.
        /// </summary>
        public async Task NotifyOnProfileConfigurationsUpdatedAsync(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            Log.Trace($"[NotifyOnProfileConfigurationReceived]");

            if(profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                return;
            }

            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }

            if (applyProfilesDirectly)
            {
                ShouldAutoLogin = true;
            }

            // True adds a pending user action whose callback applies the configurations from disk
            // only when it is invoked; false removes any existing such action.
            if (SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly))
            {
                await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
            }
            else
            {
                SessionCollectionLogic.RemoveProfileConfigurationUserAction();
            }
            
            SendCurrentState();
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace($"[NotifyOnPendingConsumerActionsUpdated]");

            OnPendingConsumerActionsUpdated?.Invoke();
            SendCurrentState();
        }

        private void NotifyOnSendSamlLink(string url, Guid? instance)
        {
            Log.Trace($"[NotifyOnSendSamlLink]");

            // Without an instance, only the first subscriber gets the link, with null as the
            // instance; with an instance, every subscriber gets it. For example, with two UI
            // subscribers and no instance, only the one subscribed first is called. The local copy
            // keeps the check and the call on the same delegate, and DynamicInvoke wraps any
            // exception from the handler in TargetInvocationException.
            if (!instance.HasValue)
            {
                // Send API result to first subscriber..
                
                var onSendSamlLinkDelegate = OnSendSamlLink;
                var firstSubscriberOnSendSamlLink = onSendSamlLinkDelegate?.GetInvocationList().FirstOrDefault();
                firstSubscriberOnSendSamlLink?.DynamicInvoke(url, null);
            }
            else
            { 
                OnSendSamlLink?.Invoke(url, instance); 
            }
        }

        private void NotifyOnWebStatusUpdated()
        {
            OnWebStatusUpdated?.Invoke();
        }

        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace($"[NotifyOnSendWeblink]");

            OnSendWeblink?.Invoke(url);
        }

        /// <summary>
        /// Lets the current session, if there is one, write extra information into the temporary
        /// directory, then returns the shortcut store, which is the default store when there is no
        /// session.
        /// </summary>
        private AppShortcutStore HandleSaveLogs(string systemTempDir)
        {
            CurrentSessionLogic?.LogExtraInfo(systemTempDir);

            return AppShortcutStore;
        }
        
        #endregion
    }
}
