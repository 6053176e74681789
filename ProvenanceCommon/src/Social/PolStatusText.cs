namespace Provenance.Common.Social;

/// <summary>A status as its bare word and as the label you see. The word goes in files the hook
/// reads; the label goes on screen.</summary>
public static class PolStatusText
{
    /// <summary>A word from a file. Nothing or anything else is Appear offline - fail safe.</summary>
    public static PolStatus Parse(string s) => s switch
    {
        "online" => PolStatus.Online,
        "away"   => PolStatus.Away,
        "busy"   => PolStatus.Busy,
        _        => PolStatus.AppearOffline,
    };

    /// <summary>The name the window shows.</summary>
    public static string Label(PolStatus s) => s switch
    {
        PolStatus.Online => "Online",
        PolStatus.Away   => "Away",
        PolStatus.Busy   => "Busy",
        _                => "Appear offline",
    };

    /// <summary>The number Social put in a row request.</summary>
    public static int Code(PolStatus s) => s switch
    {
        PolStatus.Online => 0,
        PolStatus.Away   => 1,
        PolStatus.Busy   => 2,
        _                => 4,
    };
}

/// <summary>Where a pop-out opens (DIP): the room it has to fit, and its own size (the smallest it
/// allows), and - if it's been popped before - the last size and place, to come back to. Nothing
/// here knows there's a screen.</summary>
public readonly record struct Spot(double Left, double Top, double Width, double Height);

/// <summary>The rule behind "open a pop-out where the last one was" - the window has to open
/// somewhere you can see it, and "found again" can't mean it's a few pixels from where the last
/// one was, because that's "not found" with an extra step.</summary>
public static class PopOutPlacement
{
    /// <summary>How far apart two spots have to be to count as different. Below this it's the
    /// same window - which handles the rounding from putting a DPI-adjusted size back through
    /// the saved one.</summary>
    const double Same = 6;

    /// <summary>How much each pop-out is offset from the last, so a stack of them is readable
    /// instead of one window with the rest hidden behind it.</summary>
    public const double Nudge = 28;

    /// <summary>Whether a spot can be used: NaN or Infinity, read straight out of a file, survives
    /// comparisons and arithmetic and then decides a window's size, so it has to be rejected
    /// before anything crashes on it. A spot with no width or height is rejected too.</summary>
    public static bool Usable(Spot s) => double.IsFinite(s.Left)
        && double.IsFinite(s.Top) && double.IsFinite(s.Width) && double.IsFinite(s.Height)
        && s.Width > 0 && s.Height > 0;

    /// <summary>`want` brought onto `room`: at least its own minimums, and wholly on it. Left at
    /// (Left,Top) but off the right or bottom, it slides back the smallest amount it takes.</summary>
    public static Spot Clamp(Spot want, Spot room, double minWidth, double minHeight)
    {
        // Never below the minimum, even where the room is smaller. Then the minimum wins, Left and
        // Top are pinned to the room's corner, and the window sticks out past the right or bottom
        // edge.
        var width = Math.Min(Math.Max(want.Width, minWidth), Math.Max(room.Width, minWidth));
        var height = Math.Min(Math.Max(want.Height, minHeight), Math.Max(room.Height, minHeight));
        // Example: room 0,0 at 1920x1080, want Left 1800, Width 400: min(1800, 1520) = 1520. Max
        // comes last, so when the window is wider than the room its left or top edge stays on the
        // room.
        var left = Math.Max(room.Left, Math.Min(want.Left, room.Left + room.Width - width));
        var top = Math.Max(room.Top, Math.Min(want.Top, room.Top + room.Height - height));
        return new Spot(left, top, width, height);
    }

    /// <summary>Where to open, given where it was saved and where windows already are.
    /// `taken` is in the same DIP coordinates as `room`.</summary>
    public static Spot Open(Spot saved, IEnumerable<(double Left, double Top)> taken, Spot room,
                            double minWidth, double minHeight)
    {
        // Clamped first, so the overlap test runs on the spot that will actually be returned.
        var at = Clamp(saved, room, minWidth, minHeight);
        // Copied once, because the loop condition scans it on every try and a lazy sequence would
        // otherwise run again each time.
        var seen = taken.ToList();
        // Offset rather than overlap, and back to the corner when it would run off the room.
        // Bounded: a screen only holds so many windows, and an unbounded loop over a full one
        // would never return at all.
        for (var tries = 0; tries < 60 && seen.Any(o => Math.Abs(o.Left - at.Left) < Same
                                                     && Math.Abs(o.Top - at.Top) < Same); tries++)
        {
            var left = at.Left + Nudge;
            var top = at.Top + Nudge;
            // Example: room 1920 wide, at Left 1500, Width 400: 1528 + 400 = 1928 runs past 1920,
            // so it goes to the corner. If the corner is taken too, the nudging starts over from
            // there.
            if (left + at.Width > room.Left + room.Width || top + at.Height > room.Top + room.Height)
            { left = room.Left; top = room.Top; }   // back to the corner, not off a cliff
            at = at with { Left = left, Top = top };
        }
        // After 60 tries this can still overlap a taken spot.
        return at;
    }
}
