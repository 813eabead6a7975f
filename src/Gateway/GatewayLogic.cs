/*
 * Keeps one gateway's control channel logged in and its tokens current, driven by repeated Process
 * calls that pass in the current time. Token-provider and device-claims events only set flags
 * (_tokenAction, _hasIncomingTokenDuringRequest, _waitingClaimsTokenUpdate) and drop obsolete
 * requests. Process acts on those flags on its own pass, gated by the reconnect retry timer. Each
 * pass runs ProcessInternal, which creates or recreates the control channel client, and then
 * ProcessApis, which polls a login, then a token update, then an unreachable-site send. Requests
 * are asynchronous handlers polled across passes until ResultCollected, and failures arrive as
 * exceptions that Process turns into token refreshes, timer changes or a forced login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway;

public class GatewayLogic : IGatewayLogic
{
    /// <summary>
    /// Null until ProcessInternal creates it, and null again after DisposeControlChannel; a client
    /// found Disconnected is replaced on the next pass.
    /// </summary>
    private IControlChannelClient _controlChannelClient;
    /// <summary>
    /// The login request in flight, kept across passes until its result is collected; it is cleared
    /// whenever the channel is disposed or recreated.
    /// </summary>
    private IControlChannelRequestHandler _loginRequestHandler;
    /// <summary>
    /// The update-tokens request in flight; NewTokenArrived discards it so that a later pass begins
    /// one carrying the newer tokens.
    /// </summary>
    private IControlChannelRequestHandler _updateTokensRequestHandler;
    /// <summary>
    /// While true, ProcessApis holds back login. It is set after a claims token refresh is
    /// requested, and cleared when the new claims token arrives or the session is lost.
    /// </summary>
    private bool _waitingClaimsTokenUpdate;
    /// <summary>
    /// Set by every token event and cleared when a login or update request is begun, so a true
    /// value after a request finishes means that request's tokens were stale.
    /// </summary>
    private bool _hasIncomingTokenDuringRequest;
    /// <summary>
    /// Remembers one ClaimsTokenInvalidException until a pass completes without an exception; a
    /// second one in a row switches the reconnect timer to ForceNeverTimeout instead of refreshing
    /// again.
    /// </summary>
    private bool _invalidClaimsTokenDetected;
    /// <summary>
    /// Latest site list to report. Null means nothing is pending; a non-null empty list is still
    /// sent.
    /// </summary>
    private IEnumerable<string> _pendingUnreachableSites;
    
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly IControlChannelFactory _controlChannelFactory;
    /// <summary>
    /// Gates every Process pass. It is restarted at the start of each pass and reset after any
    /// result other than Failed.
    /// </summary>
    private readonly RetryTimer _reconnectRetryTimer;
    /// <summary>
    /// Delays unreachable-site sends so that several updates can be bundled into one.
    /// </summary>
    private readonly RetryTimer _unreachableSiteTimer;
    private readonly string _siteId;
    private readonly string _debugName;

    public bool IsConnected { get; private set; }

    /// <summary>
    /// True whenever a caller should keep calling Process: when not connected, when a login or
    /// update is pending, or when sites are waiting to be sent.
    /// </summary>
    public bool NeedsUpdate => !IsConnected || _tokenAction != TokenActions.Nothing || _pendingUnreachableSites != null;

    public string GatewayName { get; }

    private enum TokenActions
    {
        Nothing,
        Login,
        Update,
    }

    /// <summary>
    /// Starts at Login so that the first connected pass logs in.
    /// </summary>
    private TokenActions _tokenAction = TokenActions.Login;
    /// <summary>
    /// Serialises DisposeControlChannel, which is reached both from Dispose and from Process.
    /// </summary>
    private readonly object _controlChannelDisposeLock = new object();

    public GatewayLogic(string siteId, string gatewayName, string debugName,
        IControlChannelFactory controlChannelFactory, ITokenProvider tokenProvider,
        IDeviceClaimsTokenConsumer deviceTokenConsumer, RetryTimer increasingRetryTimer, RetryTimer unreachableSiteTimer)
    {
        _siteId = siteId;
        GatewayName = gatewayName;
        _debugName = debugName;
        _tokenProvider = tokenProvider;
        _controlChannelFactory = controlChannelFactory;
        _reconnectRetryTimer = increasingRetryTimer;
        _unreachableSiteTimer = unreachableSiteTimer;
        // These subscriptions are undone in CleanUp. The handlers only change flags; the work
        // itself happens in Process.
        _tokenProvider.OnClaimsTokenUpdated += HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        _deviceTokenConsumer = deviceTokenConsumer;
        _deviceTokenConsumer.DeviceClaimsUpdated += HandleDeviceClaimsTokenUpdated;
    }

    private void ChangeTimeoutBehavior(RetryTimer.Behavior behavior)
    {
        _reconnectRetryTimer.TimeoutBehavior = behavior;
    }

    public void ForceReconnect()
    {
        // Does not touch the channel itself, and it overrides any update that was pending.
        _tokenAction = TokenActions.Login;
        // will cause login to be sent the next process loop
    }

    public void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames)
    {
        // Replaces any list not yet sent, so only the most recent set is reported.
        _pendingUnreachableSites = siteNames;
        if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
        {
            // adds some paddings before we will be sending the unreachable to appliance so that changes are bundled
            _unreachableSiteTimer.AddTimeoutBuffer(3);
        }
        // will cause update-tokens to be sent the next process loop
    }

    /// <summary>
    /// Shared reaction to every token event. A pending Login is kept because a login sends the
    /// claims, device claims and entitlement tokens together; Nothing or Update becomes Update.
    /// </summary>
    private void NewTokenArrived()
    {
        _hasIncomingTokenDuringRequest = true;
        _updateTokensRequestHandler = null; // new token, so request is obsolete
        if (_tokenAction != TokenActions.Login)
        {
            _tokenAction = TokenActions.Update;
        }
    }

    private void HandleClaimsTokenUpdated(AuthenticationData authenticationData)
    {
        if (authenticationData == null)
        {
            return;
        }

        Log.Debug(_debugName.CreateCallerLog($"New claims token [{authenticationData.ClaimsToken.Info.TokenId}] supplied. Will send it."));

        NewTokenArrived();
        // Opens the login gate set after a refresh request, so ProcessApis can send the pending
        // login.
        _waitingClaimsTokenUpdate = false;
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData authorizationData)
    {
        if (_tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
        {
            return Task.CompletedTask; // can't use the tokens so no point sending them
        }

        Log.Debug(_debugName.CreateCallerLog("New entitlement token supplied. Will send it."));

        NewTokenArrived();
        return Task.CompletedTask;
    }

    private void HandleDeviceClaimsTokenUpdated(DeviceClaimsToken deviceClaimsToken)
    {
        // A null device claims token is ignored, and so is any device claims token while the
        // entitlement tokens are Invalid or Expired.
        if (deviceClaimsToken == null || _tokenProvider.EntitlementTokensValidity is TokenValidity.Invalid or TokenValidity.Expired)
        {
            Log.Debug(_debugName.CreateCallerLog("Not updating device claims because tokens are not valid yet."));
            return; // can't use the tokens so no point sending them
        }

        Log.Debug(_debugName.CreateCallerLog("New device claims supplied. Will send it."));

        NewTokenArrived();
    }

    public void Dispose()
    {
        CleanUp();
    }

    /// <summary>
    /// Tears down the channel first, then unsubscribes, and leaves _tokenAction at Nothing so no
    /// login or update stays pending.
    /// </summary>
    private void CleanUp()
    {
        DisposeControlChannel();
        _tokenProvider.OnClaimsTokenUpdated -= HandleClaimsTokenUpdated;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _deviceTokenConsumer.DeviceClaimsUpdated -= HandleDeviceClaimsTokenUpdated;
        _waitingClaimsTokenUpdate = false;
        _tokenAction = TokenActions.Nothing;
    }

    private void DisposeControlChannel()
    {
        lock (_controlChannelDisposeLock)
        {
            // The handlers are dropped even when no client exists, since they belong to the
            // channel being discarded.
            _loginRequestHandler = null;
            _updateTokensRequestHandler = null;
            if (_controlChannelClient == null)
            {
                // nothing to dispose
                return;
            }
            Log.Debug(_debugName.CreateCallerLog("Disposing control channel client"));
            // The factory's CleanUp runs before the client is disposed.
            _controlChannelFactory.CleanUp();
            _controlChannelClient.Dispose();
            _controlChannelClient = null;
        }
    }

    /// <summary>
    /// Runs at most one pass per reconnect timer period. Any result other than Failed resets the
    /// timer and returns. Only Success with a Connected client sets IsConnected; Continue and
    /// Aborted leave it unchanged. Failed, and every caught exception, falls through to IsConnected
    /// = false.
    /// </summary>
    public void Process(Time currentTime)
    {
        // only retry after we have waited for a while
        if (!_reconnectRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // restart the timer immediately as the processing might take a while which will cause queueing the next callback to the queue
            // currently retry timer isn't bound to how long process takes but rather start interval
            _reconnectRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            var result = ProcessInternal(currentTime);
            // Reached only when the pass threw nothing, so the single refresh allowed for an
            // invalid claims token is restored.
            _invalidClaimsTokenDetected = false;
            if (result != ProcessResult.Failed)
            {
                _reconnectRetryTimer.Reset();
                if (result == ProcessResult.Success)
                {
                    if (_controlChannelClient?.Connection == Connection.Connected)
                    {
                        IsConnected = true;
                    }
                }

                return;
            }
        }
        catch (ClaimsTokenInvalidException cte)
        {
            Log.Warn(_debugName.CreateCallerLog($"Could not process the claims token. Reason: {cte.Message}."));
            // This is the second invalid claims token in a row with no clean pass between them, so
            // no further refresh is tried.
            if (_invalidClaimsTokenDetected)
            {
                ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
            }
            else
            {
                _invalidClaimsTokenDetected = true;
                Log.Warn(_debugName.CreateCallerLog("Will try to refresh claims token once."));
                // Login is queued only if the provider accepts the refresh; otherwise the next
                // timed pass retries with the current token.
                if (_tokenProvider.RefreshClaimsToken(cte.TokenId))
                {
                    // we will send login when the new token is available
                    _tokenAction = TokenActions.Login;
                    _waitingClaimsTokenUpdate = true; // user check admin has access, configures etc and finally fills the claims, so this might take some time
                }
            }
        }
        catch (NewClaimsTokenRequiredException clie)
        {
            Log.Warn(_debugName.CreateCallerLog($"Rejected the claims token. Reason: {clie.Message}. Will try to refresh."));
            // Resets the reconnect timer, the same as after a pass that did not fail.
            _reconnectRetryTimer.Reset();
            if (_tokenProvider.UpdateTokenId(clie.TokenId))
            {
                // we will send login when the new token is available
                _tokenAction = TokenActions.Login;
                _waitingClaimsTokenUpdate = true; // user check admin has access, configures etc and finally fills the claims, so this might take some time
            }
        }
        catch (NewEntitlementTokenRequiredException ente)
        {
            Log.Warn(_debugName.CreateCallerLog($"Rejected the entitlement token. Reason: '{ente.Message}."));
            _reconnectRetryTimer.Reset();
            // Unlike the claims case, _tokenAction and the login gate are left unchanged here.
            _tokenProvider.UpdateTokenId(ente.TokenId);
        }
        catch (ApiVersionIncompatibleException aiciex)
        {
            Log.Error(_debugName.CreateCallerLog($"Incompatible API version '{aiciex.Message}'."));
            // An incompatible API version gets no refresh attempt; the reconnect timer goes
            // straight to ForceNeverTimeout.
            ChangeTimeoutBehavior(RetryTimer.Behavior.ForceNeverTimeout);
        }
        catch (SessionNotFoundException)
        {
            Log.Warn(_debugName.CreateCallerLog("Session not found."));
            // A lost session needs a fresh login without waiting for a new claims token, so the
            // login gate is opened as well.
            _reconnectRetryTimer.Reset();
            _tokenAction = TokenActions.Login;
            _waitingClaimsTokenUpdate = false;
        }
        catch (IOException ioex)
        {
            // errors thrown by sockets end up here
            Log.Warn(_debugName.CreateCallerLog($"Connection/request failed. Reason: '{ioex.Message}'."));
        }
        catch (Exception ex) when (ex is InvalidDeviceClaimsException or OperationFailedException )
        {
            // These failures are only logged; the next timed pass retries without any change to
            // state.
            Log.Error(_debugName.CreateCallerLog($"Connection to failed due to '{ex.Message}'."));
        }

        // Reached after a Failed result or after any caught exception.
        IsConnected = false;
        return;
    }

    /// <summary>
    /// Returns Failed without touching the channel while either token set is Expired. A client that
    /// reports Disconnected is disposed. With no client left, a new one is created through the
    /// factory, which receives this instance, and the pending action is forced to Login before the
    /// APIs are processed in the same pass.
    /// </summary>
    private ProcessResult ProcessInternal(Time currentTime)
    {
        if (_tokenProvider.ClaimsTokenValidity == TokenValidity.Expired ||
            _tokenProvider.EntitlementTokensValidity == TokenValidity.Expired)
        {
            // Wait for user to re-login with new claims token
            return ProcessResult.Failed;
        }

        if (_controlChannelClient is { Connection: Connection.Disconnected })
        {
            Log.Warn(_debugName.CreateCallerLog("Gateway connection is lost. Will reconnect."));
            // The client is recreated in this same pass, below; until it logs in, none is connected.
            DisposeControlChannel();
            IsConnected = false;
        }

        if (_controlChannelClient != null)
        {
            return ProcessApis(currentTime);
        }

        Log.Info(_debugName.CreateCallerLog("Creating a new connection."));
        try
        {
            _controlChannelClient = _controlChannelFactory.CreateControlChannelClient(this);
        }
        catch (IOException ioex)
        {
            // Only an IOException from creation becomes Failed here; any other exception
            // propagates to Process.
            Log.Error(_debugName.CreateCallerLog($"Connection problem with reason: {ioex.Message}."));
            return ProcessResult.Failed;
        }

        // A new channel has no session yet, so stale handlers are dropped and login is forced,
        // whatever was pending before.
        _loginRequestHandler = null;
        _updateTokensRequestHandler = null;
        _tokenAction = TokenActions.Login;
        return ProcessApis(currentTime);
    }

    private bool ControlChannelConnected()
    {
        return _controlChannelClient is { Connection: Connection.Connected };
    }

    /// <summary>
    /// Handles login, then token update, then the unreachable-site send, in that priority, and
    /// returns Success while the channel is not yet Connected. Example: a login that completes
    /// after a token event fired (_hasIncomingTokenDuringRequest is true) switches to Update and
    /// begins the update request in the same pass. Without such an event, _tokenAction becomes
    /// Nothing and the pass returns.
    /// </summary>
    private ProcessResult ProcessApis(Time currentTime)
    {
        if (!ControlChannelConnected())
        {
            return ProcessResult.Success;
        }

        // Login waits while a requested claims token refresh is still outstanding.
        if (_tokenAction == TokenActions.Login && !_waitingClaimsTokenUpdate)
        {
            var loginProcessResult = HandleLoginRequest(_controlChannelClient);
            // Aborted means the entitlement token had expired and a renewal was requested; it
            // skips the result logging and goes on to the token check below.
            if (loginProcessResult != ProcessResult.Aborted)
            {
                if (loginProcessResult == ProcessResult.Failed)
                {
                    Log.Info(_debugName.CreateCallerLog("Rejected the login request."));
                }

                // Failed and Continue are returned unchanged and keep Login pending, so the next
                // pass either polls the request again or begins a new one.
                if (loginProcessResult != ProcessResult.Success)
                {
                    return loginProcessResult;
                }

                Log.Info(_debugName.CreateCallerLog("Successfully logged in."));
            }

            if (!_hasIncomingTokenDuringRequest)
            {
                _tokenAction = TokenActions.Nothing;
                return loginProcessResult;
            }

            _tokenAction = TokenActions.Update; // token arrived during request, we need to renew the request
        }

        if (_tokenAction == TokenActions.Update)
        {
            var updateTokensProcessResult = HandleUpdateTokensRequest(_controlChannelClient);
            if (updateTokensProcessResult != ProcessResult.Aborted)
            {
                if (updateTokensProcessResult == ProcessResult.Failed)
                {
                    Log.Info(_debugName.CreateCallerLog("Rejected the update-tokens request."));
                }

                if (updateTokensProcessResult != ProcessResult.Success)
                {
                    return updateTokensProcessResult;
                }

                Log.Info(_debugName.CreateCallerLog("Successfully updated tokens."));

                // Tokens arrived while the update was running, so Update stays pending and the
                // next pass sends a new request with the newer tokens.
                if (_hasIncomingTokenDuringRequest)
                {
                    return ProcessResult.Continue;
                }
            }
            // Reached on Success without newer tokens, or on Aborted when there was nothing to
            // send.
            _tokenAction = TokenActions.Nothing;
        }

        // Sites are sent only once no login or update is pending.
        if (_pendingUnreachableSites != null && _tokenAction == TokenActions.Nothing)
        {
            //  unreachable timer has additional small buffer that will accumulate multiple changes to single sync
            if (_pendingUnreachableSites.Any())
            {
                // In Normal behavior the send is deferred by restarting the timer; otherwise it
                // waits until the timer times out. An empty list skips both checks and is sent at
                // once.
                if (_unreachableSiteTimer.TimeoutBehavior == RetryTimer.Behavior.Normal)
                {
                    _unreachableSiteTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
                    return ProcessResult.Success;
                }

                if (!_unreachableSiteTimer.HasTimedOut(currentTime))
                {
                    return ProcessResult.Success;
                }
            }

            Log.Debug(_debugName.CreateCallerLog($"Sending unreachable sites {_pendingUnreachableSites.ToQuotedArrayString()}."));
            // No result handler is kept; the list is cleared and the timer reset as soon as the
            // send is begun.
            _controlChannelClient.BeginSendUnreachableSites(_pendingUnreachableSites);
            _pendingUnreachableSites = null;
            _unreachableSiteTimer.Reset();
        }

        return ProcessResult.Success;
    }

    /// <summary>
    /// Creates the login request on the first call and polls it on later calls. It returns Continue
    /// while the request is pending, then Success or Failed from GetResult. An entitlement token
    /// past its expiration time yields Aborted after a renewal is requested. A missing token or
    /// expiration makes the lifted comparison false, so login goes ahead.
    /// </summary>
    private ProcessResult HandleLoginRequest(IControlChannelClient controlChannelClient)
    {
        var entToken = _tokenProvider.GetEntitlementToken(_siteId);
        var entTokenInfo = entToken?.TokenInfo;
        var entTokenExpiration = entTokenInfo?.ExpirationTime;
        if (entTokenExpiration < DateTime.Now)
        {
            Log.Warn(_debugName.CreateCallerLog("Entitlement Token has expired. Will renew."));
            _reconnectRetryTimer.Reset();
            _tokenProvider.UpdateTokenId(entTokenInfo.Value.TokenId);
            return ProcessResult.Aborted;
        }

        if (_loginRequestHandler == null)
        {
            _loginRequestHandler = CreateLoginRequest(controlChannelClient);
        }

        // With no claims token there is no request; Success is returned, so ProcessApis treats it
        // like a completed login.
        if (_loginRequestHandler == null)
        {
            // no token to log in with
            return ProcessResult.Success;
        }

        if (!_loginRequestHandler.ResultCollected())
        {
            return ProcessResult.Continue;
        }

        // The field is cleared before GetResult, so the next call starts a new request even if
        // GetResult fails or throws.
        var finishedLoginRequest = _loginRequestHandler;
        _loginRequestHandler = null;
        if (!finishedLoginRequest.GetResult())
        {
            return ProcessResult.Failed;
        }

        return ProcessResult.Success;
    }

    /// <summary>
    /// Requires only a claims token; the device claims and entitlement tokens are passed exactly as
    /// read, and either may be null. Clearing _hasIncomingTokenDuringRequest here opens the window
    /// in which token events make this login's tokens stale.
    /// </summary>
    private IControlChannelRequestHandler CreateLoginRequest(IControlChannelClient controlChannelClient)
    {
        var claimsToken = _tokenProvider.ClaimsToken;
        var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
        var entitlementToken = _tokenProvider.GetEntitlementToken(_siteId);
        if (claimsToken == null)
        {
            _loginRequestHandler = null;
            return null;
        }

        Log.Info(_debugName.CreateCallerLog("Logging in."));
        _hasIncomingTokenDuringRequest = false;
        return controlChannelClient.BeginLogin(claimsToken, deviceClaimsToken, entitlementToken);
    }

    /// <summary>
    /// Uses the same polling pattern as HandleLoginRequest, except that having nothing to send
    /// yields Aborted, which ProcessApis treats as done.
    /// </summary>
    private ProcessResult HandleUpdateTokensRequest(IControlChannelClient controlChannelClient)
    {
        if (_updateTokensRequestHandler == null)
        {
            _updateTokensRequestHandler = CreateTokenUpdateRequest(controlChannelClient);
        }

        if (_updateTokensRequestHandler == null)
        {
            return ProcessResult.Aborted; // another request might be in progress or pending
        }

        if (!_updateTokensRequestHandler.ResultCollected())
        {
            return ProcessResult.Continue;
        }

        var finishedUpdateTokensRequest = _updateTokensRequestHandler;
        _updateTokensRequestHandler = null;
        if (!finishedUpdateTokensRequest.GetResult())
        {
            return ProcessResult.Failed;
        }

        return ProcessResult.Success;
    }

    /// <summary>
    /// Expired claims or entitlement tokens are replaced by null, so only usable tokens are sent,
    /// and a request is made only when at least one of the three remains. Example: an expired
    /// claims token, present device claims and a valid entitlement token send null, the device
    /// claims and the entitlement token.
    /// </summary>
    private IControlChannelRequestHandler CreateTokenUpdateRequest(IControlChannelClient controlChannelClient)
    {
        var claimsToken = _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired ? _tokenProvider.ClaimsToken : null;
        var deviceClaimsToken = _deviceTokenConsumer.DeviceClaimsToken;
        var entitlementToken = _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired ? _tokenProvider.GetEntitlementToken(_siteId) : null;
        if (claimsToken == null && deviceClaimsToken == null && entitlementToken == null)
        {
            _updateTokensRequestHandler = null;
            return null;
        }

        Log.Info(_debugName.CreateCallerLog("Updating tokens."));
        _hasIncomingTokenDuringRequest = false;
        return controlChannelClient.BeginUpdateTokens(claimsToken, deviceClaimsToken, entitlementToken);
    }
}
