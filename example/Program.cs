// The caller's part, as a client app plays it: start the stand-ins, create the library's objects,
// add and select a profile, sign in as the user would, wait until connected, then log out.
using System.Text;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Cryptography;
using Stubs.Controller;
using Stubs.VpnDriver;

await using var controller = new ControllerServer(new ControllerSettings
{
    Users = [new() { Name = "alice", Password = "secret", Sites = ["site-a"] }],
    Gateways = [new() { Site = "site-a", Id = "gw-1", Address = "gw-1.site-a.test", Protocol = "udp", Weight = 1 }],
});
await controller.StartAsync();
// The driver gets the controller's token key, and it is started before the sessions are created,
// because each session is built with its port.
using var driver = new VpnDriverStandIn(new VpnDriverStandInSettings { TokenKey = controller.Tokens.Key });
driver.Start();

// A fresh folder for each run, so no storage.key or storage.dat from an earlier run is reused; it
// is deleted at the end.
var folder = Path.Combine(Path.GetTempPath(), "client-example-" + Guid.NewGuid().ToString("N"));
var storage = new SecureStorage(folder);
var settings = new SettingsManager(storage);
var appSettings = new AppSettings();
var deviceClaims = new DeviceClaimsHandler();
var sessions = new SessionCollection(profile => new SessionLogic(profile, settings, storage, appSettings, deviceClaims, "127.0.0.1", driver.Port));
var setup = new SetupLogic(settings, sessions);
var status = new StatusProvider(setup, new LogPackageHandler(), settings, storage, deviceClaims, appSettings, sessions)
{
    SessionCollectionLogic = new SessionCollectionLogic(sessions),
};

var profile = setup.AddProfile("Stand-in", controller.Url, controller.CaFingerprint, "local");
status.SwitchProfile(profile.Id);

// Polls every 100 ms for up to 30 seconds.
var deadline = DateTime.UtcNow.AddSeconds(30);
while (status.ConnectionStatus != ConnectionStatus.Connected && DateTime.UtcNow < deadline)
{
    // Only a credentials login that is not already authenticating is answered, so a submit in
    // progress is not sent twice; on a retry the earlier error is printed.
    if (status.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault() is { Authenticating: false } login)
    {
        Console.WriteLine(login.ErrorMessage?.Message ?? "Signing in as alice");
        login.Username = "alice";
        login.Password = new SecureBytes(Encoding.UTF8.GetBytes("secret"));
        login.Submit();
    }

    await Task.Delay(100);
}

Console.WriteLine($"Profile '{profile.Name}' at {profile.ControllerUrl}: {status.ConnectionStatus}, sites {string.Join(", ", driver.SiteIds)}");
// Read before logout, which changes the status; the exit code is 0 when connected and 1 otherwise.
var connected = status.ConnectionStatus == ConnectionStatus.Connected;
status.Logout(false);
Console.WriteLine($"After logout: {status.ConnectionStatus}");
Directory.Delete(folder, true);
return connected ? 0 : 1;
