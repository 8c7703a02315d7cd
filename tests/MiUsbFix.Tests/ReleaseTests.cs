using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using EvroMex;
using Xunit;

public class ReleaseTests
{
    static byte[] Manifest(string channel, string version, long size, string sha256)
    {
        // Values are concatenated unescaped, so only plain strings may be passed in.
        return Encoding.UTF8.GetBytes("{\"channel\":\"" + channel + "\",\"version\":\"" + version + "\",\"size\":" + size + ",\"sha256\":\"" + sha256 + "\"}");
    }

    static string Hash(byte[] bytes)
    {
        // Lowercase hex here, while UpdateTests publishes uppercase, so both cases must be
        // accepted.
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void NewerReleaseIsAcceptedOnlyWithMatchingPackage()
    {
        var package = Encoding.ASCII.GetBytes("new build");
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, package);
            var release = Release.Verify(Manifest("pilot", "1.0.1", package.Length, Hash(package)), "pilot", new Version(1, 0, 0, 0));
            Assert.Equal(new Version(1, 0, 1), release.Version);
            release.VerifyPackage(path);

            // Same length with one byte changed, so only the hash differs.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("new builD"));
            Assert.Throws<InvalidDataException>(() => release.VerifyPackage(path));
            // One byte longer, so the size no longer matches.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("new build!"));
            Assert.Throws<InvalidDataException>(() => release.VerifyPackage(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void SameOrOlderVersionIsNotAnUpdate()
    {
        var hash = new string('a', 64);
        // An equal or older version gives null, not an exception.
        Assert.Null(Release.Verify(Manifest("pilot", "1.0.0", 5, hash), "pilot", new Version(1, 0, 0, 0)));
        Assert.Null(Release.Verify(Manifest("pilot", "0.9.9", 5, hash), "pilot", new Version(1, 0, 0, 0)));
    }

    /// <summary>
    /// In order: foreign channel, unparsable version, short hash, zero size, missing fields, not
    /// JSON.
    /// </summary>
    [Theory]
    [InlineData("{\"channel\":\"technician\",\"version\":\"2.0.0\",\"size\":5,\"sha256\":\"" + "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa" + "\"}")]
    [InlineData("{\"channel\":\"pilot\",\"version\":\"x.y\",\"size\":5,\"sha256\":\"" + "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa" + "\"}")]
    [InlineData("{\"channel\":\"pilot\",\"version\":\"2.0.0\",\"size\":5,\"sha256\":\"abc\"}")]
    [InlineData("{\"channel\":\"pilot\",\"version\":\"2.0.0\",\"size\":0,\"sha256\":\"" + "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa" + "\"}")]
    [InlineData("{\"channel\":\"pilot\",\"version\":\"2.0.0\"}")]
    [InlineData("not json")]
    public void MalformedOrForeignManifestIsRejected(string manifest)
    {
        Assert.Throws<InvalidDataException>(() => Release.Verify(Encoding.UTF8.GetBytes(manifest), "pilot", new Version(1, 0, 0, 0)));
    }
}
