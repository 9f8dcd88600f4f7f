/*
 * Tests the status provider over SessionFixture: user settings in service mode, and suspend,
 * resume and logout of a connected session. It also covers a collective's profile configuration,
 * applied through its pending action and later released, and the log package.
 */
using System.IO.Compression;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Xunit;

namespace Shared.Tests.Sessions;

public class StatusProviderTests
{
    [Fact]
    public async Task UserSettingsAreNotPersistedByTheService()
    {
        // Passing true runs the client as the service.
        await using var fixture = await SessionFixture.StartAsync(true);
        var pushes = 0;
        fixture.StatusProvider.OnSendCurrentState += () => pushes++;

        fixture.StatusProvider.SetAutoStart(true);
        fixture.StatusProvider.SetAutoSaml(true);
        fixture.StatusProvider.SetKeepCredentials(true);
        fixture.StatusProvider.SetPinCaching(true);
        fixture.StatusProvider.SetNoIntroMessage(true);

        // A fresh, non-service settings manager reads what was written to the folder, and every
        // setting must still be false there.
        var stored = new JsonSettingsManager(fixture.Folder, false, false);
        Assert.All(new[] { stored.AutoStart, stored.AutoSaml, stored.KeepCredentials, stored.PinCaching, stored.NoIntroMessage },
            Assert.False);
        // The change is kept in memory only, and no state is pushed to listeners.
        Assert.True(fixture.StatusProvider.AppSettings.KeepCredentials);
        Assert.Equal(0, pushes);
    }

    [Fact]
    public async Task SuspendResumeAndLogout()
    {
        await using var fixture = await SessionFixture.StartAsync();
        await fixture.AddProfileAsync(fixture.Controller.EnrollmentUrl("local"));
        await fixture.LoginAsync();
        await fixture.UntilAsync(() => fixture.StatusProvider.ConnectionStatus.IsConnected());

        // Suspending disconnects at once; after Resume the session connects again without a new
        // login.
        await fixture.StatusProvider.SuspendAsync();
        Assert.True(fixture.StatusProvider.Suspended);
        Assert.True(fixture.StatusProvider.ConnectionStatus.IsDisconnected());
        fixture.StatusProvider.Resume();
        Assert.False(fixture.StatusProvider.Suspended);
        await fixture.UntilAsync(() => fixture.StatusProvider.ConnectionStatus.IsConnected());

        bool? clearedCredentials = null;
        fixture.StatusProvider.OnLogout += (clear, _) => clearedCredentials = clear;
        // Logout(true) clears the credentials, so the next connection waits for a new credentials
        // login; the controller must also have seen the logout POST.
        fixture.StatusProvider.Logout(true);
        Assert.True(clearedCredentials);
        await fixture.UntilAsync(() => fixture.PendingAction<CredentialsLoginAction>() != null);
        Assert.Equal(ConnectionStatus.Idle, fixture.StatusProvider.ConnectionStatus);
        Assert.Contains(fixture.Controller.Requests, r => r.StartsWith("POST /authentication/logout"));
    }

    [Fact]
    public async Task CollectiveConfigurationIsAppliedWhenItsActionIsActivated()
    {
        await using var fixture = await SessionFixture.StartAsync();
        var own = await fixture.AddProfileAsync(fixture.Controller.EnrollmentUrl("local"));
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic != null);

        // Passed false, the configuration is not applied yet. It becomes a
        // ProfileConfigurationUpdateAction, and the profile list stays unchanged until that action
        // is activated.
        await fixture.StatusProvider.NotifyOnProfileConfigurationsUpdatedAsync(new ProfileSettingsContract
        {
            ControlledByAdmin = true,
            Profiles =
            {
                new ProfileContract { Url = fixture.Controller.EnrollmentUrl("local"), Name = "office" },
                new ProfileContract { Url = fixture.Controller.EnrollmentUrl("other") },
            }
        }, new ConfiguringCollectiveIdentifier(fixture.Controller.CaFingerprint), false);
        await fixture.TickAsync();
        // One tick is needed before the action is listed.
        var action = fixture.PendingAction<ProfileConfigurationUpdateAction>();
        Assert.NotNull(action);
        Assert.Equal(own.Name, Assert.Single(fixture.SetupLogic.ListProfiles()).Name);

        fixture.StatusProvider.ActionCenter.ActivateAction(action.Id);
        await fixture.UntilAsync(() => fixture.SetupLogic.ListProfiles().Count == 2);
        var profiles = fixture.SetupLogic.ListProfiles();
        // The unnamed profile takes its name from host and provider. The user's own profile, at
        // the same URL as office, is reused under that name rather than added again.
        Assert.Equal(["127.0.0.1-other", "office"], profiles.Select(p => p.Name).Order());
        Assert.Contains(profiles, p => p.ExtractedId == own.ExtractedId);
        Assert.Null(fixture.PendingAction<ProfileConfigurationUpdateAction>());
        // Activating the action also starts a session for the new profile.
        await fixture.UntilAsync(() => fixture.Sessions.SessionLogics.Count == 2);

        // When the collective gives up control, its profiles become the user's own.
        await fixture.StatusProvider.NotifyOnProfileConfigurationsUpdatedAsync(new ProfileSettingsContract(),
            new ConfiguringCollectiveIdentifier(fixture.Controller.CaFingerprint), false);
        // An empty contract from the same collective is the release, so the collective is cleared
        // from the settings and from every profile.
        Assert.Empty(fixture.Settings.ProfilesControlledByAdminCollectives);
        Assert.All(fixture.SetupLogic.ListProfiles(), p => Assert.Null(p.ConfiguringCollective));
    }

    [Fact]
    public async Task SaveLogsReturnsThePackageWithTheSessionInfo()
    {
        await using var fixture = await SessionFixture.StartAsync();
        var profile = await fixture.AddProfileAsync(fixture.Controller.EnrollmentUrl("local"));
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic != null);

        // SaveLogs writes a zip under the data folder holding one text file per session, named by
        // profile id, plus the app shortcuts.
        var package = fixture.StatusProvider.SaveLogs();

        Assert.StartsWith(fixture.Folder, package);
        using var zip = ZipFile.OpenRead(package);
        Assert.Contains(zip.Entries, e => e.Name == $"session-{profile.ExtractedId}.txt");
        Assert.Contains(zip.Entries, e => e.Name == "app-shortcuts.json");
    }
}
