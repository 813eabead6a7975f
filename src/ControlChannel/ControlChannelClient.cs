/*
 * Turns token requests into JSON messages sent through the VPN driver to one site, and matches the
 * driver's incoming messages back to them by id. Begin registers a Request in a shared dictionary,
 * sends it and waits briefly; HandleMessage, run from the driver's events, removes the request
 * named by a "result" and hands it the answer, while "remedy" messages go to the remedy consumer.
 * Callers then poll ResultCollected and read GetResult, which turns the answer into true, false or
 * a typed exception. Lose, reached from driver errors or Dispose, fails every pending request and
 * blocks further sends.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using Shared.Communication;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// One site gateway's control channel, carried by the VPN driver's send-to. Each message is a JSON
/// object with a "type": the client sends "login" and "update-tokens" (answered by a "result" of the
/// same id) and "unreachable-sites" (not answered); the gateway may send "remedy" messages of its
/// own. The channel is Connected while the driver can reach the site, and Disconnected for good
/// once the driver link drops, the site turns unreachable, a message is not delivered, or it is disposed.
/// As an IControlChannelRequestHandler it stands for its latest request.
/// </summary>
public class ControlChannelClient : IControlChannelClient, IControlChannelRequestHandler
{
    /// <summary>The control-channel API version this client speaks.</summary>
    public const int ApiVersion = 1;

    /// <summary>How long a Begin call waits for a prompt answer, so it is collected in the same pass.</summary>
    private static readonly TimeSpan AnswerWait = TimeSpan.FromSeconds(1);

    private readonly IVpnDriverControlChannelCommunication _driver;
    private readonly string _siteId;
    private readonly IRemedyConsumer _remedyConsumer;
    /// <summary>
    /// Requests waiting for an answer, keyed by the id sent with them; an entry leaves when its
    /// answer arrives or the channel is lost, so each answer is taken at most once.
    /// </summary>
    private readonly ConcurrentDictionary<string, Request> _requests = new();
    private Request _latest;
    /// <summary>
    /// Only ever set to true, never cleared; read from driver event threads as well as from
    /// callers.
    /// </summary>
    private volatile bool _lost;

    /// <exception cref="IOException">the VPN driver is not linked</exception>
    public ControlChannelClient(IVpnDriverControlChannelCommunication driver, string siteId, IRemedyConsumer remedyConsumer)
    {
        _driver = driver;
        _siteId = siteId;
        _remedyConsumer = remedyConsumer;
        // Handlers are attached before the link check, so a failed check must detach them again,
        // which Dispose does.
        _driver.OnSendToMessage += HandleMessage;
        _driver.OnSendToError += HandleSendToError;
        _driver.OnChannelsLost += HandleChannelsLost;
        if (!_driver.IsLinked)
        {
            Dispose();
            throw new IOException("The VPN driver is not linked.");
        }
    }

    /// <summary>
    /// A lost channel stays Disconnected even if the driver can reach the site again; until then
    /// reachability alone picks Connected or Connecting.
    /// </summary>
    public Connection Connection => _lost ? Connection.Disconnected
        : _driver.CanReach(_siteId) ? Connection.Connected : Connection.Connecting;

    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        return Begin("login", claimsToken, deviceClaimsToken, entitlementToken);
    }

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        return Begin("update-tokens", claimsToken, deviceClaimsToken, entitlementToken);
    }

    public void BeginSendUnreachableSites(IEnumerable<string> siteNames)
    {
        // No Request is registered for this id, so a result sent back for it is ignored by
        // HandleMessage.
        Send(Guid.NewGuid().ToString("N"), new Dictionary<string, object> { ["type"] = "unreachable-sites", ["sites"] = siteNames.ToList() });
    }

    /// <summary>
    /// Both delegate to the most recent Begin, so a newer login or token update hides the result of
    /// an older one.
    /// </summary>
    public bool ResultCollected() => _latest?.ResultCollected() == true;

    public bool GetResult() => _latest?.GetResult() ?? throw new InvalidOperationException("No request was sent.");

    public void Dispose()
    {
        _driver.OnSendToMessage -= HandleMessage;
        _driver.OnSendToError -= HandleSendToError;
        _driver.OnChannelsLost -= HandleChannelsLost;
        Lose("The control channel was closed.");
    }

    private Request Begin(string type, ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        var request = new Request(Guid.NewGuid().ToString("N"));
        // Registered before sending, so an answer that arrives while SendTo is still running finds
        // its request.
        _requests[request.Id] = request;
        _latest = request;
        try
        {
            // Missing tokens go out as JSON null rather than being left out.
            Send(request.Id, new Dictionary<string, object>
            {
                ["type"] = type,
                ["api-version"] = ApiVersion,
                ["claims-token"] = claimsToken?.Token,
                ["device-claims-token"] = deviceClaimsToken?.Token,
                ["entitlement-token"] = entitlementToken?.Token,
            });
        }
        catch (IOException e)
        {
            // Marks the request done with the send error, so ResultCollected on the client reports
            // it finished and GetResult rethrows that error.
            request.Fail(e);
            throw;
        }

        // Waits at most one second; the request is returned whether or not the answer came in that
        // time.
        request.Wait(AnswerWait);
        return request;
    }

    private void Send(string id, Dictionary<string, object> message)
    {
        if (_lost)
        {
            throw new IOException("The control channel is disconnected.");
        }

        _driver.SendTo(id, _siteId, JsonSerializer.SerializeToDocument(message));
    }

    private void HandleMessage(string id, string siteId, JsonElement message)
    {
        // Once the channel is lost nothing more is accepted, not even results for requests Lose
        // has already failed.
        if (siteId != _siteId || _lost)
        {
            return;
        }

        switch (Text(message, "type"))
        {
            // A result whose id is unknown, already answered or already failed matches no case and
            // is dropped, as is any other type.
            case "result" when _requests.TryRemove(id, out var request):
                request.Answer(message);
                break;
            case "remedy":
                Consume(message);
                break;
        }
    }

    private void HandleSendToError(string id, string siteId)
    {
        if (siteId == _siteId)
        {
            // A single undelivered message disconnects the whole channel and fails every pending
            // request, not only the one with this id.
            Lose($"The gateway of site '{siteId}' could not be reached.");
        }
    }

    private void HandleChannelsLost(string siteId)
    {
        // A null site id means the driver lost all its channels.
        if (siteId == null || siteId == _siteId)
        {
            Lose($"The connection to the gateway of site '{_siteId}' was lost.");
        }
    }

    /// <summary>
    /// The channel is disconnected for good; requests still waiting fail with an IOException.
    /// </summary>
    private void Lose(string reason)
    {
        // Set before the requests are failed, so Send and HandleMessage refuse new work while the
        // loop runs.
        _lost = true;
        foreach (var id in _requests.Keys)
        {
            // TryRemove can lose the race to an answer taken in HandleMessage; then that answer
            // stands and no failure is recorded.
            if (_requests.TryRemove(id, out var request))
            {
                request.Fail(new IOException(reason));
            }
        }
    }

    private void Consume(JsonElement message)
    {
        // A missing or unparseable provider id becomes Guid.Empty; missing texts stay null.
        var properties = new RemedyProperties
        {
            ProviderId = Guid.TryParse(Text(message, "provider-id"), out var providerId) ? providerId : Guid.Empty,
            ClaimSuffix = Text(message, "claim-suffix"),
            DisplayName = Text(message, "display-name"),
        };
        string actionId = Text(message, "action-id"), text = Text(message, "message"), groupId = Text(message, "group-id");
        // Unknown remedy kinds yield null and are dropped with a warning below; a display message
        // carries no remedy properties.
        IConsumable remedy = Text(message, "remedy") switch
        {
            "otp" => new RemedyOtp { ActionIdentifier = actionId, Message = text, RemedyProperties = properties, GroupId = groupId },
            "reason" => new RemedyReason { ActionIdentifier = actionId, Message = text, RemedyProperties = properties, GroupId = groupId },
            "enter-password" => new RemedyEnterPassword { ActionIdentifier = actionId, Message = text, RemedyProperties = properties, GroupId = groupId },
            "display-message" => new RemedyDisplayMessage { ActionIdentifier = actionId, Message = text, GroupId = groupId },
            _ => null,
        };
        if (remedy == null || _remedyConsumer == null)
        {
            Log.Warn($"Dropped a remedy from the gateway of site '{_siteId}': {message}");
            return;
        }

        // Runs off the driver's event thread; a failing consumer is only logged, since nothing
        // awaits the task.
        Task.Run(() => _remedyConsumer.ConsumeAsync(remedy)).ContinueWith(
            task => Log.Error($"Handling a remedy failed: {task.Exception?.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private static string Text(JsonElement element, string name)
    {
        // Null when the element is not an object or the property is absent or not a string; for
        // example {"type": 5} reads as null.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// True for an "ok" result; false for a refusal without a reason; otherwise the exception that
    /// the gateway's "error" names.
    /// </summary>
    private static bool ReadResult(JsonElement answer)
    {
        // Only a JSON true counts; "ok": false or "ok": "true" falls through to the error check.
        if (answer.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        var error = Text(answer, "error");
        if (error == null)
        {
            return false;
        }

        var tokenId = Text(answer, "token-id");
        // For example {"error": "session-not-found"} with no message throws
        // SessionNotFoundException with the message "session-not-found".
        var message = Text(answer, "message") ?? error;
        throw error switch
        {
            "claims-token-invalid" => new ClaimsTokenInvalidException(tokenId, message),
            "new-claims-token-required" => new NewClaimsTokenRequiredException(tokenId, message),
            "new-entitlement-token-required" => new NewEntitlementTokenRequiredException(tokenId, message),
            "session-not-found" => new SessionNotFoundException(message),
            "api-version-incompatible" => new ApiVersionIncompatibleException(message),
            "invalid-device-claims" => new InvalidDeviceClaimsException(message),
            _ => new OperationFailedException(message),
        };
    }

    /// <summary>
    /// One request: done when its result arrives, it fails, or no answer came within the timeout.
    /// </summary>
    private sealed class Request(string id) : IControlChannelRequestHandler
    {
        private readonly ManualResetEventSlim _done = new();
        /// <summary>
        /// Fixed at creation: ten seconds from when Begin made the request, the one-second wait
        /// included.
        /// </summary>
        private readonly DateTime _deadline = DateTime.UtcNow.AddMilliseconds(CommunicationHelper.DefaultTimeoutMilliseconds);
        /// <summary>
        /// 0 until the first of answer, failure or timeout; Interlocked.Exchange lets only that
        /// first one store its outcome.
        /// </summary>
        private int _finished;
        private JsonElement _answer;
        private Exception _error;

        public string Id { get; } = id;

        public void Answer(JsonElement answer) => Finish(answer, null);

        public void Fail(Exception error) => Finish(default, error);

        public void Wait(TimeSpan timeout) => _done.Wait(timeout);

        public bool ResultCollected()
        {
            // The timeout is only noticed when polled; Fail does nothing if an answer already
            // came.
            if (DateTime.UtcNow > _deadline)
            {
                Fail(new IOException("The gateway did not answer in time."));
            }

            return _done.IsSet;
        }

        public bool GetResult()
        {
            if (!ResultCollected())
            {
                throw new InvalidOperationException("The gateway has not answered yet.");
            }

            // An error wins over the answer; a failed request never reaches ReadResult.
            return _error != null ? throw _error : ReadResult(_answer);
        }

        private void Finish(JsonElement answer, Exception error)
        {
            if (Interlocked.Exchange(ref _finished, 1) == 0)
            {
                _answer = answer;
                _error = error;
                _done.Set();
            }
        }
    }
}
