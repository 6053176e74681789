using Provenance.Common.Hook;
using Provenance.Common.Social;

namespace Provenance.Wpf.ViewModels.Social;

/// <summary>
/// The mutable per-login social feature state, shared as a single instance so every handler
/// reads and writes the same data. It is plain reference state, not ObservableObject: nothing binds to it.
/// </summary>
internal sealed class SocialSession
{
    public SocialSession()
    {
        // Sends is assigned first because ChatSync receives it, so both share one queue; swapping
        // these lines would pass ChatSync a null queue.
        Sends = new MailSendQueue();
        Sync = new ChatSync(Sends);
    }

    public PolSocialSnapshot Last { get; set; } = PolSocialSnapshot.Empty;
    /// <summary>
    /// Starts true, so the friends list counts as stale until something first clears it.
    /// </summary>
    public bool FriendsDirty { get; set; } = true;

    public AnsweredRequests? Remembered { get; set; }
    public HashSet<int> AckPending { get; } = new();
    public HashSet<int> Answered { get; } = new();
    public HashSet<int> Answering { get; } = new();

    public HashSet<int> ShownRequests { get; } = new();
    /// <summary>
    /// Settable, unlike the other sets: a replacing set brings its own comparer, so name matching
    /// then follows that set's rules.
    /// </summary>
    public HashSet<string> OnlineFriends { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Drafts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, (long ContentId, long Delta)> Held { get; } = new(StringComparer.Ordinal);

    public PolStatus? RequestedStatus { get; set; }
    public DateTime RequestedAt { get; set; }
    public string? PopError { get; set; }
    public DateTime PopErrorUntil { get; set; }

    public HookJobWatch Edit { get; } = new();
    public HookJobWatch Picture { get; } = new();

    public ChatStore? Chat { get; set; }
    public MailSendQueue Sends { get; }
    public ChatSync Sync { get; }

    public DateTime? PresenceQuietUntil { get; set; }
    public Dictionary<string, PolFfxiProfile> OwnCharacterProfiles { get; } = new(StringComparer.Ordinal);
}
