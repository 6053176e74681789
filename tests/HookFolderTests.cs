using Provenance.Common.Hook;
using Provenance.Common.Security;

namespace Provenance.Tests;

/// <summary>A temp hook folder for one game pid: the test writes the hook's snapshot and answer files,
/// and reads back the request files the code writes for the hook.</summary>
[Collection("Process-wide")]
public abstract class HookFolderTests : IDisposable
{
    protected const int Pid = 4242;
    protected readonly string Dir = Directory.CreateTempSubdirectory("prov-hook").FullName;

    protected HookFolderTests()
    {
        HookFiles.Dir = Dir;
        AdminLock.Dir ??= Directory.CreateTempSubdirectory("prov-locks").FullName;
        AdminLock.UserForTest = "tester";
    }

    public void Dispose()
    {
        HookFiles.Dir = null;
        Directory.Delete(Dir, true);
    }

    protected static void Write(string name, string json) => File.WriteAllText(HookFiles.PathFor(Pid, name), json);

    protected static string Request(string name) => File.ReadAllText(HookFiles.PathFor(Pid, name));
}
