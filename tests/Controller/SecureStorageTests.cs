/*
 * Checks that moving to the next CA certificate in the JSON storage makes it the current CA,
 * empties the next slot, and carries onboarding cookies from one key prefix to another.
 */
using Shared.Client.App.Interfaces;
using Xunit;

namespace Shared.Tests.Controller;

public class SecureStorageTests
{
    [Fact]
    public void NextCaAndOnBoardingCookiesMoveToTheNextCa()
    {
        var storage = new JsonSecureStorage(null);
        storage.StoreCaCertificate("controller", "old CA");
        storage.StoreNextCaCertificate("controller", "next CA");
        storage.StoreOnBoardingCookie("old/alice/device", "cookie");

        // The cookie key keeps its tail after the prefix, so the cookie stored under
        // old/alice/device is expected under new/alice/device and gone from the old key.
        storage.MigrateNextCaCertificate("controller", "old/", "new/");
        Assert.Equal("next CA", storage.FetchCaCertificate("controller", false));
        Assert.Null(storage.FetchNextCaCertificate("controller"));
        Assert.Equal("cookie", storage.FetchOnBoardingCookie("new/alice/device"));
        Assert.Null(storage.FetchOnBoardingCookie("old/alice/device"));
    }
}
