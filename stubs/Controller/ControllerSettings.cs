// Stands in for the controller's configuration: its users, identity providers, limits and the
// message of the day. Tests and the example build it in code.
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Stubs.Controller;

public class ControllerSettings
{
    /// <summary>HTTPS port on 127.0.0.1; 0 takes a free one.</summary>
    public int Port { get; set; }

    public List<ControllerUser> Users { get; set; } = [];

    /// <summary>The user with this name; null when there is none.</summary>
    public ControllerUser FindUser(string name) => Users.FirstOrDefault(user => user.Name == name);

    /// <summary>The CAs whose certificates (smart cards) may sign in with a certificate provider.</summary>
    public List<X509Certificate2> CardIssuers { get; set; } = [];

    /// <summary>The identity providers; the sign-in check is chosen by their Type.</summary>
    public List<ProviderNameObject> Providers { get; set; } = [new() { Id = Guid.NewGuid(), Name = "local", Type = "credentials" }];

    public string MessageOfTheDay { get; set; }

    /// <summary>The user the identity providers (SAML, OIDC) sign in; null refuses every sign-in there.</summary>
    public string SignInUser { get; set; }

    /// <summary>Keep-me-signed-in decided by the administrator; null leaves it to the user.</summary>
    public Toggle? KeepMeSignedIn { get; set; }

    public string HelpUrl { get; set; }

    /// <summary>The sites' gateways; a user gets those of the sites entitled.</summary>
    public List<GatewayContract> Gateways { get; set; } = [];

    /// <summary>Users that may hold entitlements at once; 0 is no limit.</summary>
    public int MaxConcurrentUsers { get; set; }

    /// <summary>The client API versions accepted (header Api-Version); others get 406.</summary>
    public int MinApiVersion { get; set; } = 1;
    public int MaxApiVersion { get; set; } = 1;

    /// <summary>Announce the next CA in the CA answer (a CA change under way).</summary>
    public bool AnnounceNextCa { get; set; }

    public int TokenLifetimeSeconds { get; set; } = 3600;

    /// <summary>Answer every API call with 500 (a broken controller).</summary>
    public bool InternalError { get; set; }
}
