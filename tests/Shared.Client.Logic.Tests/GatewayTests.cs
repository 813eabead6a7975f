/*
 * Tests GatewayLogic by building a DriverStandIn rig, creating a gateway from it and stepping it
 * with Pass or Connect. After each step they check the session the rig records and the list of
 * messages it received. Helpers mint claims and entitlement tokens through DriverStandIn.Token and
 * build a rig with site s1 configured and logged in with claims c1. Each test changes tokens or
 * breaks the rig between passes and asserts what the gateway sends next, so the order of Pass
 * calls and token changes is the thing under test.
 */
using Shared.Client.Tokens;
using Stubs.VpnDriver;
using Xunit;

namespace Shared.Client.Logic.Tests;

// GatewayLogic through ControlChannelFactory and VpnDriverCommunication against the driver stand-in.
public class GatewayTests
{
    /// <summary>
    /// Wraps a DriverStandIn token for the id as a ClaimsToken. The hours argument sets its
    /// lifetime, and -1 gives a token that has already expired. A non-null key is passed on to
    /// Token, and the invalid-token test uses this to get tokens the gateway rejects.
    /// </summary>
    private static ClaimsToken Claims(string id, double hours = 1, byte[] key = null) => new(DriverStandIn.Token(id, hours, key: key));

    /// <summary>
    /// Holds one entitlement token for site s1, which is the site Rig configures and logs in.
    /// </summary>
    private static AuthorizationData Entitlement(string id, double hours = 1) => new() { Tokens = [new EntitlementToken(DriverStandIn.Token(id, hours, "s1"))] };

    /// <summary>
    /// apiVersion is passed to DriverStandIn. A value of 2 makes the gateway stop after its first
    /// login, as IncompatibleApiStopsTheGateway shows.
    /// </summary>
    private static DriverStandIn Rig(int apiVersion = 1)
    {
        var rig = new DriverStandIn(apiVersion);
        rig.Configure("s1");
        rig.LogIn("c1", "s1");
        return rig;
    }

    [Fact]
    public void GatewayLogsInWithTheTokensOfItsSite()
    {
        using var rig = new DriverStandIn();
        rig.Configure("s1", "s2");
        // Web information is set before login so the session carries a device claims token id,
        // which the first assert compares.
        rig.DeviceClaims.SetWebInformation("en", "linux", "device-1", null);
        rig.LogIn("c1", "s1", "s2");
        var gateway = rig.Gateway();
        rig.Connect(gateway);

        // Only the gateway's own site s1 gets a session, built from claims c1 and entitlement
        // e-s1. s2 is configured and logged in, but this gateway opened no session there.
        Assert.Equal(new GatewaySession("user", "c1", "e-s1", rig.DeviceClaims.DeviceClaimsToken.Info.TokenId), rig.Session());
        Assert.Null(rig.Session("s2"));
        Assert.False(gateway.NeedsUpdate);
        // ForceReconnect makes the next pass log in again instead of updating tokens, which gives
        // the second login message.
        gateway.ForceReconnect();
        rig.Pass(gateway);
        Assert.Equal(["login", "login"], rig.Messages());
    }

    [Fact]
    public void NewTokensAndDeviceClaimsAreSentWithUpdateTokens()
    {
        using var rig = Rig();
        var gateway = rig.Gateway();
        rig.Connect(gateway);

        // Three changes follow, each with its own pass: a new claims token, a new reason claim and
        // new entitlement data. Each one yields one update-tokens message and no new login.
        rig.Tokens.ClaimsToken = Claims("c2");
        rig.Pass(gateway);
        rig.DeviceClaims.AddReasonClaim("vpn", "travel");
        rig.Pass(gateway);
        rig.Tokens.AuthorizationData = Entitlement("e2");
        rig.Pass(gateway);
        Assert.Equal(new GatewaySession("user", "c2", "e2", rig.DeviceClaims.DeviceClaimsToken.Info.TokenId), rig.Session());
        Assert.Equal(["login", "update-tokens", "update-tokens", "update-tokens"], rig.Messages());
    }

    [Fact]
    public void UnreachableSitesAreBundledAndSentAfterTheTokenRequest()
    {
        using var rig = Rig();
        var gateway = rig.Gateway();
        rig.Connect(gateway);

        // Both notifications arrive before any pass, but the rig receives only the last set, s2
        // and s3, in a single unreachable-sites message.
        gateway.NotifySitesUnreachableUpdated(["s2"]);
        gateway.NotifySitesUnreachableUpdated(["s2", "s3"]);
        rig.Tokens.ClaimsToken = Claims("c2");
        // The token change goes out first. After the pass with 2 the sites are still pending and
        // NeedsUpdate stays true, and only the pass with 5 sends them.
        rig.Pass(gateway);
        rig.Pass(gateway, 2);
        Assert.True(gateway.NeedsUpdate);
        rig.Pass(gateway, 5);
        // Until polls until the s1 gateway has recorded the sites, since the send may complete
        // after Pass returns.
        DriverStandIn.Until(() => rig.StandIn.Gateway("s1").UnreachableSites != null);
        Assert.Equal(["s2", "s3"], rig.StandIn.Gateway("s1").UnreachableSites);
        Assert.Equal(["login", "update-tokens", "unreachable-sites"], rig.Messages());
        Assert.False(gateway.NeedsUpdate);
    }

    [Fact]
    public void InvalidClaimsTokenAsksOneRefreshAndASecondInARowStopsRetries()
    {
        using var rig = Rig();
        // A key other than the default one, so both bad tokens are rejected by the gateway.
        var otherKey = "not-the-controller-key"u8.ToArray();
        rig.Tokens.ClaimsToken = Claims("bad1", key: otherKey);
        var gateway = rig.Gateway();

        // The first rejection marks the claims token Expired, which asks for one refresh.
        rig.Pass(gateway);
        Assert.Equal(TokenValidity.Expired, rig.Tokens.ClaimsTokenValidity);
        rig.Tokens.ClaimsToken = Claims("bad2", key: otherKey);
        // A second rejected token in a row leaves validity Valid, so no further refresh is asked
        // for. Even a good c2 and a pass of 3600 do not connect, and only the two login attempts
        // are ever sent.
        rig.Pass(gateway, 1);
        Assert.Equal(TokenValidity.Valid, rig.Tokens.ClaimsTokenValidity);
        rig.Tokens.ClaimsToken = Claims("c2");
        rig.Pass(gateway, 3600);
        Assert.False(gateway.IsConnected);
        Assert.Equal(["login", "login"], rig.Messages());
    }

    [Fact]
    public void RequiredNewTokensAreAskedForAndNothingIsSentUntilTheyCome()
    {
        using var rig = Rig();
        // The -1 hours make the token expired before the gateway starts.
        rig.Tokens.ClaimsToken = Claims("old", -1);
        var gateway = rig.Gateway();

        // The single login attempt marks the token Expired. The pass of 60 that follows sends
        // nothing, and the second login goes out only once c2 is set.
        rig.Pass(gateway);
        Assert.Equal(TokenValidity.Expired, rig.Tokens.ClaimsTokenValidity);
        rig.Pass(gateway, 60);
        rig.Tokens.ClaimsToken = Claims("c2");
        rig.Connect(gateway);
        Assert.Equal(["login", "login"], rig.Messages());

        // An expired entitlement disconnects the gateway and marks EntitlementTokensValidity
        // Expired. Both it and the new e2 go out as update-tokens, not as logins, and the device
        // claims id stays null because no device claims were set here.
        rig.Tokens.AuthorizationData = Entitlement("e-old", -1);
        rig.Pass(gateway);
        Assert.Equal(TokenValidity.Expired, rig.Tokens.EntitlementTokensValidity);
        Assert.False(gateway.IsConnected);
        rig.Pass(gateway, 60);
        rig.Tokens.AuthorizationData = Entitlement("e2");
        rig.Connect(gateway);
        Assert.Equal(new GatewaySession("user", "c2", "e2", null), rig.Session());
        Assert.Equal(["login", "login", "update-tokens", "update-tokens"], rig.Messages());
    }

    [Fact]
    public void SessionNotFoundLogsInAgain()
    {
        using var rig = Rig();
        var gateway = rig.Gateway();
        rig.Connect(gateway);

        // DropSession removes the session on the driver side, so the update-tokens for c2 fails
        // and the gateway disconnects. The next pass logs in again with c2.
        rig.StandIn.Gateway("s1").DropSession();
        rig.Tokens.ClaimsToken = Claims("c2");
        rig.Pass(gateway);
        Assert.False(gateway.IsConnected);
        rig.Pass(gateway);
        Assert.True(gateway.IsConnected);
        Assert.Equal("c2", rig.Session().ClaimsTokenId);
        Assert.Equal(["login", "update-tokens", "login"], rig.Messages());
    }

    [Fact]
    public void IncompatibleApiStopsTheGateway()
    {
        // With API version 2 the single login leaves the gateway disconnected, and a pass of 3600
        // brings no retry.
        using var rig = Rig(apiVersion: 2);
        var gateway = rig.Gateway();

        rig.Pass(gateway);
        rig.Pass(gateway, 3600);
        Assert.False(gateway.IsConnected);
        Assert.Equal(["login"], rig.Messages());
    }

    [Fact]
    public void LostDriverLinkIsRetriedWithAnIncreasingInterval()
    {
        using var rig = Rig();
        var gateway = rig.Gateway();
        rig.Connect(gateway);

        // DropClient cuts the driver link, and the test waits until Driver.IsLinked is false
        // before passing.
        rig.StandIn.DropClient();
        DriverStandIn.Until(() => !rig.Driver.IsLinked);
        // The relink interval grows while the link is down. That is why, once the link is back and
        // s1 is configured again, the first pass of 1 does not yet connect and the second does.
        rig.Pass(gateway, 1);
        rig.Pass(gateway, 1);
        rig.Driver.Connect();
        rig.Configure("s1");
        rig.Pass(gateway, 1);
        Assert.False(gateway.IsConnected);
        rig.Pass(gateway, 1);
        Assert.True(gateway.IsConnected);
        Assert.Equal(["login", "login"], rig.Messages());
    }

    [Fact]
    public async Task TokenArrivingDuringARequestIsSentAgain()
    {
        using var rig = Rig();
        var gateway = rig.Gateway();

        // HoldAnswers keeps the login answer back, so c2 arrives while the request is still open.
        // Because the login went out with c1, the gateway sends c2 as update-tokens once answers
        // are released.
        rig.StandIn.HoldAnswers();
        rig.Pass(gateway);
        rig.Tokens.ClaimsToken = Claims("c2");
        await rig.StandIn.ReleaseAnswersAsync();
        rig.Connect(gateway);
        Assert.Equal("c2", rig.Session().ClaimsTokenId);
        Assert.Equal(["login", "update-tokens"], rig.Messages());
    }
}
