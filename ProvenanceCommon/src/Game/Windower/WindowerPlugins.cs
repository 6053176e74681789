using System.Buffers.Binary;
using Provenance.Common.Game.ThirdParty;

namespace Provenance.Common.Game.Windower;

/// <summary>
/// Finds all of the Windower plugin dlls in a folder and works out what each of them is. </summary>
public static class WindowerPlugins
{
    /// <summary>
    /// The functions every Windower plugin exports. </summary>
    private static readonly IReadOnlyList<string> RequiredExports = ["GetInterfaceVersion", "CreateInstance"];

    /// <summary>
    /// Every plugin in the manifest or in the plugins folder. </summary>
    public static IReadOnlyList<WindowerPluginInfo> Scan(string windowerDir) =>
        Scan(windowerDir, null);

    /// <summary>
    /// With a null cache every dll is read from disk on each call; with one, each read goes through
    /// the cache.
    /// </summary>
    internal static IReadOnlyList<WindowerPluginInfo> Scan(string windowerDir, WindowerScanCache cache)
    {
        var dir = Path.Combine(windowerDir, "plugins");

        (string, FileInfo) Entry(FileInfo f) =>
            (Path.Combine(dir, f.Name), f);

        // Null means the file could not be loaded as a PE image, so nothing about it is known.
        PeFacts? Read((string, FileInfo) f)
        {
            if (cache != null)
                return cache.Pe(f.Item1, f.Item2);

            var pe = PeFile.Load(f.Item1);

            if (pe != null)
                return Facts(pe);

            return null;
        }

        List<(string path, FileInfo?)> dlls = [];
        try
        {
            // A missing plugins folder, or one that can't be listed, gives an empty list rather
            // than an error.
            dlls = Directory.Exists(dir) ? [.. new DirectoryInfo(dir).EnumerateFiles("*.dll").Select(Entry)] : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            dlls = [];
        }

        // A saved entry for a plugin that has since been removed is of no use to anybody.
        cache?.KeepPlugins(dlls.Select(f => f.Item2!.Name).ToHashSet(StringComparer.Ordinal));

        // Only names whose extension is exactly .dll are kept, whatever the search pattern let
        // through. Names are matched without case, so of two files that differ only in case, the
        // first listed wins.
        var onDisk = dlls
            .Where(f => Path.GetExtension(f.path).Equals(".dll", StringComparison.OrdinalIgnoreCase))
            .GroupBy(f => Path.GetFileNameWithoutExtension(f.path), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        List<WindowerPluginInfo> output = [];

        // The plugins Windower keeps its own list of. Ones that aren't on disk are shown too, as not installed.
        foreach (var m in WindowerManifest.LoadCached(windowerDir)?.Plugins ?? [])
        {
            // A name the manifest lists twice is shown once, from its first entry.
            if (output.Any(p => p.Listing.Key.Equals(m.Name, StringComparison.OrdinalIgnoreCase)))
                continue;

            // Removing the match here leaves only unlisted dlls for the second loop. When there is
            // no match, found is the default and its path is null.
            onDisk.Remove(m.Name, out var found);
            var path = found.path!;
            var file = path != null ? Read(found!) : null;
            var version = file?.Version;

            // A listed plugin that isn't on disk still counts as a Windower plugin. The version
            // shown is the file's own where it could be read, else the manifest's.
            output.Add(new WindowerPluginInfo
            {
                Listing = new AddonListing(m.Name, m.Name, (version ?? m.Version)?.ToString(), null,
                    string.IsNullOrWhiteSpace(m.Description) ? null : m.Description, path),
                Installed = path != null,
                IsWindowerPlugin = path == null || (file?.IsPlugin ?? false),
                InManifest = true,
                ManifestVersion = m.Version,
                FileVersion = version,
                Required = m.Required,
                Hidden = m.Hidden,
                HasResources = m.Resources,
                InterfaceVersion = file?.Interface,
            });
        }

        // Any other dll in the plugins folder, in name order.
        foreach (var (name, found) in onDisk.OrderBy(d => d.Key, StringComparer.OrdinalIgnoreCase))
        {
            var file = Read(found!);

            output.Add(new WindowerPluginInfo
            {
                Listing = new AddonListing(name, name, file?.Version?.ToString(), null, null, found.path),
                Installed = true,
                IsWindowerPlugin = file is { IsPlugin: true },
                FileVersion = file?.Version,
                InterfaceVersion = file?.Interface,
            });
        }

        // A plugin built for another interface than the installed LuaCore is either older than it or needs a newer Windower.
        var asked = output.FirstOrDefault(p => p.Installed && p.Listing.Key.Equals("LuaCore", StringComparison.OrdinalIgnoreCase))?.InterfaceVersion;
        // Without an installed LuaCore whose interface could be read, nothing is flagged.
        if (asked is { } want)
        {
            for (var i = 0; i < output.Count; i++)
            {
                var p = output[i];
                // Required plugins and ones whose interface couldn't be read are never flagged.
                // For example, 0x04010000 against a LuaCore of 0x04020000 is Outdated.
                if (p != null && p.Installed && p.IsWindowerPlugin && !p.Required && p.InterfaceVersion is { } v && v != want)
                    output[i] = output[i] with { Outdated = v < want, NeedsNewerWindower = v > want };
            }
        }

        return output;
    }

    /// <summary>
    /// What a Windower plugin's <c>GetInterfaceVersion</c> is called in the gui. </summary>
    public static string InterfaceName(uint v) =>
        v >> 16 == 4 ? "an older version of Windower 4" : $"Windower {v >> 24}.{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}";

    /// <summary>
    /// Is this a Windower plugin dll? The check that decides whether an add-on on disk is one of them. </summary>
    public static bool IsWindowerPlugin(string dllPath) => IsPlugin(PeFile.Load(dllPath));

    /// <summary>
    /// Only 32-bit x86 images that export both functions count.
    /// </summary>
    internal static bool IsPlugin(PeFile? pe) =>
        pe != null && pe.Machine == PeFile.MachineI386 && RequiredExports.All(pe.Exports.ContainsKey);

    /// <summary>
    /// Everything that's read from a file on disk about which plugin it is. </summary>
    internal static PeFacts Facts(PeFile pe) =>
        IsPlugin(pe) ? new PeFacts(true, pe.FileVersion, InterfaceVersion(pe)) : new PeFacts(false, pe.FileVersion);

    /// <summary>
    /// What a Windower plugin's <c>GetInterfaceVersion</c> returns, read out of its machine code. It comes down to
    /// <c>mov eax, imm32; ret</c>, sometimes through a thunk that jumps to another address, sometimes inside a
    /// <c>push ebp; mov ebp, esp</c> ... <c>pop ebp</c> frame. Anything else is left out rather than reported as 0.
    /// </summary>
    internal static uint? InterfaceVersion(PeFile pe)
    {
        if (!pe.Exports.TryGetValue("GetInterfaceVersion", out var rva))
            return null;

        var addr = (ulong)rva;
        // At most three hops, so a chain or loop of jumps can't run on forever; a fourth thunk
        // gives null.
        for (var hop = 0; hop < 4; hop++)
        {
            // Fewer than 16 bytes may come back, which is why every read below checks the length
            // first.
            var bytes = pe.AtRva(addr, 16);

            // A thunk. E9 takes the displacement from the end of the five bytes.
            if (bytes.Length >= 5 && bytes[0] == 0xE9)
            {
                // A jump at 0x1000 with displacement 0x20 lands on 0x1025. In unchecked arithmetic
                // a negative displacement wraps round to a backward address.
                addr = addr + 5 + (ulong)BinaryPrimitives.ReadInt32LittleEndian(bytes[1..]);
                continue;
            }

            // push ebp; mov ebp, esp precede the real one.
            var o = bytes.Length >= 3 && bytes[0] == 0x55 && bytes[1] == 0x8B && bytes[2] == 0xEC ? 3 : 0;
            // B8 is mov eax, imm32: the opcode, four immediate bytes, and at least one byte after
            // them.
            if (bytes.Length < o + 6 || bytes[o] != 0xB8)
                return null;
            // Bytes B8 00 00 02 04 read as 0x04020000.
            var v = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(o + 1)..]);

            var i = o + 5;
            if (o == 3)
            {
                // pop ebp closes the frame.
                if (bytes.Length <= i || bytes[i] != 0x5D)
                    return null;
                i++;
            }
            // C3 is ret; any other instruction here means the value may not be what is returned.
            if (bytes.Length <= i || bytes[i] != 0xC3)
                return null;

            return v;
        }

        return null;
    }
}
