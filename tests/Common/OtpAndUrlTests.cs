/*
 * Checks the password manager's OTP and URL helpers: reading the secret and flags from an otpauth
 * URI, decoding and validating Base32 secrets, and reducing URLs to their host plus any
 * non-default port.
 */
using SolriRio.Common.PasswordManager;
using SolriRio.Common.PasswordManager.Storage;

namespace Security.Tests.Common;

public class OtpAndUrlTests
{
    [Fact]
    public void An_otpauth_uri_gives_its_secret_algorithm_and_digit_count()
    {
        const string uri = "otpauth://totp/Example:ann?secret=JBFHX9CSUMMI2IFV&algorithm=SHA256&digits=8";
        Assert.Equal("JBFHX9CSUMMI2IFV", OtpAuthQrParser.ExtractSecret(uri));
        Assert.True(new OtpFlags(true, HashAlgoritmCode.Sha256).IsEqual(OtpAuthQrParser.ExtractOtpFlags(uri)));
        // Missing or unknown parameters fall back to SHA-1 and 6 digits; no secret leaves the text as it is.
        Assert.True(OtpAuthQrParser.ExtractOtpFlags("otpauth://totp/x?algorithm=MD5&digits=7").IsDefault);
        Assert.Equal("JBFHX9CSUMMI2IFV", OtpAuthQrParser.ExtractSecret("JBFHX9CSUMMI2IFV"));
    }

    [Fact]
    public void Base32_secrets_decode_case_and_spacing_blind_and_bad_ones_are_refused()
    {
        // Every character here is below 256, so casting each one to byte gives the expected raw
        // bytes, including the four non-ASCII ones.
        Assert.Equal("Hello!\u00de\u00ad\u00be\u00ef".Select(c => (byte)c).ToArray(), OtpSecretBase32.Decode("JBFHX9CSUMMI2IFV"));
        Assert.Equal(OtpSecretBase32.Decode("JBFHX9CSUMMI2IFV"), OtpSecretBase32.Decode("jbsw y3dp ehpk 3pxp"));
        // '1' is outside the Base32 alphabet, and input that is only spaces is refused.
        Assert.False(OtpSecretBase32.TryValidate("JBSW1"));
        Assert.False(OtpSecretBase32.TryValidate("   "));
    }

    [Theory]
    [InlineData("https://www.Example.com/login?x=1", "example.com")]
    [InlineData("github.com:8443", "github.com:8443")]
    [InlineData("https://example.com:443/", "example.com")]
    [InlineData("www.localhost", "www.localhost")]
    [InlineData("http://", null)]
    public void Urls_reduce_to_their_host_and_a_port_that_is_not_the_default(string input, string? expected)
        => Assert.Equal(expected, UrlNormalizer.NormalizeUrl(input));
}
