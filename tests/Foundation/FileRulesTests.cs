using Provenance.Common.IO;
using Provenance.Common.Security;

namespace Provenance.Tests.Foundation;

public class FileRulesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("prov-files").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AtomicWriteReplacesWholeAndLeavesNoTemporary()
    {
        var path = Path.Combine(_dir, "settings.json");
        File.WriteAllText(path, "old");

        AtomicFile.Write(path, "new");

        Assert.Equal("new", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void CreateNewLeavesAnExistingFileAlone()
    {
        var path = Path.Combine(_dir, "claim");

        Assert.True(AtomicFile.CreateNew(path, [1]));
        Assert.False(AtomicFile.CreateNew(path, [2]));
        Assert.Equal([1], File.ReadAllBytes(path));
        Assert.Single(Directory.GetFiles(_dir));
    }

    [Fact]
    public void ReplacingAReadOnlyFileKeepsItReadOnly()
    {
        var target = Path.Combine(_dir, "target");
        var temp = Path.Combine(_dir, "temp");
        File.WriteAllText(target, "old");
        File.SetAttributes(target, FileAttributes.ReadOnly);
        File.WriteAllText(temp, "new");

        AtomicFile.ReplaceKeepingReadOnly(temp, target);

        Assert.Equal("new", File.ReadAllText(target));
        Assert.True(File.GetAttributes(target).HasFlag(FileAttributes.ReadOnly));
        File.SetAttributes(target, FileAttributes.Normal);
    }

    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("a/../b")]
    [InlineData("a//b")]
    [InlineData("./a")]
    [InlineData("c:a")]
    public void ResolveRefusesNamesThatLeaveTheRoot(string name) => Assert.Null(PathInside.Resolve(_dir, name));

    [Fact]
    public void ContainmentIsByWholeFolderNames()
    {
        var data = Path.Combine(_dir, "data");

        Assert.NotNull(PathInside.Resolve(data, "addons/x.lua"));
        Assert.True(PathInside.Contains(data, data + Path.DirectorySeparatorChar));
        Assert.False(PathInside.IsUnder(data, data));
        Assert.True(PathInside.IsUnder(data, Path.Combine(data, "x")));
        Assert.False(PathInside.Contains(data, Path.Combine(_dir, "database")));
        Assert.True(PathInside.Overlaps(Path.Combine(data, "x"), data));
    }
}
