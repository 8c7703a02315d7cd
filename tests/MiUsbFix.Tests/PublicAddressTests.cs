using System.IO;
using MiUsbFix;
using Xunit;

/// <summary>
/// Shares the "Profile" collection with other tests that read or write files under Pilot.Profile.
/// </summary>
[Collection("Profile")]
public class PublicAddressTests
{
    /// <summary>
    /// Case, surrounding spaces, a trailing dot and the port 40009 are dropped, and non-ASCII
    /// labels become punycode. Other ports, IP literals, localhost and malformed labels give null.
    /// </summary>
    [Theory]
    [InlineData(" Exemplo.COM.:40009 ", "exemplo.com")]
    [InlineData("suporte.exemplo.com.br", "suporte.exemplo.com.br")]
    [InlineData("ação.example", "xn--ao-siap.example")]
    [InlineData("localhost", null)]
    [InlineData("203.0.113.10", null)]
    [InlineData("host.example:8080", null)]
    [InlineData("-bad.example", null)]
    [InlineData("a..example", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void NormalizeHostAcceptsOnlyDnsNames(string input, string expected)
    {
        Assert.Equal(expected, PublicAddress.NormalizeHost(input));
    }

    [Fact]
    public void LoadPrefersTheSettingsFileAndDoesNotFallBackFromABadOne()
    {
        var file = Path.Combine(Pilot.Profile, "public-host.txt");
        Directory.CreateDirectory(Pilot.Profile);
        try
        {
            Assert.Null(PublicAddress.Load());
            File.WriteAllText(file, "Atendimento.Example.COM\n");
            Assert.Equal("atendimento.example.com", PublicAddress.Load());
            Assert.Equal("atendimento.example.com:40009", PublicAddress.Format(PublicAddress.Load()));
            // A settings file that does not hold a valid host gives null rather than a fallback
            // value.
            File.WriteAllText(file, "not a host");
            Assert.Null(PublicAddress.Load());
        }
        finally { File.Delete(file); }
    }
}
