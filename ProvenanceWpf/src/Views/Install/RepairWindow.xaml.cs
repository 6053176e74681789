using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels.Install;

namespace Provenance.Wpf.Views.Install;

/// <summary>
/// Mirrors <see cref="InstallWindow"/>: the repair runs on
/// <see cref="FrameworkElement.Loaded"/> rather than in the constructor, so the
/// window exists before any of that.
/// </summary>
public partial class RepairWindow : AppWindow
{
    readonly RepairViewModel _vm;

    public RepairWindow(RepairViewModel vm)
    {
        InitializeComponent();
        // The ViewModel is passed in already built and becomes the DataContext.
        DataContext = _vm = vm;
        // The handler is async void, so an exception from RunAsync surfaces on the dispatcher
        // rather than here.
        Loaded += async (_, _) => await vm.RunAsync();
        Closing += OnClosing;
    }

    void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_vm.Running) return;
        // While the repair runs the window stays open; stopping is asked for
        // and the run itself ends it.
        e.Cancel = true;
        // A stop already requested isn't asked about again.
        if (_vm.StopRequested) return;
        // Declining leaves the repair running.
        if (_vm.ConfirmStop())
        {
            _vm.CancelCommand.Execute(null);
        }
    }

    void OnClose(object sender, RoutedEventArgs e) => Close();
}
