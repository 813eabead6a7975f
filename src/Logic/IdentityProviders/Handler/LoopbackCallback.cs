using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// The address an identity provider sends the browser back to: an HTTP listener on 127.0.0.1 with
/// a free port. Each request's query goes to <c>takeAnswer</c>; the first one it takes (true) ends
/// the listening and runs <c>done</c>.
/// </summary>
public sealed class LoopbackCallback : IDisposable
{
    private readonly HttpListener _listener;
    private int _closed;

    /// <exception cref="HttpListenerException">no port could be listened on</exception>
    public LoopbackCallback(Func<NameValueCollection, Task<bool>> takeAnswer, Action done)
    {
        for (var attempt = 1; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url);
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 3)
            {
                _listener.Close(); // the port was taken meanwhile
            }
        }

        _ = ListenAsync(takeAnswer, done);
    }

    /// <summary>The callback URL, e.g. http://127.0.0.1:50123/.</summary>
    public string Url { get; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 0)
        {
            _listener.Close();
        }
    }

    private async Task ListenAsync(Func<NameValueCollection, Task<bool>> takeAnswer, Action done)
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return; // closed
            }

            var taken = await takeAnswer(context.Request.QueryString).ConfigureAwait(false);
            Log.Debug($"Sign-in callback {(taken ? "taken" : "ignored")}.");
            context.Response.StatusCode = taken ? 200 : 400;
            context.Response.ContentType = "text/plain; charset=utf-8";
            var page = Encoding.UTF8.GetBytes(taken ? "The sign-in is finished; you can close this window." : "This is not the answer to the sign-in under way.");
            try
            {
                await context.Response.OutputStream.WriteAsync(page).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
            {
                Log.Debug($"The browser left before the sign-in page was sent: {e.Message}");
            }

            if (taken)
            {
                Dispose();
                done();
                return;
            }
        }
    }
}
