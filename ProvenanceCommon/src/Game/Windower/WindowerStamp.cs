namespace Provenance.Common.Game.Windower;

// A file's size and times, for telling whether it changed between two reads. Known is false when the
// file couldn't be read at all.
internal readonly record struct WindowerStamp(bool Known, bool Exists, long Length, long Write, long Created)
{
    public static WindowerStamp Of(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing file is still known, so two reads of it match. A failed read gives
            // default, which never matches.
            return info.Exists ? new(true, true, info.Length, info.LastWriteTimeUtc.Ticks, info.CreationTimeUtc.Ticks) : new(true, false, 0, 0, 0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return default; }
    }

    // Two stamps only match when both were read.
    public bool Same(WindowerStamp other) => Known && other.Known && this == other;
}
