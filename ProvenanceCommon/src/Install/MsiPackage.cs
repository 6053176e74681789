using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Provenance.Common.IO;
using Provenance.Common.Progress;
using Provenance.Common.Security;

namespace Provenance.Common.Install;

/// <summary>
/// Reads an MSI off disk and writes out what it says to write. No msiexec, no MSI
/// service: the package is the database and this is a little interpreter for it --
/// the cabinets, then the files, registry rows, COM classes and type libraries,
/// shortcuts and an uninstall record. A package that uses anything this can't
/// reproduce is refused before anything is written.
/// </summary>
public sealed class MsiPackage : IDisposable
{
    private readonly MsiDatabase _db;

    public MsiPackage(string path) => _db = new MsiDatabase(path);

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// The folder the key file is installed to, when the targets put it in exactly
    /// one folder under the install root. Returns null on success, otherwise why
    /// there is no single folder.
    /// </summary>
    public static string? ProductFolder(
        IEnumerable<string> targets, string installRoot, string keyFile, out string folder)
    {
        folder = "";
        var folders = targets
            .Where(t => Path.GetFileName(t).Equals(keyFile, StringComparison.OrdinalIgnoreCase))
            .Select(t => Path.GetDirectoryName(t)!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // With no copies this reads "installs 0 copies of ...". Folders differing only in case
        // count as one.
        if (folders.Count != 1) return $"installs {folders.Count} copies of {keyFile}";
        if (!PathInside.IsUnder(installRoot, folders[0])) return $"installs outside {installRoot}";
        folder = folders[0];
        return null;
    }

    /// <summary>What in the package this interpreter can't reproduce, or null.</summary>
    public string? Supported()
    {
        // Only the custom actions listed in KnownActions are allowed to be sequenced.
        foreach (var t in _db.Query("SELECT `Name` FROM `_Tables`").Select(r => r[0]))
            if (!Known.Contains(t) && _db.Query($"SELECT * FROM `{t}`").Count != 0) return $"the {t} table";
        // An unlisted table was let through above only if it had no rows. Sequence names without a
        // CustomAction row are standard actions and pass, and a custom action that is defined but
        // not sequenced is not refused.
        var actions = _db.Query("SELECT `Action` FROM `CustomAction`").Select(r => r[0]).ToHashSet(StringComparer.Ordinal);
        foreach (var a in _db.Query("SELECT `Action` FROM `InstallExecuteSequence`").Select(r => r[0]))
            if (actions.Contains(a) && !KnownActions.Contains(a)) return $"the custom action {a}";
        // An empty or non-numeric Level is refused as well.
        if (_db.Query("SELECT `Level` FROM `Feature`").Any(r => !int.TryParse(r[0], out var l) || l < 1))
            return "a feature that is not installed by default";
        // Only top-level folders are checked here; deeper ones are resolved through their parents.
        foreach (var d in _db.Query("SELECT `Directory`,`Directory_Parent` FROM `Directory`"))
            if (d[1].Length == 0 || d[1] == "TARGETDIR") { if (!KnownRoots.Contains(d[0])) return $"the folder {d[0]}"; }
        // Everything below rests on the File table being all there is to install.
        var files = _db.Query("SELECT `File` FROM `File`").Select(r => r[0]).ToHashSet(StringComparer.Ordinal);
        var compType = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in _db.Query("SELECT `Component`,`Condition`,`Attributes`,`KeyPath` FROM `Component`"))
        {
            // This is the same pattern Condition evaluates, so every condition Apply meets can be
            // decided.
            if (c[1].Length > 0 && !ConditionRx.IsMatch(c[1])) return $"the component condition {c[1]}";
            // An empty Attributes counts as 0. Any bit other than 4 and 8 is refused.
            if (!int.TryParse(c[2].Length == 0 ? "0" : c[2], out var attr) || (attr & ~12) != 0) return $"component attributes {c[2]}";
            // Maps each component to its KeyPath.
            compType[c[0]] = c[3];
        }
        // File attributes this interpreter doesn't reproduce would change what
        // landed on disk.
        if (_db.Query("SELECT `Attributes` FROM `File`").Any(r =>
            r[0].Length > 0 && (!int.TryParse(r[0], out var a) || (a & ~25_095) != 0))) return "file attributes";
        // Every class and type library this interpreter can't write would leave the
        // installed copy without the COM it was installed for.
        foreach (var c in _db.Query("SELECT `Component_`,`AppId_`,`FileTypeMask`,`Icon_`,`DefInprocHandler`,`Argument` FROM `Class`"))
            if (compType.TryGetValue(c[0], out var cf) && files.Contains(cf)
                && c.Skip(1).All(x => x.Length == 0)) continue;
            else return "a COM class this does not reproduce";
        // Like a class above, a type library must belong to a listed component whose key path is a
        // File row.
        foreach (var t in _db.Query("SELECT `Component_` FROM `TypeLib`"))
            if (!compType.TryGetValue(t[0], out var cf) || !files.Contains(cf)) return "a type library this does not reproduce";
        if (_db.Query("SELECT `Icon_` FROM `ProgId`").Any(r => r[0].Length > 0)) return "a ProgID icon";
        if (_db.Query("SELECT `Icon_`,`Hotkey`,`ShowCmd` FROM `Shortcut`").Any(r => r.Any(x => x.Length > 0)))
            return "a shortcut icon, hotkey or window state";
        return null;
    }

    public Result Apply(string installDir, IReadOnlyDictionary<string, string> properties,
        IProgress<ByteProgress>? progress, CancellationToken ct, int parallel = 4,
        Sandbox? sandbox = null, UninstallSetup? uninstall = null, Action<string>? status = null,
        bool payloadInPlace = false, bool keepExisting = false)
    {
        var unsupported = Supported();
        if (unsupported != null) throw new NotSupportedException($"The package uses {unsupported}.");

        // The installDir passed in always overrides an INSTALLDIR in properties and ends in
        // exactly one backslash: @"C:\App\\" becomes @"C:\App\".
        var props = new Dictionary<string, string>(properties, StringComparer.Ordinal)
        {
            ["INSTALLDIR"] = installDir.TrimEnd('\\') + '\\',
        };
        // Throws on an unknown folder or a folder chain that loops.
        var dirs = ResolveDirectories(props, sandbox);

        // Components whose condition isn't met install nothing: neither their files
        // nor their registry rows are written.
        var comps = _db.Query("SELECT `Component`,`Directory_`,`Condition`,`KeyPath`,`Attributes` FROM `Component`")
            .ToDictionary(r => r[0], r => (dir: r[1], cond: r[2], keypath: r[3],
                attr: int.TryParse(r[4], out var a) ? a : 0));
        // A component missing from the Component table is never enabled.
        bool Enabled(string comp) => comps.TryGetValue(comp, out var c) && Condition(c.cond, props);

        var files = new Dictionary<string, (string Target, long Size)>(StringComparer.Ordinal);
        var attrs = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var f in _db.Query("SELECT `File`,`Component_`,`FileName`,`FileSize`,`Attributes` FROM `File`"))
        {
            if (!Enabled(f[1])) continue;
            // comps[f[1]] cannot miss, because Enabled is false for components absent from the
            // table. Each dirs value ends in a backslash.
            var target = Path.Combine(dirs[comps[f[1]].dir], MsiDatabase.LongName(f[2]));
            files[f[0]] = (target, long.TryParse(f[3], out var size) ? size : 0);
            // Only the three low bits are kept; cast to FileAttributes they are ReadOnly, Hidden
            // and System.
            if (int.TryParse(f[4], out var a) && (a & 7) != 0) attrs[f[0]] = a & 7;
        }
        var total = files.Values.Sum(f => f.Size);
        long done = 0, lastReport = 0;
        var gate = new object();
        // Called from several cabinets at once, hence the lock. Reports at most once per 200 ms,
        // but reaching the total always reports, so the last report shows done equal to total.
        void Advance(long n)
        {
            lock (gate) { done += n; if (done < total && Environment.TickCount64 - lastReport < 200) return;
                lastReport = Environment.TickCount64; progress?.Report(new ByteProgress(done, total)); }
        }
        // With payloadInPlace nothing is extracted. The files must already be at their targets,
        // and the check below then tests only that they exist, not their size.
        var cabs = payloadInPlace ? new List<string>() : _db.Query("SELECT `Cabinet` FROM `Media`")
            .Select(r => r[0]).Where(c => c.Length > 0).ToList();
        var temps = new List<string>();
        // A '#' cabinet is a stream inside the package, copied to a temp file recorded in temps.
        // Any other name is a file beside the package.
        string Source(string c) => c.StartsWith('#') ? _db.ExtractStream(c[1..], temps)
            : Path.Combine(Path.GetDirectoryName(_db.Location)!, c);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Cabinet entry names are File keys. Entries of disabled components, or not in the File
        // table, map to null.
        Func<string, string?> sink = name => files.TryGetValue(name, out var f) ? f.Target : null;
        // The cabinet list is built before the loop, so every embedded stream is copied out, and
        // added to temps, on this thread. The finally below deletes whatever reached temps, even
        // if a later stream fails.
        try
        {
            // The cabinets are extracted in parallel; a failure in one stops the others.
            Parallel.ForEach(cabs.Select(Source).ToList(),
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallel), CancellationToken = stop.Token },
                cab =>
                {
                    // Cancelling the linked source stops the other cabinets. The original
                    // exception is rethrown so it is the one reported.
                    try { CabExtractor.Extract(cab, sink, Advance, stop.Token); } catch { stop.Cancel(); throw; }
                });
        }
        catch (AggregateException ae) when (ae.Flatten().InnerExceptions.Count > 0)
        {
            // Rethrows the first failure itself, with its original stack, instead of the
            // AggregateException; the other inner exceptions are dropped.
            ExceptionDispatchInfo.Capture(ae.Flatten().InnerExceptions[0]).Throw();
        }
        finally { foreach (var d in temps) FileDelete.Try(d); }
        // A cancellation that arrives after the last cabinet finishes still stops the run here,
        // before any check, attribute or registry write.
        ct.ThrowIfCancellationRequested();

        // A missing or short file here is a broken extraction, caught before the
        // uninstall record is written for something that doesn't exist.
        status?.Invoke("Checking the installed files...");
        foreach (var f in files.Values)
            if (payloadInPlace
                ? !File.Exists(f.Target)
                : !File.Exists(f.Target) || new FileInfo(f.Target).Length != f.Size)
                throw new InvalidDataException(
                    payloadInPlace ? $"{f.Target} is missing: the package installs it, and it was not in place."
                                   : $"{Path.GetFileName(f.Target)} was not extracted completely.");

        // The bits are added to what the file already has; none is cleared. This runs after the
        // check, on files known to exist.
        foreach (var (id, mask) in attrs)
            File.SetAttributes(files[id].Target, File.GetAttributes(files[id].Target) | (FileAttributes)mask);

        var registry = _db.Query("SELECT `Root`,`Key`,`Name`,`Value`,`Component_` FROM `Registry`");

        bool uninstallWritten = false;
        // Without keepExisting the record is always written; with it, only when the existing one
        // is not intact.
        if (uninstall != null && (!keepExisting || !UninstallRecord.Intact(_db, uninstall, sandbox)))
        {
            status?.Invoke("Saving the uninstall information...");
            UninstallRecord.Write(_db, uninstall, props, dirs, comps, files, Enabled, s => Resolve(s), registry, sandbox);
            uninstallWritten = true;
        }

        // Registry rows under an \InstallFolder key are written last, after the
        // shortcuts; all other rows are written first. Rows under
        // \Installer\UserData\ are skipped.
        status?.Invoke("Finishing the setup in Windows...");
        int written = 0;
        var rows0 = new List<(int Root, string Key, string Name, string Value)>();
        var rows1 = new List<(int Root, string Key, string Name, string Value)>();
        foreach (var g in registry)
        {
            // Rows of disabled components are dropped before grouping, so they never take a key's
            // last-row place.
            if (!Enabled(g[4])) continue;
            var key = Resolve(g[1]);
            if (key.Contains("\\Installer\\UserData\\", StringComparison.OrdinalIgnoreCase)) continue;
            (key.EndsWith("\\InstallFolder", StringComparison.OrdinalIgnoreCase)
                ? rows1 : rows0).Add((int.Parse(g[0]), key, Resolve(g[2]), g[3]));
        }
        foreach (var (root, key, name, value) in Keys(rows0))
            written += WriteRegistry(root, key, name, value, Resolve, sandbox, keepExisting,
                KeepHow(root, key, value));
        // Components with attribute bit 8 and a key-path file get a count under SharedDLLs, named
        // by the file's target path. A missing or non-DWORD value counts as 0, so the first run
        // stores 1. Without keepExisting every run adds one to the count already there.
        foreach (var (comp, c) in comps)
            if ((c.attr & 8) != 0 && Enabled(comp) && files.TryGetValue(c.keypath, out var kf))
            {
                using var r = MsiRegistry.Hive(sandbox, false);
                using var k = r.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs", true)!;
                // With keepExisting an existing count is left alone and not counted.
                if (keepExisting && k.GetValue(kf.Target) != null) continue;
                k.SetValue(kf.Target, (k.GetValue(kf.Target) is int n ? n : 0) + 1, RegistryValueKind.DWord);
                written++;
            }
        var (classes, shell) = ComRegistration.RegisterClasses(_db, Enabled, ComPath, sandbox, keepExisting);
        var libs = ComRegistration.RegisterTypeLibs(_db, Enabled, ComPath, sandbox, keepExisting);

        status?.Invoke("Creating the shortcuts...");
        var links = 0;
        foreach (var s in _db.Query(
            "SELECT `Directory_`,`Name`,`Component_`,`Target`,`Arguments`,`Description`,`WkDir` FROM `Shortcut`"))
            if (Enabled(s[2]) && dirs.TryGetValue(s[0], out var folder))
            {
                var path = Path.Combine(folder, MsiDatabase.LongName(s[1]) + ".lnk");
                // With keepExisting an existing .lnk is neither replaced nor counted.
                if (keepExisting && File.Exists(path)) continue;
                // An empty or unknown WkDir gives an empty working folder. A known one loses its
                // trailing backslash, unless it is a drive root.
                var wd = s[6].Length > 0 && dirs.TryGetValue(s[6], out var w) ? Path.TrimEndingDirectorySeparator(w) : "";
                IO.Shortcut.Create(path, Resolve(s[3]), Resolve(s[4]), Resolve(s[5]), wd);
                links++;
            }

        foreach (var (root, key, name, value) in Keys(rows1))
            written += WriteRegistry(root, key, name, value, Resolve, sandbox, keepExisting,
                KeepHow(root, key, value));

        // shell fills the ProgIds slot of Result.
        return new Result(files.Count, total, written, classes, libs, links, shell, uninstallWritten);

        string Resolve(string s) => FormatValue(s, props, dirs, files);

        // The path COM registration points at: the key file of the component.
        string ComPath(string comp) => files[comps[comp].keypath].Target;

        // With keepExisting, only the last row for each key and value name is
        // written, in the package's order.
        IEnumerable<(int Root, string Key, string Name, string Value)> Keys(
            List<(int Root, string Key, string Name, string Value)> list)
        {
            if (!keepExisting) return list;
            // Rows are grouped the way the registry would see them. Names compare
            // case-insensitively, and root 0 keys get the SOFTWARE\Classes\ prefix, so root 0
            // "CLSID\X" and a non-HKLM row for "Software\Classes\CLSID\X" are one value. Roots -1,
            // 0 and 2 share the non-HKLM side. Each group keeps its last row, emitted at that
            // row's original position.
            return list
                .Select((r, i) => (r, i))
                .GroupBy(x => (Hklm: x.r.Root == 1, Key: (x.r.Root == 0 ? @"SOFTWARE\Classes\" + x.r.Key : x.r.Key).ToUpperInvariant(),
                                Name: x.r.Name.ToUpperInvariant()))
                .Select(g => g.Last())
                .OrderBy(x => x.i).Select(x => x.r);
        }

        // How an existing value is compared with the package's: values under an
        // \Interface key and class values exactly, values naming a file or folder
        // as paths, the rest by kind only.
        Keep KeepHow(int root, string key, string value) =>
            key.EndsWith(@"\Interface", StringComparison.OrdinalIgnoreCase) ? Keep.Exact
            : Refs(value) ? Keep.Path
            : root == 0 ? Keep.Exact : Keep.Kind;

        // Whether a value refers to a file, a component's folder or a folder.
        bool Refs(string s) => TokenRx.Matches(s).Any(m =>
        {
            var n = m.Groups[1].Value;
            // Only '#', '!' and '$' references and folder names count. A value built only from
            // [%VAR] or property references is compared by KeepHow's other rules.
            return n.StartsWith('#') || n.StartsWith('!') || n.StartsWith('$') || dirs.ContainsKey(n);
        });
    }

    enum Keep { Kind, Path, Exact }

    /// <param name="how">With keepExisting, how an existing value of the same kind
    /// is compared before it is left alone: Keep.Kind keeps any such value,
    /// Keep.Path keeps it when it names the same path, Keep.Exact when it holds
    /// the same data.</param>
    static int WriteRegistry(int root, string key, string name, string value,
        Func<string, string> format, Sandbox? sandbox, bool keepExisting = false, Keep how = Keep.Kind)
    {
        if (root is not (-1 or 0 or 1 or 2)) throw new InvalidDataException($"Registry root {root} is not supported.");
        using var r = MsiRegistry.Hive(sandbox, root == 1);
        // Root 0 keys go under SOFTWARE\Classes of the same hive as roots -1 and 2.
        var subKey = root == 0 ? @"SOFTWARE\Classes\" + key : key;
        // Names "+", "*" and "-" with no value, and an empty name with an empty
        // value, only create the key ("-" not even that).
        if (value.Length == 0 && name is "+" or "*" or "-")
        {
            // Key-only rows return 0 and never count as written values.
            if (name != "-") r.CreateSubKey(subKey, true)?.Dispose();
            return 0;
        }
        if (value.Length == 0 && name.Length == 0)
        {
            r.CreateSubKey(subKey, true)?.Dispose();
            return 0;
        }
        var (kind, data) = RegistryData(value, format);
        // Keep what already works: an existing value of the same kind that passes
        // the comparison for this row is left as it is.
        if (keepExisting)
        {
            using var o = r.OpenSubKey(subKey);
            // Reading without expansion keeps an ExpandString value as it was stored, so it is
            // compared with the package's unexpanded text. A missing key leaves have null, and the
            // value is written.
            var have = o?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // With Keep.Kind, an existing value of the same kind is kept whatever it holds. A
            // value of another kind is always overwritten.
            if (have != null && o!.GetValueKind(name) == kind
                && (how == Keep.Path ? SameData(have, data, true)
                    : how == Keep.Exact ? SameData(have, data) : true))
                return 0;
        }
        using var k = r.CreateSubKey(subKey, true)!;
        k.SetValue(name, data, kind);
        return 1;
    }

    static (RegistryValueKind Kind, object Value) RegistryData(string value, Func<string, string> format)
    {
        // The prefix matches in either case. FromHexString throws on an odd length or a non-hex
        // digit.
        if (value.StartsWith("#x", StringComparison.OrdinalIgnoreCase))
            return (RegistryValueKind.Binary, Convert.FromHexString(value[2..]));
        if (value.StartsWith("#%"))
            return (RegistryValueKind.ExpandString, format(value[2..]));
        // "##" escapes a leading '#': "##5" is stored as the String "#5".
        if (value.StartsWith("##")) return (RegistryValueKind.String, format(value[1..]));
        // The number is parsed as a long and narrowed through uint, so "#4294967295" and "#-1"
        // both store 0xFFFFFFFF. A '#' not followed by a number falls through and is stored as a
        // formatted String, '#' included.
        if (value.StartsWith('#') && long.TryParse(value[1..], out var dword))
            return (RegistryValueKind.DWord, (int)(uint)dword);
        // "[~]" in FormatValue is what puts the nulls here. Empty entries are dropped, so
        // "a[~]b[~]" gives { "a", "b" }.
        var resolved = format(value);
        // Components can write a REG_MULTI_SZ: consecutive null-terminated strings
        // in one string value. Detecting an embedded null keeps that data from
        // remaining a single String value.
        return resolved.Contains('\0')
            ? (RegistryValueKind.MultiString, resolved.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            : (RegistryValueKind.String, resolved);
    }

    /// <summary>
    /// Whether two values' stored data is the same, for Keep.Path and Keep.Exact:
    /// as paths, strings ignore case and a trailing backslash.
    /// </summary>
    static bool SameData(object old, object want, bool paths = false) => old switch
    {
        string s when want is string t =>
            paths ? SameText(s, t) : s == t,
        string[] a when want is string[] b =>
            a.Length == b.Length && a.Zip(b).All(x => paths ? SameText(x.First, x.Second) : x.First == x.Second),
        int a when want is int b => a == b,
        byte[] a when want is byte[] b => a.AsSpan().SequenceEqual(b),
        _ => false,
    };

    /// <summary>
    /// As paths, @"C:\App\" and @"c:\app" are the same.
    /// </summary>
    static bool SameText(string a, string b) =>
        string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each file's target and the content hash the MSI carries for it (null where
    /// the package has none).
    /// </summary>
    public List<(string Target, byte[]? Hash)> Targets(string installDir)
    {
        // Component conditions are not evaluated here, and only INSTALLDIR is set. Every File row
        // is listed, whether or not Apply would install it.
        var props = new Dictionary<string, string> { ["INSTALLDIR"] = installDir.TrimEnd('\\') + '\\' };
        var dirs = ResolveDirectories(props, null);
        var comps = _db.Query("SELECT `Component`,`Directory_` FROM `Component`")
            .ToDictionary(r => r[0], r => r[1], StringComparer.Ordinal);
        // Each hash is the four parts as 32-bit ints turned into bytes by BitConverter, in the
        // machine's byte order: 16 bytes. An empty or non-numeric part throws.
        var hashes = _db.Query("SELECT `File_`,`HashPart1`,`HashPart2`,`HashPart3`,`HashPart4` FROM `MsiFileHash`")
            .ToDictionary(r => r[0], r => r.Skip(1).SelectMany(h => BitConverter.GetBytes(int.Parse(h))).ToArray(), StringComparer.Ordinal);
        return _db.Query("SELECT `File`,`Component_`,`FileName` FROM `File`")
            .Select(f => (Path.Combine(dirs[comps[f[1]]], MsiDatabase.LongName(f[2])),
                hashes.TryGetValue(f[0], out var h) ? h : null)).ToList();
    }

    /// <summary>One file of a product, by its path relative to the folder the
    /// product's key file is installed to (slash-separated), and the content hash
    /// the MSI carries for it.</summary>
    public (string Target, byte[]? Hash) ProductFile(string installDir, string keyFile, string rel)
    {
        var targets = Targets(installDir);
        var why = ProductFolder(targets.Select(t => t.Target), installDir, keyFile, out var folder);
        if (why != null) throw new InvalidDataException($"The package {why}.");
        // GetFullPath on both sides resolves "." and "..", so rel "bin/../x.dll" is compared as
        // folder\x.dll.
        var want = Path.GetFullPath(Path.Combine(folder, rel.Replace('/', '\\')));
        var matched = targets.Where(t => Path.GetFullPath(t.Target).Equals(want, StringComparison.OrdinalIgnoreCase)).ToList();
        return matched.Count != 1
            ? throw new InvalidDataException($"The package doesn't list {rel} exactly once.")
            : matched[0];
    }

    /// <summary>Copies one file out of an MSI's cabinets to <paramref name="to"/>,
    /// without installing anything else. <paramref name="path"/> is where the file
    /// would be installed under <paramref name="installDir"/>.</summary>
    public void ExtractFile(string installDir, string path, string to, CancellationToken ct)
    {
        var props = new Dictionary<string, string> { ["INSTALLDIR"] = installDir.TrimEnd('\\') + '\\' };
        var dirs = ResolveDirectories(props, null);
        var comps = _db.Query("SELECT `Component`,`Directory_` FROM `Component`")
            .ToDictionary(r => r[0], r => r[1], StringComparer.Ordinal);
        var want = Path.GetFullPath(path);
        var files = _db.Query("SELECT `File`,`Component_`,`FileName`,`Sequence` FROM `File`");
        var found = files.Where(r => Path.GetFullPath(Path.Combine(dirs[comps[r[1]]], MsiDatabase.LongName(r[2]))).Equals(want, StringComparison.OrdinalIgnoreCase)).ToList();
        // The File key must also be unique ignoring case. The cabinet entry below is matched
        // ignoring case, so a second key differing only in case would be written to the same
        // place.
        if (found.Count != 1 || !int.TryParse(found[0][3], out var sequence)
            || files.Count(r => r[0].Equals(found[0][0], StringComparison.OrdinalIgnoreCase)) != 1) throw new InvalidDataException($"The package doesn't list {Path.GetFileName(path)} exactly once.");
        // The cabinet is the one with the smallest LastSequence not below the file's Sequence.
        // With media at 10 and 20, sequence 12 selects the one at 20. Media rows without a cabinet
        // are skipped.
        var media = (_db.Query("SELECT `LastSequence`,`Cabinet` FROM `Media`")
            .Where(r => r[1].Length > 0 && int.TryParse(r[0], out var last) && last >= sequence)
            .OrderBy(r => int.Parse(r[0])).FirstOrDefault())
            ?? throw new InvalidDataException($"The package has no cabinet for {Path.GetFileName(path)}.");
        var temps = new List<string>();
        try
        {
            var cab = media[1].StartsWith('#') ? _db.ExtractStream(media[1][1..], temps)
                : Path.Combine(Path.GetDirectoryName(_db.Location)!, media[1]);
            var key = found[0][0];
            CabExtractor.Extract(cab, name => name.Equals(key, StringComparison.OrdinalIgnoreCase) ? to : null, null, ct);
        }
        finally { foreach (var d in temps) FileDelete.Try(d); }
        if (!File.Exists(to))
            throw new InvalidDataException($"{Path.GetFileName(path)} was not in {media[1]}.");
    }

    // A component condition is either empty or a single PROPERTY = "value" comparison.
    static bool Condition(string condition, IReadOnlyDictionary<string, string> props)
    {
        if (condition.Length == 0) return true;
        var m = ConditionRx.Match(condition);
        // Names and values compare case-sensitively, and a property that isn't set fails the
        // condition.
        return m.Success && props.TryGetValue(m.Groups[1].Value, out var v) && v == m.Groups[2].Value;
    }

    Dictionary<string, string> ResolveDirectories(Dictionary<string, string> props, Sandbox? sandbox)
    {
        var rows = _db.Query("SELECT `Directory`,`Directory_Parent`,`DefaultDir` FROM `Directory`")
            .ToDictionary(r => r[0], r => r, StringComparer.Ordinal);
        // The standard folders, taken from the same special folders Windows
        // Installer itself uses; INSTALLDIR comes from the properties.
        string Sys(Environment.SpecialFolder f) => AppPaths.Special(f).TrimEnd('\\') + '\\';
        // TARGETDIR is the root of INSTALLDIR, so @"D:\Games\X\" gives @"D:\".
        var known = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ProgramFilesFolder"] = Sys(Environment.SpecialFolder.ProgramFilesX86),
            ["CommonFilesFolder"] = Sys(Environment.SpecialFolder.CommonProgramFilesX86),
            ["ProgramMenuFolder"] = Sys(Environment.SpecialFolder.CommonPrograms),
            ["StartMenuFolder"] = Sys(Environment.SpecialFolder.CommonStartMenu),
            ["DesktopFolder"] = Sys(Environment.SpecialFolder.CommonDesktopDirectory),
            ["SystemFolder"] = Sys(Environment.SpecialFolder.SystemX86),
            ["WindowsFolder"] = Sys(Environment.SpecialFolder.Windows),
            ["TARGETDIR"] = Path.GetPathRoot(props["INSTALLDIR"])!,
        };
        // Each redirected folder is a subfolder named after its key, as in
        // sandbox.Folder\DesktopFolder\.
        if (sandbox != null)
        {
            // Under a sandbox the menu and desktop folders are redirected into the
            // sandbox's own folder.
            foreach (var f in new[] { "ProgramMenuFolder", "StartMenuFolder", "DesktopFolder" })
                known[f] = Path.Combine(sandbox.Folder, f) + '\\';
        }
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in rows.Keys) Resolve(key, 0);
        return result;

        string Resolve(string key, int depth)
        {
            if (result.TryGetValue(key, out var done)) return done;
            // Results are memoised, so each key is resolved once. Past depth 64 the parent chain
            // is taken as a cycle.
            if (depth > 64) throw new InvalidDataException("The package's folder table loops.");
            string value;
            // Only INSTALLDIR is taken from the properties; no other property moves a folder.
            if (props.TryGetValue(key, out var set) && key == "INSTALLDIR") value = set;
            else if (known.TryGetValue(key, out var sys)) value = sys;
            else if (rows.TryGetValue(key, out var row) && row[1].Length > 0)
            {
                var name = MsiDatabase.LongName(row[2]);
                var parent = Resolve(row[1], depth + 1);
                // A DefaultDir of "." or empty names the parent folder itself. Every resolved
                // folder ends in a backslash.
                value = name is "." or "" ? parent : Path.Combine(parent, name) + '\\';
            }
            else throw new InvalidDataException($"The package names an unknown folder: {key}");
            return result[key] = value;
        }
    }

    /// <summary>Resolves the property and file references a registry value carries.</summary>
    string FormatValue(string s, Dictionary<string, string> props, Dictionary<string, string> dirs,
        Dictionary<string, (string Target, long Size)> files)
    {
        // One pass, no nesting: brackets inside a substituted value are left as they are. A
        // reference that resolves to nothing becomes empty.
        return TokenRx.Replace(s, m =>
        {
            var name = m.Groups[1].Value;
            // "[~]" is a null character, "[\x]" the escaped character itself.
            if (name == "~") return "\0";
            if (name.StartsWith('\\') && name.Length == 2) return name[1..];
            // '#' and '!' both give the file's full target path.
            if (name.StartsWith('#') || name.StartsWith('!'))
                return files.TryGetValue(name[1..], out var f) ? f.Target : "";
            if (name.StartsWith('$')) return ComponentDir(name[1..], dirs) ?? "";
            if (name.StartsWith('%')) return Environment.GetEnvironmentVariable(name[1..]) ?? "";
            if (dirs.TryGetValue(name, out var dir)) return dir;
            return props.TryGetValue(name, out var value) ? value : "";
        });
    }

    string? ComponentDir(string component, Dictionary<string, string> dirs)
    {
        var r = _db.Query("SELECT `Component`,`Directory_` FROM `Component`")
            .FirstOrDefault(c => c[0] == component);
        return r != null && dirs.TryGetValue(r[1], out var d) ? d : null;
    }

    private static readonly Regex TokenRx = new(@"\[(\\.|[^\[\]]*)\]");

    private static readonly Regex ConditionRx = new(@"^\s*([A-Za-z_][A-Za-z0-9_.]*)\s*=\s*""([^""]*)""\s*$");

    private static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "_Validation", "AdminExecuteSequence", "AdminUISequence", "AdvtExecuteSequence", "AppSearch",
        "Binary", "CheckBox", "Class", "ComboBox", "Component", "Control", "ControlCondition",
        "ControlEvent", "CreateFolder", "CustomAction", "Dialog", "Directory", "Error",
        "EventMapping", "Feature", "FeatureComponents", "File", "Icon", "InstallExecuteSequence",
        "InstallUISequence", "LaunchCondition", "ListBox", "ListView", "Media", "MsiFileHash",
        "ProgId", "Property", "RadioButton", "Registry", "RegLocator", "RemoveFile", "Shortcut",
        "Signature", "TextStyle", "TypeLib", "UIText", "ActionText", "Upgrade",
    };

    private static readonly HashSet<string> KnownActions = new(StringComparer.Ordinal)
    {
        "SetNEEDDIRECTPLAY", "EnableDirectPlay",
    };

    private static readonly HashSet<string> KnownRoots = new(StringComparer.Ordinal)
    {
        "TARGETDIR", "ProgramFilesFolder", "CommonFilesFolder", "ProgramMenuFolder",
        "StartMenuFolder", "DesktopFolder", "SystemFolder", "WindowsFolder",
    };

    /// <summary>
    /// Where to put what the package writes: the registry key its values go under
    /// and the folder its menu and desktop shortcuts go to.
    /// </summary>
    public sealed record Sandbox(string RegistryKey, string Folder);

    /// <summary>
    /// What the uninstall record is written with: the uninstaller, the install
    /// folder and source, and the optional keys and value it also records.
    /// </summary>
    public sealed record UninstallSetup(string UninstallerExe, string Folder,
        string InstallSource, string? RegionKey = null, string? FolderValue = null,
        string? SettingsKey = null);

    public sealed record Result(int Files, long Bytes,
        int RegistryValues, int Classes, int TypeLibs, int Shortcuts,
        int ProgIds = 0, bool Uninstall = false)
    {
        /// <summary>
        /// The uninstall record counts as one.
        /// </summary>
        public int Written => RegistryValues + Classes + TypeLibs + ProgIds + Shortcuts + (Uninstall ? 1 : 0);
    }
}
