/*
 * Runs profile selection end to end over SessionFixture. The first test adds two profiles,
 * switches between them, reloads, removes one, restarts the client on the same folder and clears
 * the rest. After each step it checks the current session, the stored selection and the session
 * count. The second test puts a user's profile under an admin-controlled collective as the
 * weight-0 fallback of a group whose weight-5 primary controller is stopped, then follows the
 * group from primary to fallback.
 */
using Hosts.Controller;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Xunit;

namespace Shared.Tests.Sessions;

public class ProfileSelectionTests
{
    [Fact]
    public async Task SwitchAndRemoveProfiles()
    {
        await using var fixture = await SessionFixture.StartAsync();
        var first = await fixture.AddProfileAsync(fixture.Controller.EnrollmentUrl("local"));
        var second = await fixture.AddProfileAsync(fixture.Controller.EnrollmentUrl("other"));
        // The most recently added profile becomes the current one.
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic?.Profile.ExtractedId == second.ExtractedId);

        fixture.StatusProvider.SwitchProfile(first.ExtractedId);
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic?.Profile.ExtractedId == first.ExtractedId);
        // The switch is persisted in the settings and the last switch is marked Done, while both
        // profiles keep their sessions.
        Assert.Equal(first.ExtractedId, fixture.Settings.Profile);
        Assert.Equal(ProfileSwitching.Done, fixture.StatusProvider.AppSettings.LastProfileSwitch.SwitchingStatus);
        Assert.Equal(2, fixture.Sessions.SessionLogics.Count);

        // Reloading the profiles selects the selected one again, and only that.
        fixture.StatusProvider.ReloadWebProfiles();
        await fixture.TickAsync();
        Assert.Equal(first.ExtractedId, fixture.Sessions.CurrentSessionLogic?.Profile.ExtractedId);
        Assert.Equal(first.ExtractedId, fixture.Settings.Profile);

        // The removal is not awaited: it completes while UntilAsync ticks the logic, and the
        // selection then moves to the remaining profile.
        fixture.SetupLogic.RemoveProfileAsync(first);
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic?.Profile.ExtractedId == second.ExtractedId);
        // The removed profile is gone from both the profile list and the session collection.
        Assert.Equal(second.ExtractedId, Assert.Single(fixture.SetupLogic.ListProfiles()).ExtractedId);
        Assert.Equal(second.ExtractedId, fixture.Settings.Profile);
        Assert.Single(fixture.Sessions.SessionLogics);

        // After a restart the stored profiles and the selection are read back.
        fixture.SessionCollectionLogic.Dispose();
        // Only the session logic is disposed before Start builds new objects, so the fixture's
        // Sessions collection is reused.
        fixture.Start();
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic?.Profile.ExtractedId == second.ExtractedId);
        Assert.Equal(second.Name, fixture.StatusProvider.SetupLogic.ListProfiles().Single().Name);

        // Removing the last profile leaves no session, and nothing to select.
        fixture.StatusProvider.ClearProfiles();
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic == null);
        await fixture.TickAsync();
        Assert.Empty(fixture.SetupLogic.ListProfiles());
        Assert.Equal(ConnectionStatus.Idle, fixture.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public async Task CollectiveGroupFallsBackWhenItsPrimaryIsUnavailable()
    {
        await using var fixture = await SessionFixture.StartAsync();
        // A second controller, with a single credentials provider named local, serves as the
        // group's primary.
        await using var primary = new ControllerHost(new ControllerConfig
        {
            IdentityProviders = { new ProviderNameObject { Id = Guid.NewGuid(), Name = "local", Type = "Credentials" } }
        });
        await primary.StartAsync();
        var fallback = await fixture.AddProfileAsync(fixture.Controller.EnrollmentUrl("local"));
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic != null);
        // Before the collective configuration arrives, a single profile is not a group.
        Assert.False(fixture.StatusProvider.IsProfileGroup);

        // The collective takes over the user's profile as the group's fallback and adds the
        // primary, under a second host name so that each controller keeps its own CA.
        await fixture.StatusProvider.NotifyOnProfileConfigurationsUpdatedAsync(new ProfileSettingsContract
        {
            ControlledByAdmin = true,
            Profiles =
            {
                new ProfileContract { Url = fixture.Controller.EnrollmentUrl("local") + "&group=g&weight=0", Name = "fallback" },
                new ProfileContract { Url = primary.EnrollmentUrl("local").Replace("127.0.0.1", "localhost") + "&group=g&weight=5", Name = "primary" },
            }
        }, new ConfiguringCollectiveIdentifier(fixture.Controller.CaFingerprint), true);
        // Because true was passed above, one Process call applies the configuration without any
        // action being activated.
        fixture.SetupLogic.Process(Time.GetTimeInSecondsSinceStart());
        // Stopped once the profiles are set up, so the primary cannot be reached when the group
        // later selects it.
        await primary.StopAsync();
        var profiles = fixture.SetupLogic.ListProfiles();
        Assert.Equal(["fallback", "primary"], profiles.Select(p => p.Name).Order());
        // Both profiles carry the collective's CA fingerprint, and the settings list that
        // collective as controlling.
        Assert.All(profiles, p => Assert.Equal(fixture.Controller.CaFingerprint, p.ConfiguringCollective));
        Assert.Contains(fixture.Controller.CaFingerprint, fixture.Settings.ProfilesControlledByAdminCollectives);
        await fixture.UntilAsync(() => fixture.StatusProvider.IsProfileGroup);
        Assert.True(fixture.StatusProvider.IsSessionFallback());

        // The primary is chosen by its weight; it cannot be reached, so the group falls back.
        var main = profiles.Single(p => p.Name == "primary");
        // Switching to the primary first makes it current and not a fallback. Failing to reach it,
        // the group moves to the fallback profile, records when a session became unavailable and
        // stores the fallback as the selection.
        fixture.StatusProvider.SwitchProfile(main.ExtractedId);
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic?.Profile.ExtractedId == main.ExtractedId);
        Assert.False(fixture.StatusProvider.IsSessionFallback());
        await fixture.UntilAsync(() => fixture.Sessions.CurrentSessionLogic?.Profile.ExtractedId == fallback.ExtractedId);
        Assert.True(fixture.StatusProvider.IsSessionFallback());
        Assert.NotEqual(DateTimeOffset.MinValue, fixture.Setup.GetSessionsForCurrentProfile().Max(s => s.UnavailableAt));
        Assert.Equal(fallback.ExtractedId, fixture.Settings.Profile);
        // A user's URL for a controlled collective is refused.
        var awaiter = fixture.SetupLogic.CreateNewProfileAsync(fixture.Controller.EnrollmentUrl("other"));
        await fixture.UntilAsync(() => awaiter.IsCompleted);
        // GetResult rethrows the failure as an ErrorMessageException.
        Assert.Equal(DisplayMessages.ProfilesControlledByAdmin, Assert.Throws<ErrorMessageException>(() => awaiter.GetResult()).ErrorMessage.Message);
    }
}
