using Provenance.Common.Game;

namespace Provenance.Tests.Game;

public class LargeAddressAwareTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("laa").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The least a PE header needs: MZ, the offset of "PE\0\0" at 0x3C, then the COFF header.</summary>
    private static byte[] Pe(byte characteristics)
    {
        var d = new byte[0x100];
        d[0] = (byte)'M'; d[1] = (byte)'Z';
        d[0x3C] = 0x40;
        "PE\0\0"u8.CopyTo(d.AsSpan(0x40));
        d[0x40 + 22] = characteristics;
        return d;
    }

    [Fact]
    public void TheBitIsSetAndClearedInAKnownBuildOnly()
    {
        var pol = Path.Combine(_dir, "pol.exe");
        var image = Pe(0x02);
        File.WriteAllBytes(pol, image);
        var known = LargeAddressAware.Pair(image)!.Value;

        Assert.Equal(LargeAddressAware.Result.Done, LargeAddressAware.Set(pol, true, known));
        Assert.True(LargeAddressAware.Read(pol));
        Assert.Equal(0x22, File.ReadAllBytes(pol)[0x40 + 22]);
        Assert.Equal(image, LargeAddressAware.Unpatched(pol, known));
        Assert.Equal(LargeAddressAware.Result.Done, LargeAddressAware.Set(pol, false, known));
        Assert.False(LargeAddressAware.Read(pol));

        // Any other byte changed makes it a build that isn't known, and it's left as it is.
        image[0x80] = 1;
        File.WriteAllBytes(pol, image);
        Assert.Equal(LargeAddressAware.Result.UnknownBuild, LargeAddressAware.Set(pol, true, known));
        Assert.False(LargeAddressAware.Read(pol));
    }

    [Fact]
    public void AFileThatIsNoPeIsNeitherReadNorWritten()
    {
        var pol = Path.Combine(_dir, "pol.exe");
        File.WriteAllBytes(pol, new byte[0x100]);

        Assert.Null(LargeAddressAware.Read(pol));
        Assert.Null(LargeAddressAware.Pair(new byte[0x100]));
        Assert.Equal(LargeAddressAware.Result.NotPe, LargeAddressAware.Set(pol, true, ("a", "b")));
    }
}
