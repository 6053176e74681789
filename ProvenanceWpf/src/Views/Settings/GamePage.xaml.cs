/*
 * Settings page control; its content comes from XAML, loaded by InitializeComponent.
 */
using Provenance.Wpf.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Provenance.Wpf.Views.Settings;

public partial class GamePage : UserControl
{
	public GamePage()
	{
		InitializeComponent();
	}
}
