using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Client.Logic.Tests;

public class TokenTests
{
    private static string B64(string s) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(s));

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

        Assert.False(provider.RefreshClaimsToken("old"));
        Assert.False(provider.RefreshClaimsToken("e1"));
        Assert.False(provider.UpdateTokenId("old"));
        Assert.Equal((TokenValidity.Valid, TokenValidity.Valid), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));

        Assert.True(provider.UpdateTokenId("e1"));
        Assert.Equal((TokenValidity.Valid, TokenValidity.Expired), (provider.ClaimsTokenValidity, provider.EntitlementTokensValidity));
        Assert.True(provider.RefreshClaimsToken("c1"));
        Assert.Equal(TokenValidity.Expired, provider.ClaimsTokenValidity);
    }

    private static SecureCertificate Cert(string issuer)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={issuer}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new SecureCertificate(request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)), SecureCertificatePurpose.CertificateStore);
    }

    [Fact]
    public void CertificatesAreOrderedByTheControllersPriorities()
    {
        var (a, b, c) = (Cert("A"), Cert("B"), Cert("C"));
        var priorities = new List<CertificatePrioritiesContract> { new() { Issuer = "C", Priority = 1 }, new() { Issuer = "CN=B", Priority = 2 } };

        Assert.Equal(new[] { c, b, a }, new[] { a, b, c }.SortCertificates(priorities));
        Assert.Equal(new[] { a, b, c }, new[] { a, b, c }.SortCertificates(null));
        Assert.Same(c, new[] { a, b, c }.GetFirstPrioritizedCertificate(priorities));
        Assert.Null(new[] { a }.GetFirstPrioritizedCertificate(priorities));
    }
}
