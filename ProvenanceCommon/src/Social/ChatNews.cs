/*
 * News found while merging a capture: a notice, invitation, friend request or message.
 */
namespace Provenance.Common.Social;

public sealed record ChatNews(ChatNewsKind Kind, string From, string Text = "", int Mid = 0,
    bool InGame = false);
