using System;
using System.IO;
using MiUsbFix;
using Xunit;

public class ActivationTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh instance, so each gets its own folder, and Dispose removes it with
    /// everything written into it.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "activation-" + Guid.NewGuid().ToString("N"));

    public ActivationTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }

    string Request(byte[] modulus)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".miusbreq");
        File.WriteAllText(path, "MIUSBFIX-REQUEST-1:" + Convert.ToBase64String(modulus) + "\r\n");
        return path;
    }

    [Theory]
    [InlineData("MIUSBFIX-REQUEST-1:AAAA")]
    [InlineData("MIUSBFIX-ACTIVATION-1:")]
    [InlineData("MIUSBFIX-REQUEST-1:%%%%")]
    [InlineData("")]
    public void IssueRejectsABadRequestRecord(string text)
    {
        var path = Path.Combine(folder, "bad.miusbreq");
        File.WriteAllText(path, text);
        var error = Assert.Throws<InvalidDataException>(() => Activation.Issue(path, Path.Combine(folder, "out"), new string('a', 64)));
        Assert.Equal("O arquivo de ativação selecionado está em formato inválido.", error.Message);
    }

    [Fact]
    public void IssueRejectsAnEvenOrShortModulus()
    {
        // The top bit is set so the key is full length, but the last byte 0x02 makes the modulus
        // even.
        var even = new byte[256]; even[0] = 0x80; even[255] = 0x02;
        // The top byte 0x40 leaves the top bit clear, so the modulus is odd but one bit short of
        // 2048.
        var shortKey = new byte[256]; shortKey[0] = 0x40; shortKey[255] = 0x01;
        foreach (var modulus in new[] { even, shortKey })
        {
            var error = Assert.Throws<InvalidDataException>(() => Activation.Issue(Request(modulus), Path.Combine(folder, "out"), new string('a', 64)));
            Assert.Equal("O pedido de ativação contém uma chave inválida.", error.Message);
        }
        // A rejected request must leave no partial output file behind.
        Assert.False(File.Exists(Path.Combine(folder, "out")));
    }

    [Fact]
    public void ApplyNeedsARequestKeyFirst()
    {
        // No request key was generated in this folder, so Apply refuses before it uses the record
        // and writes no token.
        var error = Assert.Throws<InvalidOperationException>(() => Activation.Apply(folder, Request(new byte[256])));
        Assert.Equal("Gere um pedido de ativação neste usuário do Windows primeiro.", error.Message);
        Assert.False(File.Exists(Path.Combine(folder, Activation.TokenFile)));
    }
}
