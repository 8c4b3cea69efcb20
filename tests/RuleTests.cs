/*
 * The rules that the jobs rest on: how Status sorts a file, how PatchDomain and PatchDfm rewrite
 * the addresses, and when CanWrite lets the window patch.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public sealed class RuleTests : IDisposable
{
    /// <summary>
    /// Each test gets its own fresh folder, because xUnit builds a new instance per test and calls
    /// Dispose after it.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "fruitxp-test-" + Guid.NewGuid().ToString("N"));

    public RuleTests() { Directory.CreateDirectory(dir); }

    public void Dispose() { Directory.Delete(dir, true); }

    /// <summary>
    /// Code page 28591 is ISO-8859-1, which turns each char below 256 into exactly one byte, so the
    /// \x escapes below become those raw bytes.
    /// </summary>
    static byte[] Latin1(string s) { return Encoding.GetEncoding(28591).GetBytes(s); }

    static byte[] Join(params byte[][] parts)
    {
        MemoryStream m = new MemoryStream();
        foreach (byte[] p in parts) m.Write(p, 0, p.Length);
        return m.ToArray();
    }

    [Fact]
    public void StatusSortsMissingAndUnknownFiles()
    {
        string file = Path.Combine(dir, "FruitXP.exe");
        // An empty path counts as missing, the same as a file that does not exist.
        Assert.Equal("missing", FruitXPPatcher.Status(""));
        Assert.Equal("missing", FruitXPPatcher.Status(file));
        File.WriteAllBytes(file, Latin1("any other bytes"));
        Assert.Equal("unknown", FruitXPPatcher.Status(file));
    }

    [Fact]
    public void PatchDomainRewritesLatin1AndEvenUtf16Text()
    {
        // The Latin-1 text takes 26 bytes and the first UTF-16 copy takes 22, so "z" ends at byte
        // 49 and the second UTF-16 copy starts at an odd offset; the test expects 3 rewrites and
        // leaves that copy unchanged.
        byte[] data = Join(Latin1("a fruitxp.com FruitXP.com "), Encoding.Unicode.GetBytes("fruitxp.com"),
                           Latin1("z"), Encoding.Unicode.GetBytes("fruitxp.com"));
        Assert.Equal(3, FruitXPPatcher.PatchDomain(data));
        Assert.Equal(Join(Latin1("a fxp.example Fxp.eXample "), Encoding.Unicode.GetBytes("fxp.example"),
                          Latin1("z"), Encoding.Unicode.GetBytes("fruitxp.com")), data);

        byte[] none = Latin1("no address here");
        Assert.Equal(0, FruitXPPatcher.PatchDomain(none));
        Assert.Equal(Latin1("no address here"), none);
    }

    /// <summary>
    /// Form layout: a "TPF0" header and the length-prefixed class name "TFmWindow" (9 letters) come
    /// first, then properties made of a length-prefixed name, a type byte and a value; \x06 marks a
    /// string, \x02, \x03 and \x04 mark one-, two- and four-byte integers, and the two zero bytes
    /// close the form.
    /// </summary>
    static readonly byte[] Before = Latin1("TPF0\x09TFmWindow\x00"), Middle = Latin1("\x04Left\x02\x10"), After = { 0, 0 };

    static byte[] Form(string addr, string port)
    {
        return Join(Before, Latin1("\x07IrcAddr\x06"), new byte[] { (byte)addr.Length }, Latin1(addr),
                    Middle, Latin1("\x07IrcPort"), Latin1(port), After);
    }

    [Theory]
    [InlineData("\x02\x2a")]
    [InlineData("\x03\x2a\x00")]
    [InlineData("\x04\x2a\x00\x00\x00")]
    public void PatchDfmWritesTheHostAndTheIrcPortAsSmallint(string port)
    {
        // Whatever width the old port had, 6667 (0x1A0B) is written as type \x03 with the low byte
        // first: 0B 1A.
        Assert.Equal(Form("irc.fxp.example", "\x03\x0b\x1a"),
                     FruitXPPatcher.PatchDfm(Form("old.host", port), "irc.fxp.example", 6667));
    }

    [Fact]
    public void PatchDfmWritesAHighPortAsLongint()
    {
        // 40000 (0x9C40) is over 32767, so it goes out as type \x04 in four bytes: 40 9C 00 00.
        Assert.Equal(Form("irc.fxp.example", "\x04\x40\x9c\x00\x00"),
                     FruitXPPatcher.PatchDfm(Form("old.host", "\x03\x2a\x00"), "irc.fxp.example", 40000));
    }

    [Fact]
    public void PatchDfmRefusesFormsItCannotRead()
    {
        byte[] noAddr = Join(Before, Middle, Latin1("\x07IrcPort\x03\x2a\x00"), After);
        byte[] noPort = Join(Before, Latin1("\x07IrcAddr\x06\x03old"), Middle, After);
        Assert.Equal("IrcAddr not found in the form",
                     Assert.Throws<Exception>(delegate { FruitXPPatcher.PatchDfm(noAddr, "irc.fxp.example", 6667); }).Message);
        Assert.Equal("IrcPort not found in the form",
                     Assert.Throws<Exception>(delegate { FruitXPPatcher.PatchDfm(noPort, "irc.fxp.example", 6667); }).Message);
        // Type byte \x05 is none of the integer widths the test accepts, so the port is refused.
        Assert.Equal("unexpected IrcPort value",
                     Assert.Throws<Exception>(delegate { FruitXPPatcher.PatchDfm(Form("old", "\x05\x2a\x00"), "irc.fxp.example", 6667); }).Message);
    }

    [Fact]
    public void CanWriteOnlyAFileThatCanBeOpenedAlone()
    {
        string file = Path.Combine(dir, "FruitXP.exe");
        Assert.False(FruitXPPatcher.CanWrite(file));
        File.WriteAllBytes(file, Latin1("game"));
        Assert.True(FruitXPPatcher.CanWrite(file));
        // An open handle that shares nothing makes CanWrite report false even though the file
        // exists.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(FruitXPPatcher.CanWrite(file));
    }
}
