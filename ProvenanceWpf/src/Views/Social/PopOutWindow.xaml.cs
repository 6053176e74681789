using Provenance.Common.Settings;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Social;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Provenance.Wpf.Views.Social;

/// <summary>
/// One conversation in its own window, shown through the same <see cref="ConversationView"/>
/// as the main window's social screen.
/// </summary>
public partial class PopOutWindow : AppWindow
{
    /// <summary>The conversation this window shows.</summary>
    public PoppedConversation Conversation { get; }

    /// <summary>
    /// Handlers attached here go on the conversation and the social view-model, which outlive this
    /// window, so the Closed handler below removes each one.
    /// </summary>
    public PopOutWindow(PoppedConversation conversation)
    {
        Conversation = conversation;
        InitializeComponent();
        Bar.UpperCase = false;
        Bar.Title = conversation.Title;
        conversation.PropertyChanged += OnConversationChanged;

        SocialViewModel social = conversation.Messages.Social;
        social.MessageReceived += OnMessageLanded;

        // Whether this window is on screen is reported as it changes; minimized counts as hidden.
        IsVisibleChanged += (_, _) => ReportVisible();
        // Minimizing leaves IsVisible true, so a state change must also be reported.
        StateChanged += (_, _) => ReportVisible();

        // Tell the view-model whenever the user brings this window up.
        Activated += (_, _) => social.PopOutUsed(conversation);

        // Report visibility once loaded and focus the compose box when shown activated.
        Loaded += (_, _) =>
        {
            ReportVisible();
            if (ShowActivated)
            {
                // Skipped when the window was shown without activation, so focus stays where it
                // was.
                Pane.FocusCompose();
            }
        };

        TaskbarFlash.StopWhenAppActivated(this);

        // Detaching keeps the longer-lived objects from holding this window and stops flashes for
        // a closed conversation.
        Closed += (_, _) =>
        {
            conversation.PropertyChanged -= OnConversationChanged;
            social.MessageReceived -= OnMessageLanded;
            social.PopOutClosed(conversation);
        };
    }

    private void OnConversationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PoppedConversation.Title))
        {
            Bar.Title = Conversation.Title;
        }
    }

    /// <summary>Tells the conversation whether this window is on the user's screen.</summary>
    private void ReportVisible() => Conversation.Messages.ConversationVisible = IsVisible && WindowState != WindowState.Minimized;

    /// <summary>Flashes the taskbar when this conversation's friend sends a message while the window is behind.</summary>
    private void OnMessageLanded(string who, string a)
    {
        // The social view-model raises this for every friend's message, so only the friend of this
        // conversation counts, compared ignoring case.
        if (!string.Equals(Conversation.Friend.Name, who, System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Only when message notices are set to flash.
        if (!Conversation.Messages.Social.Flashes(Common.Settings.NoticeKind.Message))
        {
            return;
        }

        TaskbarFlash.StartIfBehind(this);
    }

    /// <summary>Puts the conversation back into the main window.</summary>
    internal void PutBack() => Conversation.Messages.Social.PopIn(Conversation);
}
