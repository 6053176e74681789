using System.Windows;
using System.Windows.Controls;

namespace Provenance.Wpf.Controls;

/// <summary>
/// A body <see cref="ScrollViewer"/>: the vertical bar shows only when
/// content overflows, horizontal scrolling is disabled (text wraps), and
/// <see cref="Fills"/> lets the content reach at least the viewport's
/// height.
/// </summary>
public class BodyScroller : ScrollViewer
{
    /// <summary>
    /// Whether the content's MinHeight follows the viewport's height.
    /// </summary>
    public bool Fills { get; set; }

    public BodyScroller()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Focusable = false;
        ScrollChanged += (_, e) =>
        {
            // Only a change of viewport height resets MinHeight. Turning Fills off later leaves
            // the last MinHeight in place. Content taller than the viewport still scrolls.
            if (Fills && e.ViewportHeightChange != 0 &&
                Content is FrameworkElement child)
            {
                child.MinHeight = e.ViewportHeight;
            }
        };
    }
}
