namespace Provenance.Common.Social;

using Provenance.Common.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Requests this profile has already given an answer for, so one is answered once across windows.
///
/// The record is kept per profile in an encrypted file for <see cref="Keep"/>, so separate processes share it.
/// Entries written by another process since the last read are merged in before saving, and nothing is saved
/// while the file still cannot be read.
/// </summary>
public sealed class AnsweredRequests
{
    public static readonly TimeSpan Keep = TimeSpan.FromDays(30);
    private static readonly byte[] Entropy = "Provenance PlayOnline answered requests v1"u8.ToArray();

    private readonly EncryptedJsonFile<Dictionary<string, long>>? _file;
    private readonly Dictionary<string, long> _seen = new(StringComparer.Ordinal);
    private bool _closed;

    public AnsweredRequests(string profileId, string? root, DateTime now)
    {
        root ??= AppPaths.UserData is { } user ? Path.Combine(user, "messages") : null;
        if (root is null)
        {
            return;
        }

        _file = new EncryptedJsonFile<Dictionary<string, long>>(
            Path.Combine(root, profileId + ".answered.dat"), Entropy, "Messages", setAsideUnreadable: false);
        if (_file.Load(wait: true) is { } stored)
        {
            foreach ((string key, long time) in stored)
            {
                _seen[key] = time;
            }
        }

        Prune(now);
    }

    public void Discard() => _closed = true;

    public int Count => _seen.Count;

    public static string Identity(PolMessage m) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{m.FromKey}|{m.FromSlot}|{m.Seq}|{m.Time}|{m.ToKey}"))).Substring(0, 32);

    public bool Has(PolMessage m) => m.FromKey.Length > 0 && _seen.ContainsKey(Identity(m));

    public void Add(PolMessage m, DateTime now)
    {
        if (m.FromKey.Length == 0)
        {
            return;
        }

        _seen[Identity(m)] = new DateTimeOffset(now, TimeSpan.Zero).ToUnixTimeSeconds();
        if (_closed)
        {
            return;
        }

        if (_file is { Unread: true })
        {
            if (_file.Load(wait: false) is { } later)
            {
                foreach ((string key, long time) in later)
                {
                    _ = _seen.TryAdd(key, time);
                }
            }

            if (_file.Unread)
            {
                return;
            }
        }

        Prune(now);
        _file?.Save(_seen);
    }

    private void Prune(DateTime now)
    {
        long cutoff = new DateTimeOffset(now, TimeSpan.Zero).Add(-Keep).ToUnixTimeSeconds();
        foreach (string key in _seen.Where(p => p.Value < cutoff).Select(p => p.Key).ToList())
        {
            _ = _seen.Remove(key);
        }
    }
}
