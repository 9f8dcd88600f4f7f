/*
 * Drives the program through a UI client over the UI link against the test controller, and checks
 * which login steps a device is asked for. Each test starts an AppRun, opens a UiClient, points it
 * at an enrollment URL, then calls login methods and waits for pushed states. A UiClient keeps
 * every state pushed since it connected. So each wait lists the whole expected series of states,
 * and its last condition can only match a state pushed after the step just taken.
 */
using System.Text.Json;
using Hosts.Controller;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Tests.Actions;
using Shared.Tests.Controller;
using Xunit;

namespace Shared.Tests.App;

/// <summary>
/// The device the program reports to the controller, as a UI sees it over the UI link.
/// </summary>
[Collection("App")]
public class DeviceTests
{
    /// <summary>
    /// True when the state's actions array holds an action of the given type; a state without an
    /// actions field makes GetProperty throw.
    /// </summary>
    private static bool Asks(JsonElement state, string type) =>
        state.GetProperty("actions").EnumerateArray().Any(a => a.GetProperty("type").GetString() == type);

    private static bool Connected(JsonElement state) => state.GetProperty("connectionStatus").GetString() == "connected";

    [Fact]
    public async Task OnBoardingCodeIsAskedOnceOnThisDevice()
    {
        await using var run = await AppRun.StartAsync();
        using var ui = await run.ReadyAsync();
        await ui.CallAsync("setMimeUrl", run.EnrollmentUrl, false);
        await ui.WaitForStateAsync(s => Asks(s, "credentialsLoginAction"));

        Func<JsonElement, bool> onBoarding = s => Asks(s, "onBoardingOtpAction"), login = s => Asks(s, "credentialsLoginAction");
        await ui.CallAsync("loginCredentials", "bob", "bob-pw");
        await ui.WaitForStateAsync(onBoarding);
        // Cancelling the code goes back to the login.
        await ui.CallAsync("cancelLogin");
        // Listing onBoarding first makes the wait skip the login prompt pushed before the first
        // login. It can then match only a prompt pushed after the code was asked for.
        await ui.WaitForStateAsync(onBoarding, login);
        await ui.CallAsync("loginCredentials", "bob", "bob-pw");
        // Logging in again still asks for the code, since the first request was cancelled before
        // any code was entered.
        await ui.WaitForStateAsync(onBoarding, login, onBoarding);
        // The code is a TOTP computed for the current time from the same secret the controller
        // holds for bob.
        await ui.CallAsync("loginMfaCode", ControllerHost.Totp(ControllerFixture.BobSecret, DateTime.UtcNow));
        await ui.WaitForStateAsync(onBoarding, Connected);
        await ui.CallAsync("logout");
        await ui.WaitForStateAsync(onBoarding, Connected, login);

        // This fourth login sends no code. The wait ends at a connected state pushed after the
        // login prompt that followed the logout.
        await ui.CallAsync("loginCredentials", "bob", "bob-pw");
        // Without the code, only the device remembered from the first login connects.
        await ui.WaitForStateAsync(onBoarding, Connected, login, Connected);
    }

    [Fact]
    public async Task CertificateLoginWithTheOnBoardingCodeRenewsWithTheCertificate()
    {
        // The callback gets the run, so WithCertificates can add the certificate provider and
        // write bob's certificate file; "certificate" in EnrollmentUrl then selects that provider
        // by name.
        await using var run = await AppRun.StartAsync(ClientType.Desktop, r => WithCertificates(r, "bob"), "token-renewal-notification");
        using var ui = await run.ReadyAsync();
        await ui.CallAsync("setMimeUrl", run.Controller.EnrollmentUrl("certificate"), false);
        await ui.WaitForStateAsync(s => Asks(s, "certificateLoginAction"));

        await ui.CallAsync("loginCertificate", "bob");
        await ui.WaitForStateAsync(s => Asks(s, "onBoardingOtpAction"));
        await ui.CallAsync("loginMfaCode", ControllerHost.Totp(ControllerFixture.BobSecret, DateTime.UtcNow));
        // Entering the code leads to a renewCertificate action, answered below with
        // "token-renewal".
        await ui.WaitForStateAsync(s => Asks(s, "renewCertificate"));
        // The wait after this counts GET /authorization/ requests on the controller until there
        // are two: one from the login and one from this renewal.
        await ui.CallAsync("respondRenewCertificate", "token-renewal");
        // Signed with bob's certificate and sent with the cookie of his code, the renewal gets new tokens without the code.
        await LoginSession.Until(() => run.Controller.Requests.Count(r => r == "GET /authorization/") == 2);
    }

    [Fact]
    public async Task ALaterCertificateSessionAnswersRemediesWithItsOwnCertificate()
    {
        await using var run = await AppRun.StartAsync(ClientType.Desktop, r =>
        {
            // frank gets site-a, so a second user has both a site and a certificate file.
            r.Controller.Config.Users.Add(new() { Username = "frank", Sites = { "site-a" } });
            WithCertificates(r, "alice", "frank");
        }, "password-authentication");
        using var ui = await run.ReadyAsync();
        await ui.CallAsync("setMimeUrl", run.Controller.EnrollmentUrl("certificate"), false);
        // remedy is a connected state that still asks for the password of the certificate session.
        Func<JsonElement, bool> login = s => Asks(s, "certificateLoginAction"), remedy = s => Connected(s) && Asks(s, "enterPasswordCertificate");
        await ui.WaitForStateAsync(login);
        await ui.CallAsync("loginCertificate", "alice");
        await ui.WaitForStateAsync(login, remedy);
        await ui.CallAsync("logout");
        await ui.WaitForStateAsync(login, remedy, login);

        await ui.CallAsync("loginCertificate", "frank");
        // The fourth condition matches only a remedy pushed after the second login prompt, so the
        // state returned is frank's and not alice's.
        var state = await ui.WaitForStateAsync(login, remedy, login, remedy);
        // The answer carries the id of the enterPasswordCertificate action taken from frank's
        // state.
        await ui.CallAsync("respondEnterPasswordCertificate", state.GetProperty("actions").EnumerateArray()
            .First(a => a.GetProperty("type").GetString() == "enterPasswordCertificate").GetProperty("id").GetString());
        // The last condition needs a connected state without the password action, pushed after
        // frank's remedy.
        await ui.WaitForStateAsync(login, remedy, login, remedy, s => Connected(s) && !Asks(s, "enterPasswordCertificate"));
    }

    /// <summary>The controller's certificate login, with a certificate without PIN for each user in the program's data folder.</summary>
    private static void WithCertificates(AppRun run, params string[] users)
    {
        // Named "certificate" to match the EnrollmentUrl("certificate") calls above, with a new Id
        // on each call.
        run.Controller.Config.IdentityProviders.Add(new ProviderNameObject { Id = Guid.NewGuid(), Name = "certificate", Type = "Certificate" });
        foreach (var user in users)
        {
            // Each file is named after its user, matching the names the tests pass to
            // loginCertificate.
            run.Controller.WriteUserCertificate(user, Path.Combine(run.Folder, $"{user}.p12"), null);
        }
    }
}
