/*
 * A user control whose code does nothing beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace Provenance.Wpf.Views.Main;

public partial class SetupCard : UserControl
{
    public SetupCard() => InitializeComponent();
}
