/*
 * Checks creating a profile from an enrollment URL. A valid URL logs in with credentials and
 * brings up a site on the driver. A bad scheme or a non-matching CA fingerprint leaves no profile
 * and fails with the matching display message.
 */
using Xunit;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Tests.Sessions;

public class SetupTests
{
    [Fact]
    public async Task ProfileFromEnrollmentUrlLogsInWithCredentials()
    {
        await using var fixture = await SessionFixture.StartAsync();

        var profile = await fixture.AddProfileAsync(fixture.Controller.EnrollmentUrl("local"));

        // The name joins the controller host and the identity provider.
        Assert.Equal($"127.0.0.1-local", profile.Name);
        Assert.Equal(profile.ExtractedId, Assert.Single(fixture.SetupLogic.ListProfiles()).ExtractedId);
        await fixture.LoginAsync();
        await fixture.UntilAsync(() => fixture.StatusProvider.ConnectionStatus.IsConnected());
        // The site is deployed to the driver and its gateway holds a control session.
        Assert.Contains("deploy", fixture.Driver.Session.Calls);
        Assert.True(fixture.Driver.Session.Channel("site-a").LoggedIn);
        // Logging in also stores the profile as the selection.
        Assert.Equal(profile.ExtractedId, fixture.Settings.Profile);
        Assert.Empty(fixture.StatusProvider.GetPendingConsumerActions());
    }

    [Theory]
    [InlineData("evsatix://127.0.0.1:1/?idp=local&caFingerprint=abc", DisplayMessages.InvalidControllerUrl)]
    [InlineData("ftp://127.0.0.1/?idp=local", DisplayMessages.InvalidControllerUrl)]
    [InlineData(null, DisplayMessages.InvalidCertificateError)]
    public async Task BadEnrollmentUrlIsRefused(string url, string message)
    {
        await using var fixture = await SessionFixture.StartAsync();
        // The null case keeps a valid URL but swaps the controller's CA fingerprint for a
        // different value, so only the certificate check can refuse it.
        url ??= fixture.Controller.EnrollmentUrl("local").Replace(fixture.Controller.CaFingerprint, new string('0', 64));

        var awaiter = fixture.SetupLogic.CreateNewProfileAsync(url);
        await fixture.UntilAsync(() => awaiter.IsCompleted);

        Assert.Equal(message, Assert.Throws<ErrorMessageException>(() => awaiter.GetResult()).ErrorMessage.Message);
        // A refused URL stores nothing.
        Assert.Empty(fixture.SetupLogic.ListProfiles());
    }
}
