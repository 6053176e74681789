using System.Collections;
using System.Text;
using Provenance.Common.Mirror;
using Provenance.Common.PolFormat;

namespace Provenance.Tests.Patch;

public class PolFormatTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-polformat").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string relative, byte[] bytes)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void EnvDatNamesTheRegionAndItsServer()
    {
        Write("data/utf/env.dat", PolEnv.Encode("POL_UCS_AREA_KBN,2\r\nPATCH_SERVER_DOMAIN,pt004.pol.com\n"));

        Assert.Equal(PolRegion.Europe, PolEnv.Region(_dir));
        Assert.Equal("pt004.pol.com", PolEnv.ValueIn(_dir, "PATCH_SERVER_DOMAIN"));
        Assert.Null(PolEnv.ValueIn(_dir, "POL"));
        // The EU copy wins over data\utf's, and a file sealed under another key reads as nothing.
        Write("EU/env.dat", new PolFileCipher([1, 2, 3, 4, 5, 6, 7, 8]).Encrypt(new byte[24], 20));
        Assert.Null(PolEnv.Region(_dir));
    }

    [Fact]
    public void TheContentsIndexNamesAFamilysWireBucket()
    {
        Write("data/doc/sqpolcts.bin", PolContents.Encode([(1, 0), (1000, 1), (7, 5)]));

        Assert.Equal("W20", PolContents.WireTag(_dir, 1));
        Assert.Equal("W2U", PolContents.WireTag(_dir, 1000));
        Assert.Null(PolContents.WireTag(_dir, 7));
        Assert.Null(PolContents.WireTag(_dir, 2));
    }

    [Fact]
    public void OptionFileValuesChangeInPlace()
    {
        var plain = Encoding.ASCII.GetBytes("GOPN1_HF\0\0\0\0GOPN1_AO\x0a\0\0\0");
        var file = PolOptionFile.Encrypt(plain);

        var read = PolOptionFile.Decrypt(file)!;
        Assert.Equal(10, PolOptionFile.Read(read, "GOPN1_AO"));
        Assert.True(PolOptionFile.Write(read, "GOPN1_AO", -1));
        Assert.Equal(-1, PolOptionFile.Read(PolOptionFile.Decrypt(PolOptionFile.Encrypt(read))!, "GOPN1_AO"));
        Assert.False(PolOptionFile.Write(read, "GOPN1_XX", 1));
        Assert.Null(PolOptionFile.Decrypt([1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16]));
    }

    /// <summary>A StringTable.bin of the given records, every byte packed as a literal: a 0 flag, then its eight bits, low bit first.</summary>
    private void WriteStringTable(params (int Code, string Text)[] records)
    {
        var raw = new List<byte>(new byte[16]);
        foreach (var (code, text) in records)
        {
            var body = Encoding.Unicode.GetBytes(text + "\0");
            raw.AddRange(BitConverter.GetBytes((ushort)(4 + body.Length)));
            raw.AddRange(BitConverter.GetBytes((ushort)code));
            raw.AddRange(body);
        }
        var bits = new BitArray(raw.SelectMany(b => new[] { false }.Concat(Enumerable.Range(0, 8).Select(i => (b >> i & 1) == 1))).ToArray());
        var packed = new byte[(bits.Length + 7) / 8];
        bits.CopyTo(packed, 0);
        Write("data/common/StringTable.bin", [.. "PEX\0"u8, .. BitConverter.GetBytes(raw.Count), .. new byte[8], .. packed]);
    }

    [Fact]
    public void TheStringTableUnpacksItsRecords()
    {
        WriteStringTable((0x7011, "Notice"), (0x7012, "Agreement"));

        var table = PolStringTable.Load(_dir)!;
        Assert.Equal("Agreement", table[PolStringTable.AgreementText]);
        Assert.Equal("Notice", table[PolStringTable.AgreementNotice]);
    }

    [Fact]
    public void TheViewersTextAndWordFilterAreReadFromItsFolder()
    {
        WriteStringTable((0x7011, "Notice"), (0x7012, ""));
        Write("data/common/ngword.txt", Encoding.UTF8.GetBytes("darn\n"));
        var settings = new Provenance.Common.Settings.SettingsService(Path.Combine(_dir, "settings.json"));
        settings.SetDetectedRegion(PolRegion.UnitedStates);
        settings.Current.ChatLanguageFilter = true;
        var viewer = new ViewerResources(settings, _ => _dir);

        Assert.Equal("Notice", viewer.Text(PolStringTable.AgreementNotice, "fallback"));
        Assert.Equal("fallback", viewer.Text(PolStringTable.AgreementText, "fallback"));
        Assert.Equal("oh **** it, ****", viewer.Filtered("oh DaRn it, darn"));
        settings.Current.ChatLanguageFilter = false;
        Assert.Equal("oh darn it", viewer.Filtered("oh darn it"));
    }

    [Fact]
    public void TextIsMeasuredAndKeptAsPlayOnlineCarriesIt()
    {
        Assert.Equal(3, ShiftJis.ByteCount("aあ\r"));
        Assert.Equal("a", ShiftJis.Fit("aあb", 2));
        Assert.True(ShiftJis.HasDoubleByte("xあ"));

        Assert.True(PolCharacters.Carries('あ') && PolCharacters.Carries('A') && PolCharacters.Carries('漢'));
        Assert.False(PolCharacters.Carries('é') || PolCharacters.Carries('\uD83D'));
        Assert.Equal("ガナ", PolCharacters.FullWidth("ｶﾞﾅ"));
        Assert.Equal("ガナ x", PolCharacters.Keep("ｶﾞﾅ éx\n", false, out var dropped));
        Assert.True(dropped);
        Assert.True(PolCharacters.All("ﾊﾟ OK"));
    }

    [Fact]
    public void ProfilePicturesAreOfferedFromTheViewersLists()
    {
        byte[] Sealed(string name, string text) =>
            [.. new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(text)).Select((b, i) => (byte)(b ^ name[i % name.Length]))];
        Write("data/common/proface0.txt", Sealed("proface0.txt", "Heroes\thero\t2\r\nStaff\tstaff\t1\r\n"));
        Write("data/common/proface1.txt", Sealed("proface1.txt",
            "1\thero\t-\t0\tKnight\tAlice\n1\thero\t-\t\tMage\n0\thero\t-\t\tHidden\n1\tstaff\t-\t1\tBoss\n"));
        Write("data/icon/download/hnf000.png", [0x89, (byte)'P', (byte)'N', (byte)'G']);

        var catalog = ProfilePictureCatalog.Load(_dir, null, region: 1)!;

        Assert.Equal(new[] { "Knight", "Mage" }, catalog.ProfilePictures.Select(p => p.Name));
        Assert.Equal("Alice", catalog.Find(ProfilePictureSheets.IdOf(0, 0))!.Artist);
        Assert.False(catalog.Offers(ProfilePictureSheets.IdOf(0, 2)));
        Assert.Equal("Heroes", Assert.Single(catalog.Categories).Name);
        Assert.Equal((64, 96, 64, 96), ProfilePictureSheets.Cell(5));
        Assert.Equal(12.8, ProfilePictureCrop.For("employee_001").Within(0, 0, 64, 96)!.Y, 6);
    }

    [Fact]
    public void SheetsDecodeFromTheirOffsetSignature()
    {
        var png = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3, 4, 5 };
        var stored = (byte[])png.Clone();
        stored[0] += 3;
        // Seed 3: the first pair is XORed with bits 16-31 of 3, which are zero; the next with 3 * 1664525.
        var seed = 3u * 1664525;
        stored[6] ^= (byte)(seed >> 16);
        stored[7] ^= (byte)(seed >> 24);
        stored[8] ^= (byte)((seed * 1664525u) >> 16);

        Assert.Equal(png, ProfilePictureSheets.Decode(stored));
        Assert.Same(png, ProfilePictureSheets.Decode(png));
    }

    [Fact]
    public void ThePolCheckReportReadsOrIsRefused()
    {
        var report = PolCheckReport.Parse("pol-check 1\nmodule core polcore.dll\nmoved core +1a2b 1a30 required Login | hook\n" +
                                          "notfound core 10 - optional Chat\nsummary core 0 1 1\nresult drift 0\n");

        Assert.Equal("drift", report.Result);
        Assert.Equal(6699, report.Entries[0].Old);
        Assert.Equal(new[] { "hook" }, report.Entries[0].Notes);
        Assert.Null(report.Entries[1].New);
        Assert.Throws<FormatException>(() => PolCheckReport.Parse("pol-check 1\nmodule core polcore.dll\n"));
    }

    [Fact]
    public async Task JapanOnlyPicturesComeFromTheJapaneseMirror()
    {
        using var mirror = new TestMirror();
        var files = new Dictionary<string, byte[]>
        {
            ["viewer/data/common/proface0.txt"] = [1],
            ["viewer/data/common/proface1.txt"] = [2],
            ["data/icon/download/hnf007.png"] = [3],
        };
        mirror.Publish("jp", "viewer", "30", files);
        mirror.Point("jp", TestMirror.Floor.AddDays(1), ("viewer", "30"));
        var folder = Path.Combine(_dir, "extras");
        var generation = ProfilePictureExtras.Generation;

        Assert.True(await ProfilePictureExtras.FetchAsync(mirror.Client(), _dir, folder, default));
        Assert.Equal("30", File.ReadAllText(Path.Combine(folder, ProfilePictureExtras.DoneFile)));
        Assert.True(ProfilePictureExtras.Generation > generation);
        // A finished folder asks nothing more.
        Assert.False(await ProfilePictureExtras.FetchAsync(mirror.Client(), _dir, folder, default));
    }
}
