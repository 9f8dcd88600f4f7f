/*
 * Exercises the UI link as a UI uses it: profiles, credential and SAML logins, gateway prompts and
 * app shortcuts, settings, remembered credentials across restarts, ping handling and the web
 * client's handed-over storage. Every test starts its own AppRun, which runs the program and a
 * controller, and opens UiClient connections through ReadyAsync. Call answers are JSON contracts
 * whose "error" field is null on success. Pushed states are matched in order with
 * WaitForStateAsync. Some tests also read files the program writes in run.Folder, or the
 * controller's request log.
 */
using System.Net.Sockets;
using System.Text.Json;
using Shared.Client.DeviceClaims;
using Shared.Tests.Actions;
using StreamJsonRpc;
using Xunit;

namespace Shared.Tests.App;

/// <summary>
/// The jobs as a UI does them over the UI link, against the program and the controller stand-in.
/// </summary>
[Collection("App")]
public class UiLinkTests
{
    /// <summary>
    /// GetString gives null for a JSON null, so Assert.Null on this means the call succeeded; a
    /// contract without the field makes GetProperty throw.
    /// </summary>
    private static string Error(JsonElement contract) => contract.GetProperty("error").GetString();

    /// <summary>
    /// Needs the profile both selected and present in the profile list.
    /// </summary>
    private static bool HasProfile(JsonElement state, string id) =>
        state.GetProperty("selectedProfile").GetString() == id &&
        state.GetProperty("profiles").EnumerateArray().Any(p => p.GetProperty("id").GetString() == id);

    private static bool Connected(JsonElement state) => state.GetProperty("connectionStatus").GetString() == "connected";

    /// <summary>
    /// Waits for a state with exactly one action, the login prompt, before sending alice's
    /// credentials, then waits for a connected state.
    /// </summary>
    private static async Task LogInAsync(AppRun run, UiClient ui, bool rememberMe = true)
    {
        await ui.CallAsync("setMimeUrl", run.EnrollmentUrl, false);
        await ui.WaitForStateAsync(s => s.GetProperty("actions").GetArrayLength() == 1);
        await ui.CallAsync("loginCredentials", "alice", "alice-pw", rememberMe);
        await ui.WaitForStateAsync(Connected);
    }

    /// <summary>
    /// Returns the first displayMessage action, or null. The nullable wrapper lets callers tell "no
    /// prompt" apart from a default element.
    /// </summary>
    private static JsonElement? Prompt(JsonElement state) => state.GetProperty("actions").EnumerateArray()
        .Where(a => a.GetProperty("type").GetString() == "displayMessage").Select(a => (JsonElement?)a).FirstOrDefault();

    [Fact]
    public async Task StartReadyAddAndRemoveProfile()
    {
        await using var run = await AppRun.StartAsync();
        using var ui = await run.ReadyAsync();
        // A freshly ready program with no profile reports idle.
        await ui.WaitForStateAsync(s => s.GetProperty("connectionStatus").GetString() == "idle");

        Assert.NotNull(Error(await ui.CallAsync("validateUrl", "https://example.invalid/not-enrollment")));
        Assert.Null(Error(await ui.CallAsync("validateUrl", run.EnrollmentUrl)));
        // Here setMimeUrl gets only the URL, and its answer names the new profile's id.
        var added = await ui.CallAsync("setMimeUrl", run.EnrollmentUrl);

        Assert.Null(Error(added));
        var id = added.GetProperty("profile").GetString();
        // Waits until that profile is selected and its single login action is pushed.
        var state = await ui.WaitForStateAsync(s => HasProfile(s, id) && s.GetProperty("actions").GetArrayLength() == 1);
        Assert.Equal("credentialsLoginAction", state.GetProperty("actions")[0].GetProperty("type").GetString());

        Assert.Null(Error(await ui.CallAsync("removeProfile", id)));
        // After removal the state lists no profiles.
        await ui.WaitForStateAsync(s => s.GetProperty("profiles").GetArrayLength() == 0);
    }

    [Theory]
    [InlineData("respondEnterPassword", "no-such-action", "secret")]
    [InlineData("loginMfaCode", "123456")]
    public async Task CallWithNothingToActOnAnswersWithError(string method, params string[] args)
    {
        await using var run = await AppRun.StartAsync();
        using var ui = await run.ReadyAsync();

        // The string array fills the params parameter itself, so each string is sent as its own
        // positional argument.
        var answer = await ui.CallAsync(method, args);

        // The service answers with an error field rather than raising a remote exception.
        Assert.False(string.IsNullOrEmpty(Error(answer)));
        // The answer must not carry a password field back to the UI.
        Assert.False(answer.TryGetProperty("password", out _));
    }

    [Fact]
    public async Task WrongPasswordIsShownAndCleared()
    {
        await using var run = await AppRun.StartAsync();
        using var ui = await run.ReadyAsync();
        await ui.CallAsync("setMimeUrl", run.EnrollmentUrl, false);
        await ui.WaitForStateAsync(s => s.GetProperty("actions").GetArrayLength() == 1);

        var answer = await ui.CallAsync("loginCredentials", "alice", "wrong");
        // Even a refused login must not echo the password in its answer.
        Assert.False(answer.TryGetProperty("password", out _));
        // A state shows the error when its single action's fields hold an errorMessage object.
        static bool ShowsError(JsonElement s) => s.GetProperty("actions").GetArrayLength() == 1 &&
            s.GetProperty("actions")[0].GetProperty("fields").GetProperty("errorMessage").ValueKind == JsonValueKind.Object;
        await ui.WaitForStateAsync(ShowsError);
        await ui.CallAsync("removeLoginError");
        // The second condition needs an error-free single-action state pushed after one that
        // showed the error. The error state from before removeLoginError therefore cannot satisfy
        // the wait on its own.
        await ui.WaitForStateAsync(ShowsError, s => s.GetProperty("actions").GetArrayLength() == 1 && !ShowsError(s));
    }

    [Fact]
    public async Task ConnectsAndAnswersTheGatewaysPromptById()
    {
        // gatewayPushes names what the gateway sends. A display-message here shows up as a
        // displayMessage action in the state.
        await using var run = await AppRun.StartAsync(gatewayPushes: "display-message");
        using var ui = await run.ReadyAsync();
        await ui.CallAsync("setMimeUrl", run.EnrollmentUrl, false);
        await ui.WaitForStateAsync(s => s.GetProperty("actions").GetArrayLength() == 1);

        await ui.CallAsync("loginCredentials", "alice", "alice-pw");
        var state = await ui.WaitForStateAsync(s => s.GetProperty("connectionStatus").GetString() == "connected" && Prompt(s) != null);
        // The prompt is answered by the id taken from the pushed state.
        var id = Prompt(state).Value.GetProperty("id").GetString();

        Assert.Null(Error(await ui.CallAsync("respondMessage", id)));
        await ui.WaitForStateAsync(s => Prompt(s) == null && s.GetProperty("connectionStatus").GetString() == "connected");
        // The prompt is gone after the first answer, so answering the same id again gives an
        // error.
        Assert.NotNull(Error(await ui.CallAsync("respondMessage", id)));
    }

    [Fact]
    public async Task GatewayAppsReachTheUiAsShortcuts()
    {
        // With app-update as well, the gateway also sends apps, which show up under appShortcuts.
        await using var run = await AppRun.StartAsync(gatewayPushes: ["display-message", "app-update"]);
        using var ui = await run.ReadyAsync();
        await ui.CallAsync("setMimeUrl", run.EnrollmentUrl, false);
        await ui.WaitForStateAsync(s => s.GetProperty("actions").GetArrayLength() == 1);

        await ui.CallAsync("loginCredentials", "alice", "alice-pw");
        // Returns the URL of the intranet shortcut, or null when the state has none.
        static string App(JsonElement s) => s.GetProperty("appShortcuts").GetProperty("shortcuts").TryGetProperty("intranet", out var url) ? url.GetString() : null;
        var state = await ui.WaitForStateAsync(s => App(s) != null && Prompt(s) != null);
        Assert.Equal("https://127.0.0.1:1/intranet", App(state));
        // The number of states pushed so far, so the wait below needs at least one state pushed
        // after getEntitlements is called.
        var pushed = ui.Count("sendCurrentState");
        Assert.Null(Error(await ui.CallAsync("getEntitlements")));
        // Needs siteEntitlements to be an array whose first site is site-a, with "alice on site-a"
        // as its first policy name.
        static bool Entitled(JsonElement s) => s.GetProperty("siteEntitlements") is { ValueKind: JsonValueKind.Array } sites &&
            sites[0].GetProperty("siteName").GetString() == "site-a" &&
            sites[0].GetProperty("entitlements")[0].GetProperty("policyNames")[0].GetString() == "alice on site-a";
        // The count check reads the whole log at poll time and holds the wait open until a new
        // state arrives. The state returned is the first one that also has the shortcut and the
        // entitlements.
        await ui.WaitForStateAsync(s => ui.Count("sendCurrentState") > pushed && App(s) != null && Entitled(s));

        // The service echoes appTriggered and appCancelled back to the UI as notifications
        // carrying the app id, as the next two waits check.
        Assert.Null(Error(await ui.CallAsync("appTriggered", "intranet")));
        Assert.Null(Error(await ui.CallAsync("appCancelled", "intranet")));
        await ui.WaitForAsync("appTriggered", id => id.GetString() == "intranet");
        await ui.WaitForAsync("appCancelled", id => id.GetString() == "intranet");
        // No unsupported shortcut is pending, so this call gives an error.
        Assert.NotNull(Error(await ui.CallAsync("respondUnsupportedShortcut", "intranet")));
        // Going back on the prompt removes it while the shortcut stays, which the final two-step
        // wait checks in that order.
        Assert.Null(Error(await ui.CallAsync("triggerUserActionBack", Prompt(state).Value.GetProperty("id").GetString())));
        await ui.WaitForStateAsync(s => App(s) != null && Prompt(s) != null, s => App(s) != null && Prompt(s) == null);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OnlyRememberedCredentialsLogInWhenTheUiIsReadyAfterALogoutAndARestart(bool rememberMe)
    {
        await using var run = await AppRun.StartAsync();
        // The port is kept so the controller can be started again at the address the profile
        // points to.
        var port = run.Controller.Url.Port;
        static JsonElement Fields(JsonElement s) => s.GetProperty("actions")[0].GetProperty("fields");
        // True when any action's fields say stored credentials will be used.
        static bool Stored(JsonElement s) => s.GetProperty("actions").EnumerateArray()
            .Any(a => a.GetProperty("fields").GetProperty("useStoredCredentials").GetBoolean());
        using (var ui = await run.ReadyAsync())
        {
            // Keeping credentials is on before the login, so rememberMe alone decides whether
            // credentials are stored.
            await ui.CallAsync("setKeepCredentials", true);
            await LogInAsync(run, ui, rememberMe);
            await ui.CallAsync("logout");
            // The prompt must follow a connected state, so the login prompt pushed before the
            // login cannot match.
            var prompt = await ui.WaitForStateAsync(Connected, s => !Connected(s) && s.GetProperty("actions").GetArrayLength() == 1);
            Assert.Equal(rememberMe, Stored(prompt));

            // An automatic login that cannot reach the controller keeps the credentials. The controller
            // stops once the session has made its link to it anew after the logout.
            await LoginSession.Until(() => run.Controller.Requests.SkipWhile(r => r != "POST /authentication/logout/")
                .Contains("GET /identity-providers/local"));
            // Stopping only after the controller saw GET /identity-providers/local following the
            // logout POST lets the session remake its link first; SkipWhile drops every request
            // before the logout.
            await run.Controller.StopAsync();
            // With remembered credentials, the automatic login after ready fails against the
            // stopped controller. The prompt then shows an error while still offering the stored
            // credentials.
            await ui.CallAsync("ready", true, null);
            if (rememberMe)
            {
                await ui.WaitForStateAsync(s => Stored(s) && Fields(s).GetProperty("errorMessage").ValueKind == JsonValueKind.Object);
            }
        }

        // After the restart, the automatic login is cancelled before the controller is back.
        await run.RestartAsync();
        using var next = await run.ReadyAsync();
        await next.WaitForStateAsync(s => s.GetProperty("currentCollective").ValueKind == JsonValueKind.String);
        Assert.Null(Error(await next.CallAsync("cancelAutoLogin")));
        // The controller comes back on the old port only after cancelAutoLogin has succeeded.
        await run.Controller.StartAsync(port);

        // A settled prompt has one action, offers stored credentials exactly when they were
        // remembered, and has no login in progress.
        Func<JsonElement, bool> prompted = s => s.GetProperty("actions").GetArrayLength() == 1 && Stored(s) == rememberMe &&
                                                !Fields(s).GetProperty("authenticating").GetBoolean();
        await next.WaitForStateAsync(prompted);
        await next.CallAsync("ready", true, null);
        // The test waits for a connection after ready only when credentials were remembered;
        // otherwise it waits for the prompt alone.
        await next.WaitForStateAsync(rememberMe ? [prompted, Connected] : [prompted]);
    }

    [Fact]
    public async Task IdleNetworkLogsOutPastTheControllersLimit()
    {
        await using var run = await AppRun.StartAsync();
        // Set before the login, so the limit is in place when the session starts; zero minutes
        // means any idle time goes past it.
        run.Controller.Config.NetworkInactivityTimeoutEnabled = true;
        run.Controller.Config.InactivityTimeoutMinutes = 0;
        using var ui = await run.ReadyAsync();

        await LogInAsync(run, ui);

        // The logout reason must follow a connected state and mention idle.
        await ui.WaitForStateAsync(Connected, s => s.GetProperty("actions").EnumerateArray().Any(a =>
            a.GetProperty("fields").GetProperty("logoutErrorMessage").ToString().Contains("idle")));
    }

    [Fact]
    public async Task UserApprovalIsKept()
    {
        await using var run = await AppRun.StartAsync();
        using var ui = await run.ReadyAsync();

        Assert.Null(Error(await ui.CallAsync("verifyUserApproval")));

        // The stored file uses PascalCase names, unlike the camelCase names on the link.
        var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.Folder, "profiles.json"))).RootElement;
        Assert.True(stored.GetProperty("UserApproved").GetBoolean());
    }

    [Fact]
    public async Task SignInLinkGoesOnlyToTheUiThatAskedForIt()
    {
        await using var run = await AppRun.StartAsync();
        // other becomes ready first and never asks for sign-in, so it must not receive the link.
        using var other = await run.ReadyAsync();
        using var ui = await run.ReadyAsync();
        await ui.CallAsync("setMimeUrl", run.SamlEnrollmentUrl, false);
        await ui.WaitForStateAsync(s => s.GetProperty("actions").GetArrayLength() == 1);

        await ui.CallAsync("loginSaml");

        await ui.WaitForAsync("sendSamlLink", url => url.GetString().StartsWith(run.IdentityProvider.Url));
        // Gives a link sent to the wrong UI time to reach other before counting.
        await Task.Delay(200);
        Assert.Equal(0, other.Count("sendSamlLink"));
    }

    [Fact]
    public async Task SettingsArePushedAndStored()
    {
        await using var run = await AppRun.StartAsync();
        using var ui = await run.ReadyAsync();

        await ui.CallAsync("setAutoSaml", true);
        await ui.CallAsync("setKeepCredentials", true);
        await ui.CallAsync("setNoIntroMessage");

        // All three settings must show in one pushed state.
        await ui.WaitForStateAsync(s => s.GetProperty("settings").GetProperty("autoSaml").GetBoolean() &&
                                        s.GetProperty("settings").GetProperty("keepCredentials").GetBoolean() &&
                                        s.GetProperty("settings").GetProperty("noIntroMessage").GetBoolean());
        // Only AutoSaml and KeepCredentials are checked in settings.json.
        var stored = JsonDocument.Parse(File.ReadAllText(Path.Combine(run.Folder, "settings.json"))).RootElement;
        Assert.True(stored.GetProperty("AutoSaml").GetBoolean());
        Assert.True(stored.GetProperty("KeepCredentials").GetBoolean());

        await ui.CallAsync("setMimeUrl", run.EnrollmentUrl, false);
        await ui.WaitForStateAsync(s => s.GetProperty("actions").GetArrayLength() == 1);
        // A UI that connects later still gets webStatusUpdated for the banner it reports.
        using var later = await run.ReadyAsync();
        await later.CallAsync("portalBannerShown");
        await later.WaitForAsync("webStatusUpdated", details => details.GetProperty("portalBannerShown").GetBoolean());
    }

    [Fact]
    public async Task UnansweredPingsRestartTheListener()
    {
        await using var run = await AppRun.StartAsync();
        using var ui = await run.ReadyAsync();
        // A raw TCP peer that sends ready but never answers anything the service asks, ping
        // included.
        using var silent = new TcpClient();
        await silent.ConnectAsync("127.0.0.1", run.UiPort);
        var link = silent.GetStream();
        // One newline-terminated JSON-RPC request; the u8 literal gives its UTF-8 bytes.
        await link.WriteAsync("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ready\",\"params\":[true,null]}\n"u8.ToArray());
        // Reading one byte waits until the service has started writing to this connection.
        await link.ReadExactlyAsync(new byte[1]);

        // The listener restart must finish within 20 seconds.
        await run.App.RestartServiceListenerIfNeededAsync().WaitAsync(TimeSpan.FromSeconds(20));

        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Reads until the stream ends, which means the service closed the silent connection. If
        // that takes over 20 seconds, the token cancels the read and the test fails.
        while (await link.ReadAsync(new byte[4096], deadline.Token) > 0)
        {
        }
        using var next = await run.ReadyAsync();
        // Any pushed state shows that the restarted listener serves a new UI.
        await next.WaitForStateAsync(_ => true);
    }

    [Theory]
    [InlineData("removeProfile", "x")]
    public async Task WebClientIsRefusedDesktopOnlyCalls(string method, params object[] args)
    {
        await using var run = await AppRun.StartAsync(ClientType.Web);
        using var ui = await run.ReadyAsync();

        // A refused call surfaces as a RemoteInvocationException, not as an error field in the
        // answer.
        var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() => ui.CallAsync(method, args));

        Assert.Equal(-10, refused.ErrorCode);
        Assert.Equal("Not allowed", refused.Message);
    }

    [Fact]
    public async Task WebClientKeepsTheSecureStorageBlob()
    {
        // The callback writes settings.json with the enrollment URL as a default profile, so the
        // program starts with that profile.
        await using var run = await AppRun.StartAsync(ClientType.Web, r => File.WriteAllText(Path.Combine(r.Folder, "settings.json"),
            JsonSerializer.Serialize(new { DefaultProfiles = new[] { r.EnrollmentUrl } })));
        // The string handed to ReadyAsync is the secure storage content, here with a single cookie
        // entry.
        using var ui = await run.ReadyAsync("""{"cookie/kept":"value"}""");
        // The handed-over storage reloads the profiles: the login waits for the reloaded one.
        static string Switch(JsonElement s) => s.GetProperty("settings").GetProperty("lastProfileSwitch").GetProperty("switchingStatus").GetString();
        // lastProfileSwitch goes from switching to done, reaching a state with one action, the
        // login prompt.
        await ui.WaitForStateAsync(s => Switch(s) == "switching", s => Switch(s) == "done" && s.GetProperty("actions").GetArrayLength() == 1);

        await ui.CallAsync("setKeepCredentials", true);
        await ui.CallAsync("loginCredentials", "alice", "alice-pw", true);

        // The blob pushed back must hold the client-certificate and credentials entries, along
        // with the cookie that was handed over.
        var blob = await ui.WaitForAsync("sendStoredSettings", b => b.GetString().Contains("client-certificate/") && b.GetString().Contains("credentials/"));
        Assert.Contains("cookie/kept", blob.GetString());
        // A web client keeps its secure storage in the blob, not in a file in the data folder.
        Assert.False(File.Exists(Path.Combine(run.Folder, "secure-storage.json")));

        // After a restart, the credentials kept in the blob log in once, through the reloaded profile's session.
        await run.RestartAsync();
        // Counting from here makes the assertion see only requests made after the restart.
        var before = run.Controller.Requests.Count;
        using var next = await run.ReadyAsync(blob.GetString());
        await next.WaitForStateAsync(s => Switch(s) == "switching", Connected);
        // Exactly one POST /authentication/ after the restart means the kept credentials logged in
        // once.
        Assert.Single(run.Controller.Requests.Skip(before), r => r == "POST /authentication/");
    }
}
