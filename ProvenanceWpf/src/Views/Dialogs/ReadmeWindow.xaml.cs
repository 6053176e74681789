using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Provenance.Common.Game.ThirdParty;
using Provenance.Wpf.Controls;
using Provenance.Wpf.Services;
using Serilog;

namespace Provenance.Wpf.Views.Dialogs;

/// <summary>
/// A window for reading a text file or readme, as plain text or as markdown, in the colours of whatever theme is
/// applied rather than the default grey text box.
/// </summary>
public partial class ReadmeWindow : AppWindow
{
    public ReadmeWindow(
        string title,
        string text,
        bool markdown = false,
        Action<System.Uri>? openLink = null
    )
    {
        InitializeComponent();
        Title = title;
        Bar.Title = title;
        if (!markdown)
        {
            // Plain text returns here, so it never shows the loading text or starts a layout.
            BodyText.Text = text;
            return;
        }

        BodyText.Visibility = Visibility.Collapsed;
        LoadingText.Visibility = Visibility.Visible;
        // Laying the readme out stops when the window closes; it is cancelled between batches of blocks.
        var cancel = new CancellationTokenSource();
        // Cancelling on close stops the layout at its next batch boundary.
        Closed += (_, _) => cancel.Cancel();
        // Starting on Loaded lets the window show its loading text before any parsing or layout.
        Loaded += async (_, _) => await ShowPageAsync(text, openLink ?? DocsOpener.OpenReadmeLink, cancel.Token);
    }

    /// <summary>
    /// Lays the page out and shows it. Parsing runs off the UI thread; laying the document out yields between
    /// batches of blocks, so the window stays usable while a long readme loads.
    /// </summary>
    private async Task ShowPageAsync(string text, Action<System.Uri> openLink, CancellationToken cancel)
    {
        try
        {
            // The token only stops the parse from starting if the window has already closed; a
            // parse that has begun runs to the end.
            var doc = await ReadmeDocument.BuildAsync(
                await Task.Run(() => Markdown.Parse(text), cancel),
                openLink,
                cancel
            );
            // The document is set before the page becomes visible, so the page never shows empty.
            Page.Document = doc;
            Page.Visibility = Visibility.Visible;
            // Focus goes to the page rather than the close button: the arrow keys scroll a rich text box.
            FocusManager.SetFocusedElement(this, Page);
            // The loading text goes only once the document has had a chance to render, so the window is never
            // left blank in between.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            LoadingText.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException)
        {
            // The window closed while loading: nothing left to say about it.
        }
        catch (Exception ex)
        {
            // The loading text is replaced with a message, so a failed readme never leaves the window silent.
            Log.Error(ex, "Could not lay a readme out");
            // The loading text stays visible to carry this message.
            LoadingText.Text = "Couldn't show this file.";
        }
    }

    public static void Show(Window owner, string title, string text, bool markdown)
    {
        new ReadmeWindow(title, text, markdown).ShowDialogOver(owner);
    }
}
