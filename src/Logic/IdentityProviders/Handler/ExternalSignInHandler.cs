using System.Buffers.Text;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// A sign-in in the browser: the UI gets the identity provider's link (which names a loopback
/// callback and a random state), and the browser brings the answer back to that callback. Only an
/// answer with the state of the sign-in under way is taken.
/// </summary>
public abstract class ExternalSignInHandler(IdentityProvider provider, bool isRemedy, IActionCenter actionCenter)
    : ProviderHandler(provider, isRemedy)
{
    private LoopbackCallback _callback;

    protected IActionCenter ActionCenter { get; } = actionCenter;

    /// <summary>The random state of the sign-in under way.</summary>
    protected string State { get; private set; }

    /// <summary>The loopback callback URL of the sign-in under way, or null.</summary>
    protected string CallbackUrl => _callback?.Url;

    /// <summary>
    /// Listens for the answer: a request whose <paramref name="stateName"/> parameter is
    /// <see cref="State"/> goes to <paramref name="takeAnswer"/>, then <paramref name="onUserInput"/> runs.
    /// </summary>
    /// <exception cref="IOErrorMessageException">no loopback port could be listened on</exception>
    protected void Listen(string stateName, Func<NameValueCollection, Task> takeAnswer, Action onUserInput)
    {
        CleanUp();
        var state = State = NewSecret();
        try
        {
            _callback = new LoopbackCallback(async query =>
            {
                if (query[stateName] != state)
                {
                    return false;
                }

                await takeAnswer(query).ConfigureAwait(false);
                return true;
            }, onUserInput);
        }
        catch (HttpListenerException e)
        {
            throw new IOErrorMessageException(DisplayMessages.CouldNotEstablishConnection, e);
        }
    }

    public override void CleanUp()
    {
        _callback?.Dispose();
        _callback = null;
    }

    protected static string NewSecret() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    /// <summary>The URL with the query parameters added (values escaped).</summary>
    protected static string WithQuery(string url, params (string Name, string Value)[] parameters) =>
        url + (url.Contains('?') ? "&" : "?") +
        string.Join("&", parameters.Where(p => p.Value != null).Select(p => p.Name + "=" + Uri.EscapeDataString(p.Value)));
}
