using System.ComponentModel;
using System.Windows;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Main;

namespace Provenance.Wpf.Views.Main;

/// <summary>
/// The Lean-mode startup window: the title, the current step, the progress
/// bar, a notice and a tip.
/// </summary>
public partial class LeanStartWindow : AppWindow
{
    // True once the launch finished and the window may close.
    private bool _done;

    public LeanStartWindow()
    {
        this.InitializeComponent();
    }

    // Called when the launch finishes.
    internal void CloseNow()
    {
        _done = true;

        this.Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Until CloseNow sets the flag, closing is refused and becomes a cancel request, sent only
        // while the launch can still be cancelled.
        if (!_done && this.DataContext is MainViewModel viewModel)
        {
            e.Cancel = true;

            if (viewModel.CanCancel)
                viewModel.CancelLaunchCommand.Execute(null);
        }
        base.OnClosing(e);
    }
}
