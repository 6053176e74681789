/*
 * Names where a notice points: None, Chat, Friends or GroupChat.
 */
namespace Provenance.Wpf.ViewModels.Main;

public enum NoticeTarget
{
    None,
    Chat,
    Friends,
    GroupChat,
}
