using Stubs.Controller;

namespace Shared.Client.Logic.Tests;

/// <summary>
/// The controller stand-in in-process on 127.0.0.1 (free port) with user "alice" (password
/// "secret", sites site-a, site-b); tests change users and settings in <c>configure</c> or later.
/// </summary>
public sealed class ControllerStandIn : IAsyncDisposable
{
    private ControllerStandIn(ControllerServer server) => Server = server;

    public ControllerServer Server { get; }
    public ControllerSettings Settings => Server.Settings;
    public string Url => Server.Url;
    public string CaFingerprint => Server.CaFingerprint;
    public string NextCaFingerprint => Server.NextCaFingerprint;

    public static async Task<ControllerStandIn> StartAsync(Action<ControllerSettings> configure = null)
    {
        var settings = new ControllerSettings { Users = [User("alice", "site-a", "site-b")] };
        configure?.Invoke(settings);
        var standIn = new ControllerStandIn(new ControllerServer(settings));
        await standIn.Server.StartAsync();
        return standIn;
    }

    public static ControllerUser User(string name, params string[] sites) => new() { Name = name, Password = "secret", Sites = [.. sites] };

    public ValueTask DisposeAsync() => Server.DisposeAsync();
}
