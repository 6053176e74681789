/*
 * Code-behind whose only work is loading the control's markup-declared content.
 */
namespace Provenance.Wpf.Views.Social;

public partial class FeedFaultBanner
{
    public FeedFaultBanner() => InitializeComponent();
}
