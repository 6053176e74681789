using Provenance.Common.PolFormat;

namespace Provenance.Common.Social;

/// <summary>
/// Whether the active handle is the one the group member of this account uses there.
/// </summary>
public sealed record GroupHandleCheck(PolHandle? To, string MemberHandle, string Question)
{
    public const string Title = "Switch Handle";
    /// <summary>
    /// {0} is the active handle's name, {1} the member's.
    /// </summary>
    public const string QuestionText = "The active handle \"{0}\" is not registered with the selected group.\nSwitch to the registered handle \"{1}\"?";
    public const string MissingText = "Provenance can't find the handle \"{0}\" on this PlayOnline account, so it can't switch to it.";

    /// <summary>Shown when the member's handle is not in the list at all.</summary>
    public string? Problem => To is not null ? null
        : string.Format(MissingText, MemberHandle);

    /// <summary>Null when the group has no member of mine with a known slot, no handle is active, or the active one is already on that slot.</summary>
    public static GroupHandleCheck? For(PolSocialSnapshot snap, PolGroup group)
    {
        // A negative Slot means the switch slot is unknown.
        if (group.Members.FirstOrDefault(m => m.Mine) is not { Slot: >= 0 } mine) return null;  // no member of mine, or the switch slot unknown
        if (snap.Handles.FirstOrDefault(h => h.Active) is not { } active || active.Slot == mine.Slot) return null; // unknown, or already right
        // To is null unless a handle matches both the slot and the member's key; Problem then
        // explains it.
        return new(snap.Handles.FirstOrDefault(h => h.Slot == mine.Slot && h.Key == mine.Hid),
            mine.Name, string.Format(QuestionText, active.Name, mine.Name));
    }
}
