using Provenance.Common.Game.ThirdParty;
using Provenance.Wpf.Views.Dialogs;

namespace Provenance.Wpf.Services;

/// <summary>How an add-on's documentation opens, shared by its detail popup and the page-driven action.</summary>
internal static class DocsOpener
{
    public static void Open(AddonDocs docs)
    {
        switch (docs.Kind)
        {
            case AddonDocsKind.Link:
                // A link that isn't an absolute http or https address makes OpenLink throw
                // ArgumentException, which isn't caught here.
                Explorer.OpenLink(new(docs.Target));
                break;
            case AddonDocsKind.Page:
                Explorer.OpenFile(docs.Target);
                break;
            default:
                // Any other kind throws, so a new kind fails loudly instead of opening nothing.
                throw new ArgumentException("Not a link or a page.", nameof(docs));
        }
    }

    /// <summary>Text the server shipped, shown in a window of its own.</summary>
    public static void ShowText(string title, string text, bool markdown)
        => ReadmeWindow.Show(WindowOwner.Find(), title, text, markdown);

    /// <summary>A link in a document. It opens in the browser; anything that isn't a web link goes no further.</summary>
    public static void OpenReadmeLink(Uri link) => OpenReadmeLink(link, WpfDialogs.Default);

    /// <summary>The same, with the dialogs as a parameter so the failure path can be tested.</summary>
    internal static void OpenReadmeLink(Uri link, IDialogs dialogs)
    {
        try
        {
            // A refusal (ArgumentException) is caught first and only logged, using OriginalString
            // because AbsoluteUri throws on a relative Uri. Any other failure also shows a dialog.
            Explorer.OpenLink(link);
        }
        catch (ArgumentException)
        {
            // A refused destination is noted in the log only.
            Serilog.Log.Warning("Not opening a readme link that is not a web link: {Url}", link.OriginalString);
        }
        catch (Exception e)
        {
            // Windows couldn't open it: tell the user and log it.
            Serilog.Log.Warning(e, "Could not open {Url} from a readme", link.AbsoluteUri);
            // Gives the full address so the user can open it by hand.
            dialogs.Error("Couldn't open the link",
                "Windows didn't open the link. You can copy it from here: " + link.AbsoluteUri);
        }
    }
}
