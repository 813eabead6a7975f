/*
 * Checks token parsing and renewal bookkeeping. Text builds unsigned token strings of a header, a
 * payload and an empty signature, which ClaimsToken and EntitlementToken parse. Malformed input of
 * any kind must come out as FormatException, and TokenProvider must expire only the token whose id
 * it is asked about.
 */
using System.Buffers.Text;
using System.Text;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Utility.Json;
using Xunit;

namespace Shared.Client.Logic.Tests;

public class TokenTests
{
    private static string B64(string s) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// Example: Text("e1", 1) gives the base64url of {"alg":"none"}, a dot, the base64url of
    /// {"jti":"e1","exp":1,"sub":"u"} and a trailing dot; a site adds a "site" member.
    /// </summary>
    private static string Text(string id, long exp, string site = null) =>
        $"{B64("{\"alg\":\"none\"}")}.{B64($"{{\"jti\":\"{id}\",\"exp\":{exp},\"sub\":\"u\"" + (site == null ? "}" : $",\"site\":\"{site}\"}}"))}.";

    [Theory]
    [InlineData("no-dots")]
    [InlineData("a.%%%.c")]
    [InlineData("a.bm90IGpzb24.c")] // "not json"
    [InlineData("a.eyJleHAiOjF9.c")] // {"exp":1}: no id
    public void BadTokenTextIsFormatException(string text)
    {
        Assert.Throws<FormatException>(() => new ClaimsToken(text));
    }

    [Fact]
    public void SerializerTurnsBadJsonIntoFormatException()
    {
        Assert.Throws<FormatException>(() => Serializer.ToObject<Dictionary<string, int>>("{\"a\": "));
    }

    [Fact]
    public void EntitlementTokenWithoutSiteIsFormatException()
    {
        Assert.Throws<FormatException>(() => new EntitlementToken(Text("e1", 1)));
    }

    [Fact]
    public void RenewalRequestsAnswerTrueOnlyForTheCurrentIds()
    {
        var provider = new TokenProvider
        {
            ClaimsToken = new ClaimsToken(Text("c1", 2_000_000_000)),
            AuthorizationData = new AuthorizationData { Tokens = [new EntitlementToken(Text("e1", 2_000_000_000, "a"))] }
        };

        // Ids that are not current, including an entitlement id passed to the claims call, change
        // nothing and return false.
        Assert.False(provider.RefreshClaimsToken("old"));
        Assert.False(provider.RefreshClaimsToken("e1"));
        Assert.False(provider.UpdateTokenId("old"));
        Assert.Equal((TokenValidity.Valid, TokenValidity.Valid), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));

        Assert.True(provider.UpdateTokenId("e1"));
        Assert.Equal((TokenValidity.Valid, TokenValidity.Expired), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));
        Assert.True(provider.RefreshClaimsToken("c1"));
        Assert.Equal(TokenValidity.Expired, provider.ClaimsTokenValidity);
    }
}
