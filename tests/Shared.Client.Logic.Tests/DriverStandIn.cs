using Shared.Base.Stream;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Stubs.Controller;
using Stubs.VpnDriver;
using Xunit;

namespace Shared.Client.Logic.Tests;

/// <summary>
/// The driver stand-in on 127.0.0.1 (free port) with a linked VpnDriverCommunication, and what a
/// session joins to a gateway: tokens, device claims, a remedy consumer and a test clock.
/// </summary>
internal sealed class DriverStandIn : IDisposable, IRemedyConsumer
{
    public static readonly byte[] Key = "controller-key-for-tests"u8.ToArray();
    private DateTime _now = DateTime.UtcNow;

    public DriverStandIn(int apiVersion = 1)
    {
        StandIn = new VpnDriverStandIn(new VpnDriverStandInSettings { TokenKey = Key, ApiVersion = apiVersion });
        StandIn.Start();
        Driver = new VpnDriverCommunication(new TcpTextCommunicationFactory("127.0.0.1", StandIn.Port));
        Driver.Connect();
    }

    public VpnDriverStandIn StandIn { get; }
    public VpnDriverCommunication Driver { get; }
    public TokenProvider Tokens { get; } = new();
    public DeviceClaimsHandler DeviceClaims { get; } = new();
    public List<IConsumable> Remedies { get; } = [];

    public GatewaySession Session(string siteId = "s1") => StandIn.Gateway(siteId).Session;
    public IReadOnlyList<string> Messages(string siteId = "s1") => StandIn.Gateway(siteId).Messages;

    /// <summary>
    /// Sends the site configuration and waits until the driver confirms it and can reach the sites.
    /// As a session does, it sends it again while out of sync: the driver's hello may come after
    /// the confirmation of the first one and ask for it anew.
    /// </summary>
    public void Configure(params string[] siteIds)
    {
        var config = new SiteConfig { Sites = siteIds.Select(id => new Site { Id = id, Name = id, Gateways = [new Gateway($"gw-{id}", $"{id}.gateway.test", "udp", 1)] }).ToList() };
        Driver.SynchronizeSiteConfig(config);
        var sent = DateTime.UtcNow;
        Until(() =>
        {
            if (Driver.OutOfSync && DateTime.UtcNow - sent > TimeSpan.FromSeconds(1))
            {
                Driver.SynchronizeSiteConfig(config);
                sent = DateTime.UtcNow;
            }

            return !Driver.OutOfSync && siteIds.All(Driver.CanReach);
        });
    }

    /// <summary>A claims token and an entitlement token ("e-" + site) for each site.</summary>
    public void LogIn(string claimsId, params string[] siteIds)
    {
        Tokens.ClaimsToken = new ClaimsToken(Token(claimsId, 1));
        Tokens.AuthorizationData = new AuthorizationData { Tokens = siteIds.Select(site => new EntitlementToken(Token($"e-{site}", 1, site))).ToList() };
    }

    public GatewayLogic Gateway(string siteId = "s1") => new(siteId, $"gw-{siteId}", $"test {siteId}", new ControlChannelFactory(Driver, siteId, this),
        Tokens, DeviceClaims, new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Inactive), new RetryTimer(0, RetryTimer.Behavior.Normal));

    /// <summary>One pass, after moving the test clock on by the seconds given.</summary>
    public void Pass(GatewayLogic gateway, double seconds = 0)
    {
        _now = _now.AddSeconds(seconds);
        gateway.Process(new Time(_now));
    }

    public void Connect(GatewayLogic gateway) => Until(() => { Pass(gateway, 1); return gateway.IsConnected; });

    /// <summary>A token as the controller issues it (another key makes it invalid).</summary>
    public static string Token(string id, double hours, string site = null, byte[] key = null) => SignedToken.Sign(key ?? Key,
        new() { ["jti"] = id, ["exp"] = DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeSeconds(), ["sub"] = "user", ["site"] = site });

    public static void Until(Func<bool> condition) => UntilAsync(condition).GetAwaiter().GetResult();

    /// <summary>Waits up to 10 s for the condition; <paramref name="between"/> runs between the checks.</summary>
    public static async Task UntilAsync(Func<bool> condition, Func<Task> between = null)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !condition(); await Task.Delay(20).ConfigureAwait(false))
        {
            Assert.True(DateTime.UtcNow < end, "Timed out waiting.");
            if (between != null)
            {
                await between().ConfigureAwait(false);
            }
        }
    }

    public Task ConsumeAsync(IConsumable action)
    {
        lock (Remedies) Remedies.Add(action);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        Driver.Dispose();
        StandIn.Dispose();
    }
}
