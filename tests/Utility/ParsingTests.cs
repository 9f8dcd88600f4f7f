namespace Shared.Tests.Utility;

using Shared.Utility;
using Shared.Utility.Version;
using Xunit;

public class ParsingTests
{
    [Theory]
    [InlineData("CN=client1,O=Acme", "client1")]
    [InlineData("O=Acme, CN=client1, CN=Users", "client1|Users")]
    [InlineData("CN=Doe\\, John,OU=Staff", "Doe\\, John")]
    [InlineData("cn=lower,O=Acme", "")]
    [InlineData("", "")]
    public void GetCnsReturnsEveryCommonName(string dn, string expected)
    {
        Assert.Equal(expected.Split('|', StringSplitOptions.RemoveEmptyEntries), DistinguishedNameParsing.GetCns(dn));
    }

    [Fact]
    public void RandomizeShufflesInPlaceKeepingItems()
    {
        var seen = new HashSet<string>();
        for (var i = 0; i < 200; i++)
        {
            var items = new[] { 1, 2, 3 };
            Randomizer.Randomize(items);
            Assert.Equal(new[] { 1, 2, 3 }, items.Order());
            seen.Add(string.Join(",", items));
        }
        Assert.Equal(6, seen.Count);
        Randomizer.Randomize(Array.Empty<int>());
    }

    [Fact]
    public void CurrentReadsTheEntryAssemblyUnlessAFetcherIsSet()
    {
        var current = ApplicationVersion.Current();
        Assert.False(string.IsNullOrEmpty(current.Name));
        Assert.Equal(current.Name + " " + current.Version, current.ToString());

        ApplicationVersion.VersionFetcher = new FixedVersion();
        try
        {
            Assert.Equal("Test 9.9.9", ApplicationVersion.Current().ToString());
        }
        finally
        {
            ApplicationVersion.VersionFetcher = null;
        }
    }

    private sealed class FixedVersion : IAppVersionFetcher
    {
        public ApplicationVersion Version() => new("Test", "9.9.9");
    }
}
