using System.Windows;
using Provenance.Wpf.Controls;

namespace Provenance.Wpf.Views.Dialogs;

/// <summary>
/// Shows the PlayOnline Member Agreement, taken from the PlayOnline Viewer install's own strings,
/// and asks the player to accept it before Provenance logs in for them.
/// </summary>
public partial class AgreementDialog : AppWindow
{
    public AgreementDialog(IReadOnlyDictionary<int, string>? strings)
    {
        InitializeComponent();
        // The install marks the agreement as untranslated; treat it as missing then
        var none = strings is not null && strings.TryGetValue(28690, out var first) && first == "未翻訳";
        var body = Heading(28690);
        var rest = Heading(28691);
        // The first line of the agreement becomes the title; without one, the fixed title is used.
        Bar.Title = body.Length > 0 ? body.Split('\n')[0].Trim() : "PlayOnline Member Agreement";

        var intro = Heading(28689);
        IntroText.Text = (intro.Length > 0 ? $"{intro}: " : "") +
            "You need to accept this agreement before Provenance can log in to PlayOnline. Read it, then choose below.";

        // With no body, the second part is dropped even when it is present.
        BodyText.Text = body.Length > 0
            ? body + (rest.Length > 0 ? "\n\n" + rest : "")
            : "Provenance couldn't find the PlayOnline Member Agreement in your PlayOnline Viewer install. If you don't accept it, Provenance won't log in.";

        // Returns an empty string for null strings, a missing id, or any id once the agreement is
        // marked untranslated.
        string Heading(int id) =>
            none || strings is null || !strings.TryGetValue(id, out var text) ? "" : text;
    }

    /// <returns>True if the player accepted the agreement.</returns>
    public static bool Ask(Window owner, IReadOnlyDictionary<int, string>? strings) =>
        new AgreementDialog(strings).ShowDialogOver(owner) == true;

    private void OnAccept(object sender, RoutedEventArgs e) => DialogResult = true;
    /// <summary>
    /// Closing by the title bar leaves DialogResult null, which Ask also counts as declined.
    /// </summary>
    private void OnDecline(object sender, RoutedEventArgs e) => DialogResult = false;
}
