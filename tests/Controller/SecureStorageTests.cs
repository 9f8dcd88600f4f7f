using Shared.Client.App.Interfaces;
using Xunit;

namespace Shared.Tests.Controller;

public class SecureStorageTests
{
    [Fact]
    public void WebStorageTravelsInItsBlobAndMovesToTheNextCa()
    {
        var web = new JsonSecureStorage(null);
        string? blob = null;
        web.OnBlobChanged += changed => blob = changed;
        web.StoreCaCertificate("controller", "old CA");
        web.StoreNextCaCertificate("controller", "next CA");
        web.StoreOnBoardingCookie("old/alice/device", "cookie");

        var reloaded = new JsonSecureStorage(null);
        var reloads = 0;
        reloaded.OnReload += () => reloads++;
        reloaded.SaveFromBlob(blob);
        Assert.Equal(1, reloads);

        reloaded.MigrateNextCaCertificate("controller", "old/", "new/");
        Assert.Equal("next CA", reloaded.FetchCaCertificate("controller", false));
        Assert.Null(reloaded.FetchNextCaCertificate("controller"));
        Assert.Equal("cookie", reloaded.FetchOnBoardingCookie("new/alice/device"));
        Assert.Null(reloaded.FetchOnBoardingCookie("old/alice/device"));
    }
}
