/*
 * Checks registrable domains taken from normalized URLs under public suffix rules. The cases
 * include the wildcard and exception rules under kawasaki.jp, a kept port, an unlisted TLD treated
 * as a one-label suffix, and a bare suffix, which gives an empty string.
 */
using SolriRio.Common.PasswordManager;
using SolriRio.Core.PasswordManager;

namespace Security.Tests.Core;

public class RegistrableDomainTests
{
    [Theory]
    [InlineData("https://mail.example.co.uk/inbox", "example.co.uk")]
    [InlineData("a.b.foo.kawasaki.jp", "b.foo.kawasaki.jp")]
    [InlineData("www.city.kawasaki.jp", "city.kawasaki.jp")]
    [InlineData("shop.example.bc.ca:8443", "example.bc.ca:8443")]
    [InlineData("foo.bar.unlistedtld", "bar.unlistedtld")]
    [InlineData("co.uk", "")]
    public void The_registrable_domain_follows_the_public_suffix_rules(string url, string expected)
        => Assert.Equal(expected, URLHelper.GetRegistrableDomain(UrlNormalizer.NormalizeUrl(url)!));
}
