using System.IO;
using Microsoft.Win32;
using Provenance.Common.Game.Ashita;
using Provenance.Common.Game.Windower;
using Provenance.Common.IO;
using Provenance.Common.Security;
using Serilog;

namespace Provenance.Common.Game.ThirdParty;

/// <summary>Finds the Windower and Ashita folders the player has on this machine.</summary>
/// <remarks>
/// Three kinds of clue:
///
/// <list type="bullet">
///   <item><description>the folders of the targets of the shortcuts on the desktops, in the
///   Start Menus and pinned to the taskbar;</description></item>
///   <item><description>the usual folders, on the root of every fixed drive and in Program Files;</description></item>
///   <item><description>and the folders of the programs the shell remembers having run.</description></item>
/// </list>
///
/// Whatever a clue names must be on a fixed local drive. A missing folder is simply the common case.
/// </remarks>
public static class ThirdPartyHookFinder
{
    /// <summary>Set only by tests. <see cref="Find()"/> uses it instead
    /// of reading the real machine.</summary>
    internal static Func<FoundHooks>? FindForTest;

    /// <summary>Looks on the real drive.</summary>
    public static FoundHooks Find()
    {
        // A test can set FindForTest to replace the whole search, so no drive or registry is
        // touched.
        return (FindForTest ?? (() => Find(Real)))();
    }

    /// <summary>Looks with the sources you are given, so the rules can be tested.</summary>
    /// <param name="from">Where to look, and what counts as a folder of theirs.</param>
    internal static FoundHooks Find(Sources from)
    {
        // The sources run in this order: shortcuts, then usual folders, then the run list. Because
        // only the first sighting of a folder is kept, the result lists folders in that order.
        var Found = Read("shortcuts", () => from.ShortcutTargets()
                .Select(Path.GetDirectoryName))
            .Concat(Read("usual folders", from.UsualFolders))
            .Concat(Read("run list", () => from.RunPrograms().Select(RunFolder)));

        var Windower = new List<string>();
        var Ashita = new List<string>();
        var Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var RawDir in Found)
        {
            // Trimming the trailing separator lets "C:\Windower\" and "C:\Windower" count as one
            // folder.
            var Dir = Whole(RawDir);
            // Seen.Add runs before the fixed-drive check. A folder that is rejected is therefore
            // also remembered and never checked again.
            if (Dir == null || !Seen.Add(Dir) || !Is(from.OnFixedDrive, Dir))
            {
                continue;
            }

            if (Is(from.IsWindower, Dir))
            {
                Windower.Add(Dir);
            }

            // This is not an else. One folder can count as both Windower and Ashita.
            if (Is(from.IsAshita, Dir))
            {
                Ashita.Add(Dir);
            }
        }

        Log.Information("Looked for Windower and Ashita: {Windower} and {Ashita} folder(s) found", Windower.Count, Ashita.Count);
        return new FoundHooks(Windower, Ashita);
    }
    internal static readonly Sources Real = new(
        ShortcutTargets: ShortcutTargets,
        UsualFolders: UsualFolders,
        RunPrograms: RunPrograms,
        OnFixedDrive: PathSafety.OnLocalFixedDrive,
        IsWindower: WindowerHere,
        IsAshita: AshitaInstall.IsFolder);

    // The shell's MuiCache names each program that was run, followed by one of these endings.
    private static readonly string[] RunEndings = [".FriendlyAppName", ".ApplicationCompany"];
    private static readonly string[] RunNames   = ["Windower.exe", "Ashita-cli.exe"];

    private static IEnumerable<string> ShortcutTargets()
    {
        foreach (var (Where, SubFolders) in new[]
        {
            (AppPaths.Special(Environment.SpecialFolder.DesktopDirectory),    false),
            (AppPaths.Special(Environment.SpecialFolder.CommonDesktopDirectory) /* C:\Users\Public\Desktop */, false),
            (AppPaths.Special(Environment.SpecialFolder.StartMenu), true),
            (AppPaths.Special(Environment.SpecialFolder.CommonStartMenu), true),
            (Path.Combine(AppPaths.Special(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"), false)
        })
        {
            // A shortcut may name Program Files (x86) for a program that is in the 64-bit Program Files.
            foreach (var Target in Read("shortcuts in " + Where, () => TargetsUnder(Where, SubFolders))
                .OfType<string>()
                .SelectMany(t => InEitherProgramFiles(t, AppPaths.ProgramFilesX86, ProgramFiles64)))
            {
                yield return Target;
            }
        }
    }

    /// <summary>
    /// ProgramW6432 names the 64-bit Program Files even for a 32-bit process. It is null where it
    /// is not set.
    /// </summary>
    private static string? ProgramFiles64
        => Environment.GetEnvironmentVariable("ProgramW6432");

    internal static IEnumerable<string> ProgramFilesRoots()
    {
        // The 64-bit, native and 32-bit roots can be the same folder, so each root is kept only
        // once.
        return new[] { AppPaths.ProgramFilesX86, AppPaths.ProgramFiles, ProgramFiles64 }
            .OfType<string>()
            .Where(Root => Root.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The target itself, and, if it names a missing file under the 32-bit Program Files,
    /// the same path under the 64-bit one.</summary>
    internal static IEnumerable<string> InEitherProgramFiles(string target, string x86, string? x64)
    {
        yield return target;
        if (x86.Length == 0 || string.IsNullOrEmpty(x64))
        {
            yield break;
        }

        // The separator is appended so that a sibling such as "C:\Program Files (x86)Extra" does
        // not count as being under the 32-bit folder.
        var Under = Path.TrimEndingDirectorySeparator(x86) + Path.DirectorySeparatorChar;
        // A target that exists is only ever yielded as itself.
        if (!target.StartsWith(Under, StringComparison.OrdinalIgnoreCase) || System.IO.File.Exists(target))
        {
            yield break;
        }

        // For example, "C:\Program Files (x86)\Windower\Windower.exe" with x64 "C:\Program Files"
        // becomes "C:\Program Files\Windower\Windower.exe".
        yield return Path.Combine(x64, target[Under.Length..]);

    }

    /// <returns>What an .lnk in the given folder links to - an empty list when it cannot be read.</returns>
    /// <remarks>
    /// With <paramref name="subfolders"/>, shortcuts up to four folders deep are read as well.
    /// </remarks>
    internal static IEnumerable<string> TargetsUnder(string folder, bool subfolders)
    {
        // A relative or missing folder gives no targets rather than an error.
        if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
        {
            return [];
        }

        // IgnoreInaccessible skips subfolders that cannot be opened instead of ending the walk.
        var MenuOptions = new EnumerationOptions
        {
            RecurseSubdirectories = subfolders,
            MaxRecursionDepth = 4,
            IgnoreInaccessible = true,
        };

        // This is lazy. Errors surface while Read enumerates it, where they are caught.
        return Directory.EnumerateFiles(folder, "*.lnk", MenuOptions)
            .Select(Shortcut.TargetOf)
            .OfType<string>();
    }

    private static IEnumerable<string> UsualFolders()
    {
        // If the Windows path has no root, C:\ is taken as the Windows drive.
        return UsualFolders(
            DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.Name),
            Path.GetPathRoot(AppPaths.Windows) ?? @"C:\",
            ProgramFilesRoots());
    }

    /// <summary>The usual folders, given the drives and Program Files folders to look on.</summary>
    internal static IEnumerable<string> UsualFolders(IEnumerable<string> driveRoots, string windowsDrive, IEnumerable<string> programFiles)
    {
        // The Windows drive first, then every other fixed drive.
        foreach (var Root in driveRoots.OrderBy(r => !r.Equals(windowsDrive, StringComparison.OrdinalIgnoreCase)))
        {
            yield return Path.Combine(Root, "Windower");
            yield return Path.Combine(Root, "Ashita");
        }

        // This is listed once because it is walked again for each install kind.
        var Everywhere = programFiles.ToList();
        foreach (var Names in new[] { WindowerInstall.ProgramFilesNames, AshitaInstall.ProgramFilesNames })
        {
            foreach (var Root in Everywhere)
            {
                foreach (var Name in Names)
                {
                    yield return Path.Combine(Root, Name);
                }
            }
        }
    }

    private static IEnumerable<string> RunPrograms()
    {
        using var Hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        using var Key = Hive.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache");
        // A missing MuiCache key gives no names.
        return Key?.GetValueNames() ?? [];
    }

    private static string? RunFolder(string name)
    {
        // For example, "C:\Windower\Windower.exe.FriendlyAppName" becomes
        // "C:\Windower\Windower.exe", whose folder is "C:\Windower". A name with neither ending is
        // used as it is.
        var Path = RunEndings.FirstOrDefault(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase)) is { } Ending
            ? name[..^Ending.Length]
            : name;
        // Any other program gives null, which Whole then drops.
        return RunNames.Contains(System.IO.Path.GetFileName(Path), StringComparer.OrdinalIgnoreCase)
            ? System.IO.Path.GetDirectoryName(Path)
            : null;
    }

    /// <returns>The whole folder, with nothing relative left in it, or nothing.</returns>
    private static string? Whole(string? dir)
    {
        // Relative paths are refused here, before GetFullPath could resolve them against the
        // current directory.
        if (string.IsNullOrWhiteSpace(dir) || !Path.IsPathFullyQualified(dir))
        {
            return null;
        }

        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        }
        catch (Exception E) when (E is ArgumentException or IOException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// A Windower folder is not counted when FolderPins.Linked says yes.
    /// </summary>
    private static bool WindowerHere(string dir)
        => WindowerInstall.IsSetUp(dir) && !FolderPins.Linked(dir);

    /// <summary>
    /// Asks one source, and a source that cannot be read is an empty one rather than a crash.
    /// </summary>
    /// <remarks>
    /// Every source here is somebody else's file system or somebody else's registry.
    /// <paramref name="what"/> is all the log needs to say WHICH question failed.
    /// </remarks>
    private static IReadOnlyList<string> Read(string what, Func<IEnumerable<string>> source)
    {
        try
        {
            // ToList runs the lazy source inside the try, so an error hit part-way through
            // enumeration is caught here and does not escape into Find's loop.
            return source().ToList();
        }
        catch (Exception E)
        {
            Log.Warning(E, "Could not read the {Source} while looking for Windower and Ashita", what);
            return [];
        }
    }

    // A check that fails counts as a no.
    private static bool Is(Func<string, bool> check, string dir)
    {
        try
        {
            // A check that throws is logged only at Debug and counts as a no for that one folder.
            return check(dir);
        }
        catch (Exception E)
        {
            Log.Debug(E, "Could not look in {Folder} for Windower or Ashita", dir);
            return false;
        }
    }

    /// <summary>What <see cref="Find(Sources)"/> is told to look at and look at it with.</summary>
    /// <param name="ShortcutTargets">The targets of this person's shortcuts.</param>
    /// <param name="UsualFolders">The folders Windower and Ashita get put in.</param>
    /// <param name="RunPrograms">The value names of their run entries.</param>
    /// <param name="OnFixedDrive"><see cref="PathSafety.OnLocalFixedDrive"/>.</param>
    /// <param name="IsWindower"><see cref="ThirdPartyHookFinder.WindowerHere"/>.</param>
    /// <param name="IsAshita"><see cref="AshitaInstall.IsFolder"/>.</param>
    internal sealed record Sources(
        Func<IEnumerable<string>> ShortcutTargets,
        Func<IEnumerable<string>> UsualFolders,
        Func<IEnumerable<string>> RunPrograms,
        Func<string, bool> OnFixedDrive,
        Func<string, bool> IsWindower,
        Func<string, bool> IsAshita);
}
