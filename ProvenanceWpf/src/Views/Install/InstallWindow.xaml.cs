using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Install;

namespace Provenance.Wpf.Views.Install;

/// <summary>
/// Code behind: a single button that always just closes the window — whether
/// that's an abort or a completion is up to the ViewModel.
/// </summary>
public partial class InstallWindow : AppWindow
{
    public InstallWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
        // Once the page's laid out, grow the window to contain the region row rather
        // than scroll it, as far as the work area allows.
        Loaded += (_, _) => GrowForRegionChoice();
    }

    /// <summary>
    /// The region page adds the row of region buttons to the page, which needs the
    /// window to be taller. The window grows about its centre, kept inside the
    /// work area.
    /// </summary>
    void GrowForRegionChoice()
    {
        // A collapsed or empty row has no height, so the window is left as it is.
        double grow = RegionChoice.ActualHeight;
        if (grow <= 0) return;
        var work = WindowFrame.WorkAreaOf(this);
        // For example, with height 500, a 120 row and MaxHeight 560, the window becomes 560, and
        // the work area can cap it further.
        double height = Math.Min(Math.Min(Height + grow, MaxHeight), work.Height);
        // The window moves up by half the growth, 30 in that example. Math.Max keeps the clamp's
        // upper bound at or above its lower one, which Math.Clamp requires.
        Top = Math.Clamp(Top - (height - Height) / 2, work.Top, Math.Max(work.Top, work.Bottom - height));
        Height = height;
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        // only a running install needs confirming
        if (DataContext is not InstallViewModel vm || !vm.Running) return;
        if (OwnerClosing)
        {
            // the owner is closing with the app: stop without asking
            vm.CancelCommand.Execute(null);
            return;
        }
        // Declining keeps both the window and the install running.
        if (!vm.ConfirmStop())
        {
            e.Cancel = true;
            return;
        }
        vm.CancelCommand.Execute(null);
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();
}
