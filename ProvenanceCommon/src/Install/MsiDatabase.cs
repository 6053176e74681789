using System.Text;
using Provenance.Common.IO;
using static Provenance.Common.Win32.Msi;

namespace Provenance.Common.Install;

/// <summary>A Windows Installer database, opened through MSI's own API.</summary>
public sealed class MsiDatabase : IDisposable
{
    // MSI reports a query on a table that doesn't exist as ERROR_BAD_QUERY_SYNTAX.
    private const uint BadQuerySyntax = 1615;

    private readonly nint _db;

    /// The full path of the package.
    public string Location { get; }

    /// Opens the package at `path` read-only.
    public MsiDatabase(string path)
    {
        Location = Path.GetFullPath(path);
        // A persist mode of zero is MSIDBOPEN_READONLY.
        if (MsiOpenDatabaseW(Location, nint.Zero, out _db) != MsiError.Success)
            throw new InvalidDataException($"{Path.GetFileName(path)} is not a readable installer package.");
    }

    public void Dispose() => MsiCloseHandle(_db);

    /// Every row a query returns, with each field read as text. A table that doesn't exist gives an
    /// empty list.
    public List<string[]> Query(string sql)
    {
        var rows = new List<string[]>();
        switch (MsiDatabaseOpenViewW(_db, sql, out var view))
        {
            case BadQuerySyntax:
                return rows; // an optional table (`Media` when there are no cabinets) is just absent
            case var r when r != MsiError.Success:
                throw Unreadable(r);
        }

        try
        {
            uint r;
            if ((r = MsiViewExecute(view, nint.Zero)) != MsiError.Success) throw Unreadable(r);

            while ((r = MsiViewFetch(view, out var rec)) != MsiError.NoMoreData)
            {
                if (r != MsiError.Success) throw Unreadable(r);

                try
                {
                    // Field 0 is skipped, since an MSI record's data fields are numbered from 1.
                    var fields = new string[MsiRecordGetFieldCount(rec)];
                    for (var f = 0; f < fields.Length; f++) fields[f] = RecordString(rec, (uint)(f + 1));
                    rows.Add(fields);
                }
                finally
                {
                    // Each record is closed before the next fetch, even when reading a field
                    // throws.
                    MsiCloseHandle(rec);
                }
            }
        }
        finally
        {
            MsiCloseHandle(view);
        }

        return rows;
    }

    private static InvalidDataException Unreadable(uint error) =>
        new($"The package could not be read (error {error}).");

    /// The long name from MSI's `short|long` form. Anything from a `:` onward is dropped first.
    internal static string LongName(string s)
    {
        // For `FOO~1.TXT|Foo Bar.txt:x` this leaves `FOO~1.TXT|Foo Bar.txt`, and the next line
        // gives `Foo Bar.txt`. A name with no `|` is kept whole.
        if (s.IndexOf(':') is >= 0 and var drop) s = s[..drop];
        return s.IndexOf('|') is < 0 ? s : s[(s.IndexOf('|') + 1)..];
    }

    /// Copies the stream in the first field of the query's first row into `dest`. Returns false when
    /// the query can't be run or finds no row. `parameter`, when given, fills the query's `?`. `dest` is
    /// written to but never closed here.
    internal bool CopyStream(string sql, Stream dest, string? parameter = null)
    {
        if (MsiDatabaseOpenViewW(_db, sql, out var view) != MsiError.Success) return false;
        var args = parameter is null ? nint.Zero : MsiCreateRecord(1);

        try
        {
            // A fetch that finds no row fails here too, which is how an empty result gives false.
            if ((parameter is not null && MsiRecordSetStringW(args, 1, parameter) != MsiError.Success)
                || MsiViewExecute(view, args) != MsiError.Success
                || MsiViewFetch(view, out var rec) != MsiError.Success)
                return false;

            try
            {
                var buf = new byte[65536];
                while (true)
                {
                    // Reset on each pass: it goes in as the buffer's size and comes back as the
                    // number of bytes read.
                    var size = (uint)buf.Length;
                    // A read that fails is not end of stream, which is what `size == 0` means.
                    if (MsiRecordReadStream(rec, 1, buf, ref size) != MsiError.Success)
                        throw Shown.Mark(new IOException("Provenance couldn't read part of an installer package. Try again."));

                    if (size == 0) break;
                    dest.Write(buf, 0, (int)size);
                }
            }
            finally
            {
                MsiCloseHandle(rec);
            }
        }
        finally
        {
            if (args != nint.Zero) MsiCloseHandle(args);
            MsiCloseHandle(view);
        }

        return true;
    }

    /// Writes the embedded stream `name` next to the package as `<name>.provenance`. The file is added
    /// to `temps` before it is written.
    internal string ExtractStream(string name, List<string> temps)
    {
        var path = Path.Combine(Path.GetDirectoryName(Location)!, name + ".provenance");
        // Listed before the write, so a partly written file from a failed copy is still known to
        // the caller.
        temps.Add(path);
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
        if (!CopyStream("SELECT `Data` FROM `_Streams` WHERE `Name`=?", file, name))
            throw new InvalidDataException($"The package has no embedded cabinet {name}.");
        return path;
    }

    /// Copies `sourceMsi` to `targetMsi` and removes the streams of its embedded cabinets from the copy.
    /// Embedded cabinets are the `Media` entries whose `Cabinet` starts with `#`.
    public static void WithoutEmbeddedCabinets(string sourceMsi, string targetMsi)
    {
        List<string> embedded;
        // A `Cabinet` of `#Data1.cab` names the stream `Data1.cab`. Several `Media` rows may share
        // one cabinet. Distinct keeps it from being looked up twice, because the second lookup
        // would find the row already gone and throw.
        using (var package = new MsiDatabase(sourceMsi))
            embedded = package.Query("SELECT `Cabinet` FROM `Media`")
                .Select(r => r[0])
                .Where(c => c.StartsWith('#'))
                .Select(c => c[1..])
                .Distinct(StringComparer.Ordinal).ToList();

        var target = Path.GetFullPath(targetMsi);
        var dir = Path.GetDirectoryName(target)!;
        // Made first, since listing a directory that doesn't exist throws. The `.tmp` check below
        // is needed because a pattern with a three-letter extension also matches longer ones such
        // as `.tmpx`.
        Directory.CreateDirectory(dir);
        // Temporaries left over from an earlier build of the same target.
        foreach (var p in Directory.EnumerateFiles(dir, Path.GetFileName(target) + ".*.tmp")
                                   .Where(f => f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)))
            FileDelete.Try(p);
        AtomicFile.Build(target, tmp =>
        {
            File.Copy(sourceMsi, tmp);
            // File.Copy keeps the source's read-only attribute, which would stop MSI from opening
            // the copy for writing.
            AtomicFile.ClearReadOnly(tmp);
            // Transacted: nothing reaches the file until MsiDatabaseCommit, so a failure partway
            // leaves no half-stripped package.
            Check(MsiOpenDatabaseW(tmp, /* MSIDBOPEN_TRANSACT */ 1, out var m), "open");

            try
            {
                foreach (var cabinet in embedded)
                {
                    Check(MsiDatabaseOpenViewW(m, "SELECT `Name`,`Data` FROM `_Streams` WHERE `Name`=?",
                        out var view), "view");

                    var args = MsiCreateRecord(1);

                    try
                    {
                        Check(MsiRecordSetStringW(args, 1, cabinet), "name");
                        Check(MsiViewExecute(view, args), "query");

                        var fetched = MsiViewFetch(view, out var row);
                        // Checked before Check, so a missing cabinet gets its own message.
                        if (fetched == MsiError.NoMoreData)
                            throw new InvalidDataException($"The package has no embedded cabinet {cabinet}.");

                        Check(fetched, "fetch");

                        try
                        {
                            // Deleting the `_Streams` row takes the cabinet's data out of the package.
                            Check(MsiViewModify(view, /* MSIMODIFY_DELETE */ 6, row), $"delete {cabinet}");
                        }
                        finally
                        {
                            MsiCloseHandle(row);
                        }
                    }
                    finally
                    {
                        MsiCloseHandle(args);
                        MsiCloseHandle(view);
                    }
                }

                Check(MsiDatabaseCommit(m), "commit");
            }
            finally
            {
                MsiCloseHandle(m);
            }
        });
    }

    /// A record field as text, or an empty string when it can't be read. `field` is 1-based.
    private static string RecordString(nint rec, uint field)
    {
        var len = 0u;
        var buf = new StringBuilder(1);
        // On ERROR_MORE_DATA, `len` holds the length needed, not counting the terminator.
        var res = MsiRecordGetStringW(rec, field, buf, ref len);
        // The extra one is room for the terminator. A 3-character field reports 3, so the buffer
        // and `len` become 4.
        if (res == MsiError.MoreData) buf = new StringBuilder((int)++len);
        if (res == MsiError.MoreData) res = MsiRecordGetStringW(rec, field, buf, ref len);
        return res != MsiError.Success ? "" : buf.ToString();
    }

    // Throws when an MSI call made while rewriting a package fails.
    internal static void Check(uint r, string step)
    {
        if (r != MsiError.Success)
            throw new InvalidDataException($"The package's cabinets could not be removed ({step}: error {r}).");
    }
}
