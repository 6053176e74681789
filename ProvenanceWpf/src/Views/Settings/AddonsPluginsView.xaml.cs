using Provenance.Wpf.ViewModels.Settings;
using System.Windows.Controls;
using Serilog;

namespace Provenance.Wpf.Views.Settings;

public partial class AddonsPluginsView : UserControl
{
	public AddonsPluginsView()
	{
		// The view model is looked up at each change, so one set after construction is still told.
		InitializeComponent();

		// Tell the view model when the page is shown or hidden
		IsVisibleChanged += (_, e) => (DataContext as AddonsPluginsViewModel)?.VisibleChanged(e.NewValue is true);
	}
}
