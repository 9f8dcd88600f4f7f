/*
 * Checks host resolution and the deep-link validator. A lookup must swap the host for a loopback
 * address and keep the port, path and query. When the name cannot resolve, it must return null
 * with no addresses. The validator must accept only plain links within a length limit.
 */
namespace Shared.Tests.Utility;

using System.Net;
using Shared.Utility.Url;
using Xunit;

public class UrlTests
{
    [Fact]
    public void DnsLookupResolvesLocalhost()
    {
        DNSLookup.Resolve("localhost", 5, out var entry);
        Assert.NotEmpty(entry.AddressList);
        Assert.All(entry.AddressList, ip => Assert.True(IPAddress.IsLoopback(ip)));
    }

    [Fact]
    public void UrlLookupReplacesHostWithAddressAndKeepsTheRest()
    {
        var byIp = UrlLookup.Lookup(new Uri("https://127.0.0.1:8443/enroll?x=1"), out var ips);
        Assert.Equal("https://127.0.0.1:8443/enroll?x=1", byIp!.ToString());
        Assert.Equal(new[] { IPAddress.Loopback }, ips);

        var byName = UrlLookup.Lookup(new Uri("https://localhost:8443/enroll?x=1"), out ips);
        Assert.True(IPAddress.IsLoopback(ips![0]));
        // Uri.Host keeps the brackets around an IPv6 address, so they are trimmed before parsing.
        Assert.Equal(IPAddress.Parse(byName!.Host.Trim('[', ']')), ips[0]);
        Assert.Equal((8443, "/enroll", "?x=1"), (byName.Port, byName.AbsolutePath, byName.Query));
    }

    [Fact]
    public void UrlLookupReturnsNullWhenTheHostCannotBeResolved()
    {
        // A host name over 255 characters is refused before any query is sent.
        var host = string.Join(".", Enumerable.Repeat(new string('a', 60), 5));
        // Five 60-character labels joined by four dots make 304 characters, over 255.
        Assert.Null(UrlLookup.Lookup(new Uri($"https://{host}/x"), out var ips));
        Assert.Null(ips);
        Assert.Null(UrlLookup.Lookup(new Uri($"https://{host}/x")));
    }

    [Theory]
    [InlineData("evsatix://open/profile/")]
    [InlineData("evsatix://open/add-profile?url=https%3A%2F%2F127.0.0.1%2Fenroll%3Fa%3D1&name=Work%20VPN")]
    public void ValidatorAcceptsPlainDeepLinks(string url)
    {
        Assert.True(EvsatixUrlValidator.IsSafeUrl(url));
        Assert.True(EvsatixUrlValidator.IsSafeUrl(new Uri(url)));
    }

    /// <summary>
    /// The rejected cases are null, a raw tab, a relative form, user info, a fragment, a
    /// percent-encoded slash or space in the path, and an encoded quote in the query. The accepted
    /// link shows that other encoded characters are allowed in the query.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("evsatix://open/a\tb")]
    [InlineData("relative/path")]
    [InlineData("evsatix://user:pw@open/profile")]
    [InlineData("evsatix://open/profile#frag")]
    [InlineData("evsatix://open/a%2Fb")]
    [InlineData("evsatix://open/a%20b")]
    [InlineData("evsatix://open/x?q=%22a%22")]
    public void ValidatorRejectsUnsafeUrls(string? url)
    {
        Assert.False(EvsatixUrlValidator.IsSafeUrl(url));
    }

    [Fact]
    public void ValidatorRejectsOverlongUrlsAndNullUri()
    {
        Assert.True(EvsatixUrlValidator.IsSafeUrl("evsatix://open/" + new string('a', 2048 - 15)));
        Assert.False(EvsatixUrlValidator.IsSafeUrl("evsatix://open/" + new string('a', 2048 - 14)));
        Assert.False(EvsatixUrlValidator.IsSafeUrl((Uri?)null));
    }
}
