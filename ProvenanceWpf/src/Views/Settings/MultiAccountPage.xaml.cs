/*
 * Multi-account settings page; its code only loads the XAML.
 */
namespace Provenance.Wpf.Views.Settings
{
    using System.Windows.Controls;

    public partial class MultiAccountPage : UserControl
    {
        public MultiAccountPage() {
            InitializeComponent();
        }
    }
}
