// Runs the stand-in hosts that the client talks to, each on 127.0.0.1: the controller, the identity
// provider behind its SAML and OIDC sign-in, the VPN driver, the gateways of the proxy mode (at the
// addresses of controller.json).
// Options: --controller-port N (0 picks a free port), --controller-config PATH, --idp-port N,
// --idp-user NAME (the user the identity provider signs in), --driver-port N,
// --gateway-push LIST (what the gateways push after a login, e.g. display-message,send-logs,app-update,reason,gateway-config-relay),
// --gateway-apps LIST (the apps that app-update publishes, e.g. wiki=https://127.0.0.1:8080/wiki),
// --certificate-folder PATH (where each user's certificate is written at start, as USERNAME.p12).
using Hosts.Controller;
using Hosts.Driver;
using Hosts.Gateway;
using Hosts.IdentityProvider;
using System.Runtime.InteropServices;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

var config = ControllerConfig.Load(options.GetValueOrDefault("controller-config", Path.Combine(AppContext.BaseDirectory, "Controller", "controller.json")));
using var identityProvider = new IdentityProviderHost(options.GetValueOrDefault("idp-user", "alice"), int.Parse(options.GetValueOrDefault("idp-port", "8444")));
identityProvider.Start();
Console.WriteLine($"Identity provider: {identityProvider.Url}");
await using var controller = new ControllerHost(config) { IdentityProvider = identityProvider };
await controller.StartAsync(int.Parse(options.GetValueOrDefault("controller-port", "8443")));
Console.WriteLine($"Controller: {controller.Url} (CA fingerprint {controller.CaFingerprint})");
if (options.TryGetValue("certificate-folder", out var certificateFolder))
{
    Directory.CreateDirectory(certificateFolder);
    config.Users.ForEach(user => controller.WriteUserCertificate(user.Username, Path.Combine(certificateFolder, $"{user.Username}.p12"), config.CertificatePin));
    Console.WriteLine($"User certificates: {Path.GetFullPath(certificateFolder)}/<username>.p12");
}
foreach (var provider in config.IdentityProviders)
{
    Console.WriteLine($"Enrollment URL ({provider.Name}): {controller.EnrollmentUrl(provider.Name)}");
}

var gateway = new GatewayOptions
{
    ReadToken = IssuedTokens.Reader(controller.CaPem),
    PushAfterLogin = options.GetValueOrDefault("gateway-push", "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
    Apps = options.GetValueOrDefault("gateway-apps", "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(app => app.Split('=', 2)).ToDictionary(app => app[0], app => app[1]),
    RemedyProviderId = config.IdentityProviders[0].Id.ToString(),
    RelayedGateways = config.Sites.ToDictionary(site => site.Name, site => site.RelayedGateways ?? site.Gateways)
};
using var driver = new VpnDriverStandIn(new VpnDriverOptions { Port = int.Parse(options.GetValueOrDefault("driver-port", "9200")), Gateway = gateway });
driver.Start();
Console.WriteLine($"VPN driver: 127.0.0.1:{driver.Port}");
ProxyGateway.StartForSites(config.Sites, controller.Ca, gateway);

var stop = new TaskCompletionSource();
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stop.Task;

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stop.TrySetResult();
}
