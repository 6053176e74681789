/*
 * Settings page control whose whole content is loaded from its XAML by InitializeComponent.
 */
using Provenance.Wpf.Controls;
using Provenance.Wpf.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Provenance.Wpf.Views.Settings;

public partial class BackupsPage : UserControl
{
	public BackupsPage()
	{
		InitializeComponent();
	}
}
