/*
 * Exercises the client's driver link over loopback TCP against a VpnDriverStandIn started for each
 * test, with assertions reading back what that driver recorded. The first test drives VpnRpc
 * directly: requests, a notification, reconnecting and disconnect reporting. The other two go
 * through the DriverStandIn rig, which also wires tokens, a gateway and its control channel. This
 * lets driver notifications be checked as Driver events and as messages that reach or are withheld
 * from the gateway. Effects that arrive asynchronously are awaited by polling with
 * DriverStandIn.Until rather than by fixed sleeps.
 */
using System.Net;
using System.Net.Sockets;
using Shared.Base.Stream;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Tokens;
using Shared.Debug;
using Stubs.VpnDriver;
using Xunit;

namespace Shared.Client.Logic.Tests;

// VpnRpc, VpnDriverRpcService and VpnDriverCommunication against the driver stand-in.
public class VpnDriverTests
{
    [Fact]
    public void RpcLinkCallsTheDriverAndReportsOnlyALinkThatDrops()
    {
        using var standIn = new VpnDriverStandIn(new VpnDriverStandInSettings());
        standIn.Start();
        // A local factory, so the same wiring can target the live port and, at the end, a port
        // with no listener.
        VpnRpc Rpc(int port) => new(new VpnDriverRpcService(new VpnDriverCommunication(null)), new TcpTextCommunicationFactory("127.0.0.1", port));
        var rpc = Rpc(standIn.Port);
        var drops = 0;
        // Counted with Interlocked so the increment is atomic whichever thread raises the event.
        rpc.OnDisconnected += () => Interlocked.Increment(ref drops);

        rpc.Connect();
        Assert.Equal("vpn-driver-stand-in", rpc.Request<string>("driver-name", null));
        rpc.Notification("site-config", new SiteConfig { Sites = [new Site { Id = "s1" }] });
        DriverStandIn.Until(() => standIn.SiteIds.Contains("s1"));
        // A request with a 5000 timeout returns only after the reply, so SiteIds can be checked at
        // once. The notification above has no reply and needs Until.
        rpc.Request("undeploy", null, 5000);
        Assert.Empty(standIn.SiteIds);
        // Close followed by Connect shows one VpnRpc can relink. Close must not count as a drop:
        // drops ends at exactly 1, from DropClient alone.
        rpc.Close();
        rpc.Connect();
        rpc.Request<string>("driver-name", null);
        standIn.DropClient();
        DriverStandIn.Until(() => drops > 0);
        Assert.Equal(1, drops);

        // Binding port 0 and stopping leaves a loopback port that was just free, so Connect there
        // finds no listener and throws IOException.
        var unused = new TcpListener(IPAddress.Loopback, 0);
        unused.Start();
        unused.Stop();
        Assert.Throws<IOException>(() => Rpc(((IPEndPoint)unused.LocalEndpoint).Port).Connect());
    }

    [Fact]
    public async Task DriverCallsComeOutAsEventsAndControlChannelAnswers()
    {
        using var rig = new DriverStandIn();
        var errors = new List<string>();
        uint idle = 0;
        Dictionary<string, SiteStatus> status = null;
        rig.Driver.OnError += (code, message) => errors.Add($"{(int)code}:{message}");
        rig.Driver.OnNetworkIdleStatus += value => idle = value;
        rig.Driver.OnSiteStatusChanged += (sites, _, _) => status = sites;
        rig.Configure("s1");
        // status stays null until the first OnSiteStatusChanged, so the null-conditional keeps the
        // poll false instead of throwing.
        DriverStandIn.Until(() => status?["s1"].Reachable == true); // the event follows the confirmation
        rig.LogIn("c1", "s1");
        var gateway = rig.Gateway();
        rig.Connect(gateway);

        var line = Guid.NewGuid().ToString();
        await rig.StandIn.NotifyAsync("error", new { code = 7, message = "tunnel failed" });
        await rig.StandIn.NotifyAsync("network-idle-status", new { idle = 42u });
        await rig.StandIn.LogAsync("warn", line);
        await rig.StandIn.SendFromGatewayAsync("s1", new Dictionary<string, object> { ["type"] = "remedy", ["remedy"] = "otp", ["action-id"] = "a1", ["message"] = "Enter code", ["claim-suffix"] = "mfa" });
        // One poll covers all four sends, since each arrives asynchronously. The log line is a
        // fresh Guid, so a match in the log file can only come from this send.
        DriverStandIn.Until(() => errors.Count == 1 && idle == 42 && rig.Remedies.Count == 1 && File.ReadAllText(Log.LogFilePath).Contains(line));
        Assert.Equal("7:tunnel failed", errors[0]);
        var otp = Assert.IsType<RemedyOtp>(rig.Remedies[0]);
        Assert.Equal(("a1", "Enter code", "mfa"), (otp.ActionIdentifier, otp.Message, otp.RemedyProperties.ClaimSuffix));

        // Paused: nothing goes to the gateway until the driver resumes.
        await rig.StandIn.NotifyAsync("pause");
        // Waits until the pause has taken effect, else Pass could still deliver the new token.
        DriverStandIn.Until(() => !rig.Driver.CanReach("s1"));
        rig.Tokens.ClaimsToken = new ClaimsToken(DriverStandIn.Token("c2", 1));
        rig.Pass(gateway);
        // The token update for c2 is held back, so the gateway has seen only the first login.
        Assert.Equal(["login"], rig.Messages());
        await rig.StandIn.NotifyAsync("resume");
        DriverStandIn.Until(() => rig.Driver.CanReach("s1"));
        rig.Pass(gateway);
        Assert.Equal("c2", rig.Session().ClaimsTokenId);

        // A gateway that is down: send-to-error, the site turns unreachable, the channel is made anew.
        await rig.StandIn.SetGatewayDownAsync("s1", true);
        rig.Tokens.ClaimsToken = new ClaimsToken(DriverStandIn.Token("c3", 1));
        rig.Pass(gateway);
        Assert.False(gateway.IsConnected);
        DriverStandIn.Until(() => !status["s1"].Reachable);
        await rig.StandIn.SetGatewayDownAsync("s1", false);
        rig.Connect(gateway);
        Assert.Equal("c3", rig.Session().ClaimsTokenId);
        // Traced: login from the first Connect, update-tokens carrying c2 after resume, then login
        // from the fresh channel carrying c3. The c3 update failed to send and appears only
        // through that login.
        Assert.Equal(["login", "update-tokens", "login"], rig.Messages());

        // An idle gateway whose site the driver reports unreachable is connected no more.
        await rig.StandIn.SetGatewayDownAsync("s1", true);
        await rig.StandIn.SetGatewayDownAsync("none", false); // a status report
        DriverStandIn.Until(() => !status["s1"].Reachable);
        rig.Pass(gateway);
        Assert.False(gateway.IsConnected);
    }

    [Fact]
    public void DriverCommandsReachTheDriver()
    {
        using var rig = new DriverStandIn();
        Assert.Equal("vpn-driver-stand-in", rig.Driver.DriverName);
        rig.Configure("s1", "s2");
        Assert.Equal(["s1", "s2"], rig.StandIn.SiteIds.Order());
        rig.Driver.SynchronizeSiteConfig(new SiteConfig { Sites = [new Site { Id = "s1" }] });
        // OutOfSync clears once the driver has taken the config, after which s2 is gone.
        DriverStandIn.Until(() => !rig.Driver.OutOfSync);
        Assert.Equal(["s1"], rig.StandIn.SiteIds);

        rig.Driver.SetLogLevel(LogLevel.Error);
        DriverStandIn.Until(() => rig.StandIn.LogLevel == "error");
        rig.LogIn("c1", "s1");
        var gateway = rig.Gateway();
        rig.Connect(gateway);
        rig.Driver.GatewayDisconnected([new DisconnectedGateway("s1", "gw-s1")]);
        DriverStandIn.Until(() => rig.StandIn.DisconnectedGateways.Contains("s1/gw-s1"));
        // Reporting the gateway disconnected also clears the session that LogIn and Connect set
        // up.
        Assert.Null(rig.Session());

        rig.Driver.UnDeploy();
        Assert.Empty(rig.StandIn.SiteIds);
        rig.Driver.Close();
        Assert.False(rig.Driver.IsLinked);
        // After Close the link is gone, so a command fails with IOException rather than being
        // queued.
        Assert.Throws<IOException>(() => rig.Driver.UnDeploy());
    }
}
