#nullable enable

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Provenance.Wpf.Views.Social;

public partial class EditProfileButton : UserControl
{
	public EditProfileButton()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Swallows the later presses of a double click, so a fast repeat doesn't press the button
	/// twice.
	/// </summary>
	private void OnPress(object sender, MouseButtonEventArgs e)
	{
		// The second press of a double click has ClickCount 2. Handling it at Preview keeps it
		// from ever reaching the Button.
		if (e.ClickCount > 1)
		{
			e.Handled = true;
		}
	}
}
