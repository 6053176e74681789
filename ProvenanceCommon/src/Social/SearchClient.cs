using System.Net.Sockets;
using System.Security.Cryptography;

namespace Provenance.Common.Social;

/// <summary>One character a search server listed: its id, its area, its name, and the flags and
/// language the entry carried.</summary>
public sealed record SearchEntry(uint Id, int Area, string Name, uint Flags1, uint Flags2, uint Language);

/// <summary>What a search server said: every entry of its replies when it answered, why not when it
/// didn't.</summary>
public sealed record SearchAnswer(bool Ok, IReadOnlyList<SearchEntry> Entries, string Reason)
{
    public static SearchAnswer Failed(string reason) => new(false, [], reason);
}

/// <summary>Asks one search server about a list of characters over TCP: one request, then replies
/// read until the final one.</summary>
public static class SearchClient
{
    /// <summary>How long a whole question may take, the connection included.</summary>
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

    public static async Task<SearchAnswer> AskAsync(SearchEndpoint at, IReadOnlyList<uint> ids, TimeSpan limit,
        CancellationToken ct)
    {
        using var time = CancellationTokenSource.CreateLinkedTokenSource(ct);
        time.CancelAfter(limit);
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(at.Host, at.Port, time.Token).ConfigureAwait(false);
            var stream = tcp.GetStream();
            // A fresh key half and `x` per question, so a reply can only be read by the one who asked.
            var half = RandomNumberGenerator.GetBytes(4);
            var x = RandomNumberGenerator.GetBytes(4);
            await stream.WriteAsync(SearchPackets.BuildIdList(ids, half, x), time.Token).ConfigureAwait(false);

            var entries = new List<SearchEntry>();
            for (var i = 0; i < SearchPackets.MaxPackets; i++)
            {
                var head = new byte[4];
                await stream.ReadExactlyAsync(head, time.Token).ConfigureAwait(false);
                var length = SearchPackets.ReplyLength(head);
                if (length == 0)
                    return SearchAnswer.Failed("a reply of no known size");
                var packet = new byte[length];
                head.CopyTo(packet, 0);
                await stream.ReadExactlyAsync(packet.AsMemory(4), time.Token).ConfigureAwait(false);
                if (!SearchPackets.TryRead(packet, x, out var read))
                    return SearchAnswer.Failed("a reply that didn't read");
                entries.AddRange(read!.Entries);
                if (read.Final)
                    return new SearchAnswer(true, entries, "");
            }
            return SearchAnswer.Failed("more replies than a search gives");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return SearchAnswer.Failed("no answer in time");
        }
        catch (SocketException e)
        {
            return SearchAnswer.Failed(e.SocketErrorCode.ToString());
        }
        catch (Exception e) when (e is IOException or EndOfStreamException)
        {
            return SearchAnswer.Failed("the connection closed");
        }
    }
}
