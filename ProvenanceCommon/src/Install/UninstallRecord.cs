/*
 * Checks and writes the uninstaller folder of an installed MSI package and its Add/Remove Programs
 * entry. Write holds the folder locked for its whole run, replaces the uninstaller copy and the
 * record, and fills the record from the package's tables, keeping only rows whose component passes
 * `on`. It then points the product's uninstall key at both files as two quoted paths. Intact reads
 * that key back and accepts the entry only when the same two-path shape, the folder protection,
 * the uninstaller name and the record's "I " (and "L ") lines all check out, so the record's line
 * prefixes must stay in step between the two methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Provenance.Common.Install;

/// <summary>
/// The uninstaller folder an installed package keeps for itself: a copy of the uninstaller and
/// a record of what was laid down, plus the product's Add/Remove Programs entry pointing at
/// them. Writing it again replaces the earlier copy and record.
/// </summary>
internal static class UninstallRecord
{
    /// <summary>
    /// The product's uninstall entry points at an existing uninstaller and record, the folder
    /// and record carry Provenance's own protection, the uninstaller is the expected one, and the
    /// record names the install folder (and the region key when the setup has one).
    /// </summary>
    public static bool Intact(MsiDatabase db, MsiPackage.UninstallSetup setup, MsiPackage.Sandbox sandbox)
    {
        // The product code names the uninstall key, so a package without one fails here before the
        // registry is opened.
        string? major = db.Query("SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'").FirstOrDefault()?[0];
        if (string.IsNullOrEmpty(major))
        {
            return false;
        }
        using RegistryKey hive = MsiRegistry.Hive(sandbox);
        using RegistryKey? key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + major);
        // Read unexpanded because Write stores the command as ExpandString, so the stored text is
        // what is compared here.
        if (key?.GetValue("UninstallString", null, RegistryValueOptions.DoNotExpandEnvironmentNames)
            is not string uninstall)
        {
            return false;
        }
        // Write stores exactly two quoted paths, the uninstaller copy and then the record. An
        // extra quoted part, or an unquoted command, fails the count check below.
        List<string> arguments = Regex.Matches(uninstall, "\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();
        if (arguments.Count != 2 || !arguments.All(File.Exists))
        {
            return false;
        }
        // The record's own folder is taken as the uninstaller folder whose lock is checked.
        if (!UninstallFolder.Protected(Path.GetDirectoryName(arguments[1])!, arguments[1]))
        {
            return false;
        }
        // Only the file name is compared, ignoring case. The folder part comes from the protection
        // check above.
        if (!Path.GetFileName(arguments[0]).Equals(Path.GetFileName(setup.UninstallerExe),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            // UTF-16 matches how Write saves the record. "I " holds the install root and "L " the
            // region key.
            string[] lines = File.ReadAllLines(arguments[1], Encoding.Unicode);
            return lines.Any(l => l.StartsWith("I ", StringComparison.Ordinal))
                && (setup.RegionKey is null || lines.Any(l => l.StartsWith("L ", StringComparison.Ordinal)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// As the code reads them, registry rows are root, key, name, value and component. `on` says
    /// whether a component is installed, and `format` resolves the package's property references.
    /// </summary>
    public static void Write(
        MsiDatabase db,
        MsiPackage.UninstallSetup setup,
        Dictionary<string, string> props,
        Dictionary<string, string> dirs,
        Dictionary<string, (string Directory, string ComponentId, string KeyPath, int Attributes)> comps,
        Dictionary<string, (string Path, long Length)> files,
        Func<string, bool> on,
        Func<string, string> format,
        List<string[]> registry,
        MsiPackage.Sandbox sandbox)
    {
        Dictionary<string, string> product = db.Query("SELECT `Property`,`Value` FROM `Property`")
            .ToDictionary(r => r[0], r => r[1]);
        // Indexed directly, so a package without ProductCode throws here, before any file is
        // touched.
        string major = product["ProductCode"];
        string arp = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + major;

        using UninstallFolder folder = UninstallFolder.Hold(setup.Folder);
        string copy = Path.Combine(setup.Folder, Path.GetFileName(setup.UninstallerExe));
        string record = Path.Combine(setup.Folder, major + ".txt");
        // Deleting first lets File.Copy, which doesn't overwrite, succeed. A missing file is not
        // an error for File.Delete.
        File.Delete(copy);
        File.Delete(record);
        File.Copy(setup.UninstallerExe, copy);
        UninstallFolder.Own(copy);
        // Trimmed so comparisons with the trimmed folder paths below line up.
        string root = Path.TrimEndingDirectorySeparator(props["INSTALLDIR"]);
        List<string> lines =
        [
            "N " + product.GetValueOrDefault("ProductName", ""),
            "A " + arp,
            "I " + root,
        ];
        string? tree = null;
        string folderKey = setup.RegionKey + @"\InstallFolder";
        if (setup.RegionKey is not null && setup.FolderValue is not null)
        {
            foreach (string[] r in registry)
            {
                // Only HKLM rows (root 2) that set the region key's InstallFolder value named by
                // the setup are considered. When several match, the last accepted one wins.
                if (!on(r[4]) || r[0] != "2" || !format(r[1]).Equals(folderKey, StringComparison.OrdinalIgnoreCase)
                    || format(r[2]) != setup.FolderValue)
                {
                    continue;
                }
                // A location that isn't absolute or points outside INSTALLDIR never becomes the
                // tree this uninstaller owns: it would survive into the removal guard as "mine"
                // and reach unrelated folders.
                string t = Path.TrimEndingDirectorySeparator(format(r[3]));
                if (Path.IsPathFullyQualified(t) && Security.PathInside.IsUnder(root, t))
                {
                    tree = t;
                }
            }
        }
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string[] r in db.Query("SELECT `Directory_`,`Name`,`Component_` FROM `Shortcut`"))
        {
            if (!on(r[2]) || !dirs.TryGetValue(r[0], out string? t))
            {
                continue;
            }
            // Each shortcut becomes an "S" line, and its folder is kept for the "D" lines.
            lines.Add("S " + Path.Combine(t, MsiDatabase.LongName(r[1]) + ".lnk"));
            folders.Add(Path.TrimEndingDirectorySeparator(t));
        }
        foreach (string[] r in registry)
        {
            // A name of "-" marks a key that Windows Installer deletes on removal, so there is
            // nothing to record.
            if (!on(r[4]) || r[2] == "-")
            {
                continue;
            }
            // UserData keys are Windows Installer's own records of patches and entitlement:
            // removing them while the product still exists detaches its servicing from Windows
            // Installer while the program files stay.
            string fullKey = format(r[1]);
            if (fullKey.Contains(@"\Installer\UserData\", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (r[0] == "0")
            {
                fullKey = @"SOFTWARE\Classes\" + fullKey;
            }
            // A row with no value whose name is "+", "*" or empty stands for the key itself. For
            // example, root 1, key Software\X, name "" and value "" gives "V U Software\X\t+".
            bool created = r[3].Length == 0 && r[2] is "+" or "*" or { Length: 0 };
            lines.Add($"V {(r[0] == "1" ? 'U' : 'M')} {fullKey}\t{(created ? "+" : format(r[2]))}");
        }
        foreach (string[] r in db.Query("SELECT `Component`,`Attributes`,`KeyPath` FROM `Component`"))
        {
            // Attribute bit 8 is the shared-DLL reference count flag. Such a component's key file
            // gets a SharedDLLs value line.
            if (on(r[0]) && int.TryParse(r[1], out int a) && (a & 8) != 0 && files.TryGetValue(r[2], out var file))
            {
                lines.Add($"V M {MsiRegistry.SharedDlls}\t{file.Path}");
            }
        }
        foreach (string[] r in db.Query("SELECT `CLSID`,`Component_` FROM `Class`"))
        {
            if (on(r[1]))
            {
                lines.Add(@"C SOFTWARE\Classes\CLSID\" + r[0]);
            }
        }
        // ProgIds are listed whether or not a component is installed.
        foreach (string[] r in db.Query("SELECT `ProgId` FROM `ProgId`"))
        {
            lines.Add(@"C SOFTWARE\Classes\" + r[0]);
        }
        foreach (string[] r in db.Query("SELECT `LibID`,`Component_` FROM `TypeLib`"))
        {
            // The type library is read from the component's key-path file. Rows whose file wasn't
            // laid down, or can't be read, are skipped.
            if (!on(r[1]) || !files.TryGetValue(comps[r[1]].KeyPath, out var file)
                || ComRegistration.ReadTypeLib(file.Path) is not { } attr)
            {
                continue;
            }
            lines.Add($"T {attr.guid:B} {attr.wMajorVerNum} {attr.wMinorVerNum} {attr.lcid}");
        }
        var special = new[]
        {
            Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.CommonPrograms,
            Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.SystemX86,
        }.Select(f => Path.TrimEndingDirectorySeparator(AppPaths.Special(f)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Files under the owned tree go with it; the rest are listed one by one. Their folders
        // are recorded either way.
        foreach (System.Collections.Generic.KeyValuePair<string, (string Path, long Length)> kv in files)
        {
            // Files under the owned tree are left to the "R" line instead of their own "F" line.
            if (!OwnedTree(kv.Value.Path))
            {
                lines.Add("F " + kv.Value.Path);
            }
            AddParents(Path.GetDirectoryName(kv.Value.Path)!);
        }
        foreach (string[] r in db.Query(
                     "SELECT `Component_`,`FileName`,`DirProperty`,`InstallMode` FROM `RemoveFile`"))
        {
            // InstallMode bit 2 marks removal on uninstall, and only those rows are kept.
            if (!on(r[0]) || !(int.TryParse(r[3], out int m) && (m & 2) != 0))
            {
                continue;
            }
            // DirProperty is looked up as a directory first, then as a property. An empty result
            // skips the row.
            string d = dirs.TryGetValue(r[2], out string? dd) ? dd : props.GetValueOrDefault(r[2], "");
            if (d.Length == 0)
            {
                continue;
            }
            // An empty FileName means the folder itself goes, so it becomes a "D" candidate rather
            // than a "P" pattern.
            if (r[1].Length == 0)
            {
                folders.Add(Path.TrimEndingDirectorySeparator(d));
            }
            else if (!OwnedTree(Path.TrimEndingDirectorySeparator(d)))
            {
                lines.Add("P " + Path.TrimEndingDirectorySeparator(d) + "\t" + MsiDatabase.LongName(r[1]));
            }
        }
        if (tree is not null)
        {
            lines.Add("R " + tree);
        }
        if (setup.SettingsKey is not null)
        {
            lines.Add("K " + setup.SettingsKey);
        }
        if (setup.RegionKey is not null)
        {
            // The whole-line comparison ignores case, so a value already recorded from the
            // registry rows isn't written twice.
            if (setup.FolderValue is not null
                && !lines.Contains("V M " + folderKey + "\t" + setup.FolderValue, StringComparer.OrdinalIgnoreCase))
            {
                lines.Add("V M " + folderKey + "\t" + setup.FolderValue);
            }
            lines.Add("L " + setup.RegionKey);
        }
        string? icon = null;
        using (MemoryStream data = new())
        {
            // Quotes are stripped from the icon name before it goes into the query. The data is
            // saved as .exe when it starts with "MZ" and as .ico otherwise, and is listed as "F"
            // so uninstalling removes it.
            if (product.TryGetValue("ARPPRODUCTICON", out string? i) && i.Length > 0
                && db.CopyStream("SELECT `Data` FROM `Icon` WHERE `Name`='" + i.Replace("'", "") + "'", data))
            {
                byte[] bytes = data.ToArray();
                bool isExe = bytes.Length > 1 && bytes[0] == 'M' && bytes[1] == 'Z';
                icon = Path.Combine(setup.Folder, major + (isExe ? ".exe" : ".ico"));
                File.WriteAllBytes(icon, bytes);
                lines.Add("F " + icon);
            }
        }
        // Recorded folders, deepest first, leaving out special folders, drive roots and anything
        // under the owned tree.
        folders.RemoveWhere(f => special.Contains(f) || Path.GetPathRoot(f) == f
            || OwnedTree(f));
        // Longest path first puts children before parents. For example, C:\A\B comes before C:\A,
        // so each folder is emptied first.
        lines.AddRange(folders
            .OrderByDescending(f => f.Length).Select(f => "D " + f));
        // CRLF-separated UTF-16 with a trailing newline, the same encoding Intact reads.
        File.WriteAllText(record, string.Join("\r\n", lines) + "\r\n", Encoding.Unicode);
        UninstallFolder.Own(record);
        // Three zeros are appended so v[0..2] always exist. For example, "1.2" gives [1,2,0,0,0],
        // and parts that aren't numbers count as 0.
        int[] v = product.GetValueOrDefault("ProductVersion", "0.0.0").Split('.')
            .Select(x => int.TryParse(x, out int n) ? n : 0).Concat(new int[3]).ToArray();
        // Each file is rounded up to 4096-byte blocks and counted as 4 KB per block. For example,
        // 5000 bytes gives (5000+4095)/4096 = 2 blocks, so 8 KB.
        long total = files.Values.Sum(f => (f.Length + 4095) / 4096 * 4);
        string command = $"\"{copy}\" \"{record}\"";
        using RegistryKey hive = MsiRegistry.Hive(sandbox);
        using RegistryKey arpKey = hive.CreateSubKey(arp, true)!;
        // Values an installed product's entry normally carries are present, if empty.
        foreach (string blank in new[]
        {
            "AuthorizedCDFPrefix", "Comments", "Contact", "HelpLink", "HelpTelephone", "InstallLocation",
            "Readme", "Size", "URLInfoAbout", "URLUpdateInfo",
        })
        {
            arpKey.SetValue(blank, "");
        }
        arpKey.SetValue("DisplayName", product.GetValueOrDefault("ProductName", ""));
        arpKey.SetValue("DisplayVersion", product.GetValueOrDefault("ProductVersion", ""));
        arpKey.SetValue("Publisher", product.GetValueOrDefault("Manufacturer", ""));
        arpKey.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
        arpKey.SetValue("InstallSource", setup.InstallSource);
        arpKey.SetValue("UninstallString", command, RegistryValueKind.ExpandString);
        // Modify runs the same command as uninstall.
        arpKey.SetValue("ModifyPath", command, RegistryValueKind.ExpandString);
        if (product.GetValueOrDefault("ARPNOMODIFY") == "1")
        {
            arpKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
        }
        arpKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Capped so a very large total still fits the DWORD.
        arpKey.SetValue("EstimatedSize", (int)Math.Min(total, int.MaxValue), RegistryValueKind.DWord);
        arpKey.SetValue("VersionMajor", v[0], RegistryValueKind.DWord);
        arpKey.SetValue("VersionMinor", v[1], RegistryValueKind.DWord);
        // Packs major, minor and build into one value. For example, 1.2.3 gives 0x01020003.
        arpKey.SetValue("Version", (v[0] << 24) | (v[1] << 16) | (v[2] & 0xFFFF), RegistryValueKind.DWord);
        if (int.TryParse(product.GetValueOrDefault("ProductLanguage"), out int lang))
        {
            arpKey.SetValue("Language", lang, RegistryValueKind.DWord);
        }
        if (icon is not null)
        {
            arpKey.SetValue("DisplayIcon", icon);
        }
        // Returns before the local functions below, which only AddParents and OwnedTree use.
        return;

        // Records a folder and its parents, stopping at the install root or the first folder
        // outside it.
        void AddParents(string dir)
        {
            // Stops at paths of three characters or fewer, such as "C:\". With root C:\App,
            // C:\App\bin\x adds that folder, then C:\App\bin, then C:\App. A folder outside the
            // root is added alone.
            for (string p = Path.TrimEndingDirectorySeparator(dir); p.Length > 3; p = Path.GetDirectoryName(p)!)
            {
                folders.Add(p);
                if (p.Equals(root, StringComparison.OrdinalIgnoreCase) || !Security.PathInside.Contains(root, p))
                {
                    break;
                }
            }
        }
        // With no owned tree, nothing counts as inside it.
        bool OwnedTree(string p) => tree is not null && Security.PathInside.Contains(tree, p);
    }
}
