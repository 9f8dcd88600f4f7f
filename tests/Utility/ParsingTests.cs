/*
 * Checks extraction of common names from distinguished names, and the in-place shuffle.
 */
namespace Shared.Tests.Utility;

using Shared.Utility;
using Xunit;

public class ParsingTests
{
    [Theory]
    [InlineData("CN=client1,O=Acme", "client1")]
    [InlineData("CN=Doe\\, John,OU=Staff", "Doe\\, John")]
    [InlineData("cn=lower,O=Acme", "")]
    [InlineData("", "")]
    public void GetCnsReturnsEveryCommonName(string dn, string expected)
    {
        // Expected values are |-separated lists. An empty string gives no CN, an escaped comma
        // stays inside its value, and lowercase cn is not matched.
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
        // 200 shuffles of three items must produce all 3! = 6 orders.
        Assert.Equal(6, seen.Count);
    }
}
