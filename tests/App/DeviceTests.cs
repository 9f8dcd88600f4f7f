using System.Text.Json;
using Hosts.Controller;
using Shared.Tests.Controller;
using Xunit;

namespace Shared.Tests.App;

/// <summary>
/// The device the program reports to the controller, as a UI sees it over the UI link.
/// </summary>
[Collection("App")]
public class DeviceTests
{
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
        await ui.CallAsync("loginMfaCode", ControllerHost.Totp(ControllerFixture.BobSecret, DateTime.UtcNow));
        await ui.WaitForStateAsync(onBoarding, Connected);
        await ui.CallAsync("logout");
        await ui.WaitForStateAsync(onBoarding, Connected, login);

        await ui.CallAsync("loginCredentials", "bob", "bob-pw");
        // Without the code, only the device remembered from the first login connects.
        await ui.WaitForStateAsync(onBoarding, Connected, login, Connected);
    }
}
