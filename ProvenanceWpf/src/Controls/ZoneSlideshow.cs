using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Serilog;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;

namespace Provenance.Wpf.Controls;

/// The zone pictures: two cells crossfading from one picture of the zones folder to the
/// next, its edges faded out by opacity masks.
public sealed class ZoneSlideshow : Grid
{
    /// <summary>
    /// Each tick, every Hold, starts a fade lasting Fade, so each picture stands alone for 8 - 2.5
    /// = 5.5 seconds.
    /// </summary>
    internal static readonly TimeSpan Hold = TimeSpan.FromSeconds(8);
    internal static readonly TimeSpan Fade = TimeSpan.FromSeconds(2.5);
    private readonly ZoneOrder _order;
    private readonly DispatcherTimer _timer = new() { Interval = Hold };
    private Image _front = Picture();
    private Image _back = Picture();

    internal ZoneSlideshow(string folder)
    {
        // The folder is read once: pictures added later are not seen.
        _order = new(ZoneOrder.Find(folder), Random.Shared);

        // The left and right edges fade out.
        ClipToBounds = true;
        OpacityMask = Edges(horizontal: true, 0.1);

        // The pictures sit in a panel of their own, whose top and bottom edges fade out.
        Grid panel = new();
        panel.OpacityMask = Edges(horizontal: false, 0.22);
        panel.Children.Add(_back);
        panel.Children.Add(_front);
        Children.Add(panel);

        _timer.Tick += (_, _) => Next();

        // A dispatcher timer runs on after its control is hidden or unloaded, so it is stopped then.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                Start();
            }
            else
            {
                _timer.Stop();
            }
        };
        Unloaded += (_, _) => _timer.Stop();
    }

    internal int Pictures => _order.Count;

    // The cell on top.
    internal Image Showing => _front;

    public ZoneSlideshow() : this(Path.Combine(AppContext.BaseDirectory, "zones"))
    {
    }

    private void Start()
    {
        // With no pictures the timer never starts.
        if (_order.Count == 0)
        {
            return;
        }

        // The first picture fades in from nothing.
        if (_front.Source is null && Load(_order.Next()) is { } first)
        {
            _front.Source = first;
            FadeIn(_front, null);
        }

        _timer.Start();
    }

    internal void Next()
    {
        // An unreadable picture skips this tick and the current one stays. The order has still
        // moved on, so the next tick tries another.
        if (Load(_order.Next()) is not { } next)
        {
            return;
        }

        var outgoing = _front;
        var incoming = _back;

        incoming.Source = next;
        // The incoming cell goes on top while the outgoing one stays opaque beneath it, so the
        // fade never shows what lies behind.
        Panel.SetZIndex(incoming, 1);
        Panel.SetZIndex(outgoing, 0);

        // The cells are swapped afterwards, so the next call fades the other cell.
        FadeIn(incoming, outgoing);
        (_front, _back) = (incoming, outgoing);
    }

    /// Fades the incoming cell in over the outgoing one, which is hidden once the fade ends.
    private static void FadeIn(Image incoming, Image? outgoing)
    {
        var animation = new DoubleAnimation(0, 1, Fade)
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
        };

        if (outgoing is not null)
        {
            animation.Completed += (_, _) =>
            {
                // Without this, the held end value of the fade would keep the outgoing cell at
                // full opacity over the 0 set next.
                outgoing.BeginAnimation(OpacityProperty, null);
                outgoing.Opacity = 0;
            };
        }

        incoming.BeginAnimation(OpacityProperty, animation);
    }

    /// Null for no path or for a picture that can't be read.
    private static BitmapImage? Load(string? path)
    {
        if (path is null)
        {
            return null;
        }

        try
        {
            BitmapImage image = new();
            image.BeginInit();
            image.UriSource = new(path);

            // OnLoad: the file is read now and not held open.
            image.CacheOption = BitmapCacheOption.OnLoad;
            // With OnLoad, a broken file fails here and lands in the catch.
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception e)
        {
            Log.Debug(e, "Could not load the zone picture {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// UniformToFill crops instead of leaving bars; both cells start invisible.
    /// </summary>
    private static Image Picture() => new()
    {
        Stretch = Stretch.UniformToFill,
        Opacity = 0
    };

    /// A mask that fades both ends of one direction out, over the given fraction.
    private static LinearGradientBrush Edges(bool horizontal, double fade)
    {
        LinearGradientBrush mask = new()
        {
            StartPoint = new(0, 0),
            EndPoint = horizontal ? new(1, 0) : new(0, 1)
        };

        // Example: a fade of 0.1 gives transparent at 0, opaque from 0.1 to 0.9, and transparent
        // at 1.
        mask.GradientStops.Add(new(Colors.Transparent, 0));
        mask.GradientStops.Add(new(Colors.Black, fade));
        mask.GradientStops.Add(new(Colors.Black, 1 - fade));
        mask.GradientStops.Add(new(Colors.Transparent, 1));
        mask.Freeze();
        return mask;
    }
}

/// The rotation: shuffled rounds, every picture once per round, and none twice in a row
/// across rounds. The folder is read once.
internal sealed class ZoneOrder(IReadOnlyList<string> files, Random random)
{
    private readonly List<string> _round = [];
    private string? _last;

    public int Count => files.Count;

    public static IReadOnlyList<string> Find(string folder)
    {
        try
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.jpg") : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    // The next picture's path, null when there are none.
    public string? Next()
    {
        if (files.Count == 0)
        {
            return null;
        }

        if (_round.Count == 0)
        {
            // Shuffled, so each file comes once per round, drawn from the end. A single picture
            // repeats, since the swap below needs at least two.
            _round.AddRange(files.OrderBy(_ => random.Next()));

            // The new round would start with the picture the last one ended on: it goes to the end.
            if (_round.Count > 1 && _round[^1] == _last)
            {
                (_round[0], _round[^1]) = (_round[^1], _round[0]);
            }
        }

        _last = _round[^1];
        _round.RemoveAt(_round.Count - 1);
        return _last;
    }
}
