/*
 * Sets up a ControllerHost with known users, a credentials provider, one site with one gateway,
 * on-demand device claims and two device scripts. xUnit's IAsyncLifetime starts and stops it once
 * per test class. ClientStack builds the client objects the program uses for one controller, all
 * sharing one JsonSecureStorage in a fresh temporary folder. Tests that each make their own stack
 * therefore share no stored state.
 */
using System.Diagnostics;
using Hosts.Controller;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.DeviceClaims;
using Xunit;

namespace Shared.Tests.Controller;

/// <summary>
/// The controller stand-in on a free port, with alice (password only), bob (on-boarding OTP) and
/// carol (no sites), one site and one device script.
/// </summary>
public sealed class ControllerFixture : IAsyncLifetime
{
    /// <summary>
    /// Tests also use it to compute the current TOTP code for bob.
    /// </summary>
    public const string BobSecret = "JBFHX9CSUMMI2IFV";

    /// <summary>
    /// alice's DistinguishedName becomes her VPN certificate subject, and carol has no sites. The
    /// fileExists claim names this test assembly, a file that exists. forged's content is checked
    /// against a different checksum in ControllerLoginTests.
    /// </summary>
    public ControllerHost Host { get; } = new(new ControllerConfig
    {
        Users =
        {
            new() { Username = "alice", Password = "alice-pw", DistinguishedName = "CN=alice,O=Test", Sites = { "site-a" } },
            new() { Username = "bob", Password = "bob-pw", OtpSecret = BobSecret, Sites = { "site-a" } },
            new() { Username = "carol", Password = "carol-pw" },
        },
        IdentityProviders = { new ProviderNameObject { Id = Guid.NewGuid(), Name = "local", Type = "Credentials" } },
        Sites = { new ControllerConfig.Site { Id = "s1", Name = "site-a", Gateways = { new GatewayInfo { Name = "gw-1", Host = "127.0.0.1:1" } } } },
        OnDemandClaims =
        {
            new OnDemandClaimContract { Command = "fileExists", Name = "fixtureFile", Args = { typeof(ControllerFixture).Assembly.Location } },
            new OnDemandClaimContract { Command = "runScript", Name = "scriptResult", Args = { "check" } },
        },
        DeviceScripts =
        {
            new ControllerConfig.Script { Name = "check", Filename = "check.sh", Content = "echo ok" },
            new ControllerConfig.Script { Name = "forged", Filename = "forged.sh", Content = "echo forged" },
        },
    });

    public ControllerUrl Url => new(Host.Url, null);

    /// <summary>
    /// The host starts before the first test of the class and is disposed after the last.
    /// </summary>
    public Task InitializeAsync() => Host.StartAsync();

    public Task DisposeAsync() => Host.DisposeAsync().AsTask();

    /// <summary>The client's stack for one controller, as the program joins it.</summary>
    public ClientStack CreateClient() => new();
}

public sealed class ClientStack : IDisposable
{
    /// <summary>
    /// Each stack gets its own folder, which Dispose deletes with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("controller-test").FullName;

    public ClientStack()
    {
        // Tokens is set by its initializer before the constructor body runs, so it is ready to be
        // passed here.
        Storage = new JsonSecureStorage(_folder);
        CertificateProvider = new CertificateProvider(Storage, Tokens);
        // Built in dependency order: storage, certificate provider, the API that uses both, then
        // the login API on top of it.
        Api = new ControllerApi(Storage, new NullSystemInformationProvider(), CertificateProvider, Tokens, null,
            new DeviceClaimsHandler(new NullSystemInformationProvider(), new DefaultOnDemandClaimProvider(),
                new DeviceScriptHandler(new JsonSettingsManager(_folder), new() { new ShellScript() })),
            new OverrideSrcIpProvider(), 5);
        LoginApi = new ControllerLoginApi(Api, CertificateProvider, Storage, Tokens, false);
    }

    public JsonSecureStorage Storage { get; }
    public TokenProvider Tokens { get; } = new();
    public CertificateProvider CertificateProvider { get; }
    public ControllerApi Api { get; }
    public ControllerLoginApi LoginApi { get; }

    public string Folder => _folder;

    private class ShellScript() : ScriptExtensionHandler(".sh")
    {
        /// <summary>
        /// Runs .sh device scripts through /bin/sh with the file path followed by the arguments.
        /// </summary>
        public override ProcessStartInfo CreateProcessInfo(string filePath, string args) => new("/bin/sh", $"{filePath} {args}");
    }

    public void Dispose()
    {
        // The login API is disposed before its folder is deleted.
        LoginApi.Dispose();
        Directory.Delete(_folder, true);
    }
}
