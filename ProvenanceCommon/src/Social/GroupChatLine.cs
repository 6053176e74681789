namespace Provenance.Common.Social;

/// <summary>One line of a group chat.</summary>
public sealed record GroupChatLine(long Seq, long Time, int From, bool Me, string Name, string Text);
