/*
 * Loads the SVG icon assets from the application's pack resources and turns them into frozen WPF
 * drawings with SharpVectors. Before conversion the SVG text can be rewritten: currentColor is
 * recoloured, a badge clip is removed, disc and dark colours are changed for button states, a ring
 * gets a hole, or the badge body is widened. Each public image is built through Cached, which
 * keeps one frozen DrawingImage per key, or null when building failed. GlyphFrame and ButtonFit
 * keep their own per-glyph results, and all these caches share the Gate lock. ButtonFit uses Ink,
 * which rasterises a drawing, to centre each state's visible pixels on (16,16).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using Serilog;

namespace Provenance.Wpf.Services
{
    public static partial class SvgIcons
    {
        /// <summary>
        /// In AssetButton the card scales to 0.9 about (16,16) and then moves 1.2 units right. The
        /// matrix offsets work out to 16·0.1+1.2 = 2.8 and 1.6, so (16,16) lands on (17.2,16).
        /// </summary>
        const double CardScale = 0.90, CardShift = 1.2;
        /// <summary>
        /// Text appends a file name to this pack URI to read the asset.
        /// </summary>
        const string Root = "pack://application:,,,/Provenance;component/Assets/icons/";
        const string XiBadgeFile = "xi-badge.svg", NoticeFile = "notice.svg";
        /// <summary>
        /// Each glyph has a base status-{glyph}.svg, used by Tinted, plus one file per IconState
        /// named by GlyphFile.
        /// </summary>
        public static readonly string[] Glyphs =
        {
            "card", "smiley", "chat", "key", "groupchat2", "search", "wave", "bubble", "ring",
            "list", "sword", "person", "delete", "add", "copy", "help", "ok", "lock",
            "star", "edit", "mail", "close", "dismiss", "folder", "left", "right", "up", "down",
            "settings", "accounts", "more", "download", "verified", "plugin", "gamepad", "profile-edit", "crystal"
        };
        /// <summary>
        /// Key k maps to online-{k}.svg. Online also sends "busy" to the online file.
        /// </summary>
        public static readonly string[] OnlineKeys = { "online", "away", "invisible" };
        /// <summary>
        /// Lists every asset name the class can request: 23 emotes, each glyph's base and per-state
        /// files, the online files, the badge and the notice.
        /// </summary>
        public static IEnumerable<string> Files => Enumerable.Range(1, 23).Select(EmoteFile)
            .Concat(Glyphs.SelectMany(g => new[] { $"status-{g}.svg" }.Concat(Enum.GetValues<IconState>().Select(s => GlyphFile(g, s)))))
            .Concat(OnlineKeys.Select(k => $"online-{k}.svg"))
            .Append(XiBadgeFile).Append(NoticeFile);
        /// <summary>
        /// Pads to two digits, so 7 gives chat_face-07.svg.
        /// </summary>
        static string EmoteFile(int i) => $"chat_face-{i:00}.svg";

        /// <summary>
        /// Selected maps to open, Transition to transition and Active to hover. Every other state
        /// falls to idle, so ("ok", Active) gives status-ok-hover.svg.
        /// </summary>
        internal static string GlyphFile(string glyph, IconState state) => $"status-{glyph}-{state switch { IconState.Selected => "open", IconState.Transition => "transition", IconState.Active => "hover", _ => "idle" }}.svg";

        /// <summary>
        /// The cache key is the file name alone. GlyphFrame gives all states of one glyph the same
        /// square, so they line up when swapped.
        /// </summary>
        public static ImageSource Glyph(string glyph, IconState state) => Cached(GlyphFile(glyph, state), () =>
            Frame(Load(GlyphFile(glyph, state)), GlyphFrame(glyph)));

        /// One glyph tinted to a live colour; filled also fills its fill="none" parts with that colour.
        public static ImageSource Tinted(string glyph, Color colour, bool filled = false) => Cached(
            $"status-{glyph}.svg#{colour}{(filled ? "#filled" : "")}", () =>
            WholeOnButton.Contains(glyph) ? AroundInk(Load($"status-{glyph}.svg", colour, svg => filled ? Solid(colour)(Whole(svg)) : Whole(svg)))
                : Frame(Load($"status-{glyph}.svg", colour, filled ? Solid(colour) : null), GlyphFrame(glyph)));

        /// Any asset by file name, coloured like the Tinted glyphs.
        public static ImageSource TintedFile(string file, Color colour) => Cached(
            $"{file}#{colour}", () => Frame(Load(file, colour), ViewBox(file)));

        /// An asset that didn't render is reported, once per file.
        public static bool Available(string file)
        {
            // Loads in black only to test the asset. That result goes through the TintedFile
            // cache, so a failed file isn't loaded again.
            if (TintedFile(file, Colors.Black) is not null) return true;
            // Reported is shared, and its Add returns false for a file already logged.
            lock (Gate)
                if (Reported.Add(file)) Log.Warning("Icon {File} isn't there or didn't load", file);
            return false;
        }

        /// <summary>
        /// Only the exact text fill="none" is rewritten, with the colour as #RRGGBB and alpha
        /// dropped; #FF8000 gives fill="#FF8000".
        /// </summary>
        static Func<string, string> Solid(Color colour) => svg =>
            svg.Replace("fill=\"none\"", $"fill=\"#{colour.R:X2}{colour.G:X2}{colour.B:X2}\"", StringComparison.Ordinal);

        // Frames the drawing to a square around its ink.
        static Drawing AroundInk(Drawing drawing)
        {
            // A missing drawing, or one with no visible pixels, is returned unframed.
            if (drawing is null || Ink(drawing) is not { IsEmpty: false } ink) return drawing;
            // Half the larger side plus 0.5. Ink 10×6 at (11,13) gives half 5.5 and the frame
            // (10.5,10.5,11,11), centred on (16,16).
            double half = Math.Max(ink.Width, ink.Height) / 2 + 0.5;
            return Frame(drawing, new Rect(ink.X + ink.Width / 2 - half, ink.Y + ink.Height / 2 - half, half * 2, half * 2));
        }

        /// The button glyph: the asset shifted by its state's shift and framed to the glyph's button frame.
        public static ImageSource ButtonGlyph(string glyph, IconState state) => Cached(
            GlyphFile(glyph, state) + "#button",
            () =>
            {
                // A missing state file yields null, which Cached then stores.
                if (AssetButton(glyph, state) is not { } inner) return null;
                // The shifts array has four slots, indexed by the state's integer value.
                var (shifts, frame) = ButtonFit(glyph);
                return Frame(new DrawingGroup { Transform = new TranslateTransform(shifts[(int)state].X, shifts[(int)state].Y), Children = { inner } }, frame);
            });
        /// The icon's drawn box over the shared one: 1 when it paints the whole 20px button.
        public static double ButtonScale(string glyph) => ButtonFit(glyph).Item2.Width / ButtonBox;
        /// The glyph's frame over the button box.
        public static double GlyphScale(string glyph) =>
            GlyphFrame(glyph) is { } slot ? slot.Width / ButtonBox : 1.0;

        /// <summary>
        /// Exposes the same per-glyph frame that ButtonScale divides by ButtonBox.
        /// </summary>
        internal static Rect FrameOf(string glyph) => ButtonFit(glyph).Item2;

        /// <summary>
        /// Exposes the centring shift that ButtonGlyph applies to this state.
        /// </summary>
        internal static Vector ShiftOf(string glyph, IconState state) => ButtonFit(glyph).Item1[(int)state];

        /// <summary>
        /// Builds one state's button drawing before ButtonFit measures it, unshifted and unframed.
        /// </summary>
        static Drawing AssetButton(string glyph, IconState state)
        {
            // Edits run on the raw SVG text before SharpVectors reads it.
            var drawing = Load(GlyphFile(glyph, state), edit: svg =>
            {
                // The card and the WholeOnButton glyphs lose their circular badge clip.
                if (WholeOnButton.Contains(glyph) || glyph == "card") svg = Whole(svg);
                // Selected and Active drop their coloured disc and take the idle palette through
                // OnButton.
                return state is IconState.Selected or IconState.Active ? OnButton(glyph, svg) : svg;
            });
            // Only the card gets the scale and disc clip below.
            if (glyph != "card" || drawing is null) return drawing;
            // The scale keeps (16,16) fixed, then CardShift moves the card right.
            var scaled = new DrawingGroup { Transform = new MatrixTransform(CardScale, 0, 0, CardScale, 16 * (1 - CardScale) + CardShift, 16 * (1 - CardScale)) };
            scaled.Children.Add(drawing);
            // Clipped to the radius-10 disc at (16,16), which is the 20-unit button.
            var disc = new DrawingGroup { ClipGeometry = new EllipseGeometry(new Point(16, 16), 10, 10) };
            disc.Children.Add(scaled);
            // Frozen like Load's results, so it can sit inside cached frozen images.
            disc.Freeze();
            return disc;
        }

        // Each state's shift that centres its ink, and one square frame around (16,16) holding every shifted state.
        static (Vector[] shifts, Rect frame) ButtonFit(string glyph)
        {
            // Measurement renders bitmaps, and under the lock this runs once per glyph. Monitor is
            // re-entrant, so calls from inside Cached don't deadlock.
            lock (Gate)
            {
                if (ButtonFits.TryGetValue(glyph, out var cached)) return cached;
                // Starting at 10 keeps the frame at least ButtonBox wide.
                double extent = 10;
                var shifts = new Vector[4];
                foreach (var state in Enum.GetValues<IconState>())
                {
                    // A missing or blank state keeps a zero shift and doesn't widen the frame.
                    if (AssetButton(glyph, state) is not { } drawing) continue;
                    var ink = Ink(drawing);
                    if (ink.IsEmpty) continue;
                    // The card is never moved here because AssetButton has already placed it.
                    // Otherwise, ink from x 12 to 22 has its centre at 17, so the shift is -1.
                    var shift = glyph == "card" ? default : new Vector(16 - (ink.Left + ink.Right) / 2, 16 - (ink.Top + ink.Bottom) / 2);
                    // Rounds to the nearest whole unit, with halves going down: 0.6 becomes 1, 1.5
                    // becomes 1 and -0.5 becomes -1.
                    if (OnGrid.Contains(glyph)) shift = new Vector(Math.Ceiling(shift.X - 0.5), Math.Ceiling(shift.Y - 0.5));
                    shifts[(int)state] = shift;
                    // The ink is moved by the shift so that the extent measures the shifted state.
                    ink.Offset(shift);
                    // The largest reach from (16,16) on any side, plus a 0.5 margin.
                    extent = Math.Max(extent, new[] { 16 - ink.Left, ink.Right - 16, 16 - ink.Top, ink.Bottom - 16 }.Max() + 0.5);
                }
                return ButtonFits[glyph] = (shifts, new Rect(16 - extent, 16 - extent, extent * 2, extent * 2));
            }
        }

        /// <summary>
        /// Both dictionaries are read and written only under Gate.
        /// </summary>
        static readonly Dictionary<string, Rect> GlyphFrames = new();
        static readonly Dictionary<string, (Vector[] shifts, Rect frame)> ButtonFits = new();
        /// <summary>
        /// The button's side in drawing units, and the divisor for ButtonScale and GlyphScale.
        /// </summary>
        public const double ButtonBox = 20;
        public const double DiscShare = 1.0;
        /// <summary>
        /// OnButton skips these disc colours when gathering darks, and DiscCircle matches the same
        /// two values.
        /// </summary>
        const string HoverDisc = "#7CCB96", OpenDisc = "#7DC2F1";
        /// <summary>
        /// The factor SmallerLetters scales the badge letters by.
        /// </summary>
        const double RoundLetterScale = 0.86;

        /// <summary>
        /// Draws a full circle as two half arcs from the left point to the right and back. The
        /// invariant culture keeps decimal points: (16,16,10) gives M6,16A10,10 0 1 0 26,16A10,10 0
        /// 1 0 6,16Z.
        /// </summary>
        internal static string Circle(double x, double y, double r) => string.Create(CultureInfo.InvariantCulture,
            $"M{x - r},{y}A{r},{r} 0 1 0 {x + r},{y}A{r},{r} 0 1 0 {x - r},{y}Z");
        /// <summary>
        /// These glyphs lose their badge clip on buttons and are framed around their ink by Tinted.
        /// </summary>
        static readonly string[] WholeOnButton = { "smiley", "bubble", "ring", "mail", "folder", "key", "person" };
        /// <summary>
        /// These glyphs have their ButtonFit shifts rounded to whole units.
        /// </summary>
        static readonly string[] OnGrid = { "add", "copy", "folder", "key", "list", "mail" };

        /// <summary>
        /// Guards Cache, Reported, GlyphFrames and ButtonFits.
        /// </summary>
        static readonly object Gate = new();
        /// <summary>
        /// Values may be null for an asset that failed.
        /// </summary>
        static readonly Dictionary<string, DrawingImage> Cache = new();
        static readonly HashSet<string> Reported = new();
        /// <summary>
        /// Only the first such clipPath is found. Its uses in clip-path attributes are removed
        /// while the definition stays, so the content draws unclipped.
        /// </summary>
        internal static string Whole(string svg) =>
            BadgeClip().Match(svg) is { Success: true } clip
                ? svg.Replace($"clip-path=\"url(#{clip.Groups[1].Value})\"", "", StringComparison.Ordinal)
                : svg;

        public static ImageSource Online(string key, bool filled = true)
        {
            // "busy" shares the online file, and any unknown key gives null.
            var file = key switch { "online" or "busy" => "online-online.svg", "away" => "online-away.svg", "invisible" => "online-invisible.svg", _ => null };
            if (file is null) return null;
            // The unfilled variant has its own cache key and goes through Unfilled.
            if (!filled) return Cached(file + "#unfilled", () => Frame(Load(file, edit: Unfilled), ViewBox(file)));
            return Cached(file, () => Framed(file));
        }

        // The ring and its inside become one ring with a hole.
        internal static string Unfilled(string svg) => RingAndInside().Replace(svg, m =>
        {
            // Parses a named group with the invariant culture.
            double F(string g) => double.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
            // Both circles go into one path with evenodd fill, so the inner circle cuts a hole;
            // the path takes the ring's gradient.
            return $"<path d=\"{Circle(F("x"), F("y"), F("r"))}{Circle(F("x"), F("y"), F("hole"))}\" fill-rule=\"evenodd\" fill=\"url(#{m.Groups["ring"].Value})\"/>";
        });

        /// <summary>
        /// Requires this exact attribute order and spacing, an inner circle with the same centre,
        /// and fill ids ending -ring and -in.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("<circle cx=\"(?<x>[\\d.]+)\" cy=\"(?<y>[\\d.]+)\" r=\"(?<r>[\\d.]+)\" " +
            "fill=\"url\\(#(?<ring>[\\w-]+-ring)\\)\"\\s*/>\\s*" +
            "<circle cx=\"\\k<x>\" cy=\"\\k<y>\" r=\"(?<hole>[\\d.]+)\" fill=\"url\\(#[\\w-]+-in\\)\"\\s*/>")]
        private static partial Regex RingAndInside();

        /// <summary>
        /// The badge framed to its own viewBox.
        /// </summary>
        public static ImageSource XiBadge => Cached(XiBadgeFile, () => Framed(XiBadgeFile));

        /// The badge with its body widened to the left.
        public static ImageSource XiBadgeTucked => Cached(XiBadgeFile + "#tucked", () =>
        {
            // Without the expected rect text, this falls back to the plain badge.
            if (Text(XiBadgeFile) is not { } text || !text.Contains("<rect x=\"1\" y=\"1\" width=\"36\"", StringComparison.Ordinal))
                return Framed(XiBadgeFile);
            // The new left edge of the body.
            double left = -11.700000000000001;
            // Width 37 - left keeps the right edge at 37: 37 + 11.7 = 48.7.
            var longer = string.Create(CultureInfo.InvariantCulture, $"<rect x=\"{left}\" y=\"1\" width=\"{37 - left}\"");
            // The frame starts at left and runs 51.7 wide, so it ends at x 40 and is ButtonBox
            // tall.
            return Frame(Load(XiBadgeFile, edit: t => t.Replace("<rect x=\"1\" y=\"1\" width=\"36\"", longer, StringComparison.Ordinal)),
                new Rect(left, 0, 51.7, ButtonBox));
        });

        /// <summary>
        /// Shrunk letters inside a square from RoundFrame.
        /// </summary>
        public static ImageSource XiBadgeRound => Cached(XiBadgeFile + "#round", () =>
            Frame(SmallerLetters(Load(XiBadgeFile)), RoundFrame()));

        /// The badge's letters drawn smaller at their own centre.
        static Drawing SmallerLetters(Drawing assetBadge)
        {
            // Without solid-filled letters the badge is returned as loaded.
            if (assetBadge is null || Parts(assetBadge).letters is not { } letters) return assetBadge;
            // Scales about the centre of the letters' combined bounds.
            var at = new ScaleTransform(RoundLetterScale, RoundLetterScale, letters.X + letters.Width / 2, letters.Y + letters.Height / 2);
            // The plate stays; every letter — a geometry drawing filled with a solid brush — is wrapped to draw at the scaled size.
            Drawing Shrink(Drawing d)
            {
                // New groups are built with the source's transform, clip, opacity and mask copied,
                // so the frozen loaded drawing is never changed.
                if (d is DrawingGroup g)
                {
                    var shrunk = new DrawingGroup { Transform = g.Transform, ClipGeometry = g.ClipGeometry, Opacity = g.Opacity, OpacityMask = g.OpacityMask };
                    foreach (var child in g.Children) shrunk.Children.Add(Shrink(child));
                    return shrunk;
                }
                // Drawings that aren't solid-filled geometry, such as the body, pass through
                // unchanged.
                if (d is not GeometryDrawing { Brush: SolidColorBrush }) return d;
                var scaled = new DrawingGroup { Transform = at };
                scaled.Children.Add(d);
                return scaled;
            }
            return Shrink(assetBadge);
        }

        // The letters are the solid-filled geometry; the body is the rest.
        static (Rect? body, Rect? letters) Parts(Drawing assetBadge)
        {
            // Letters collect the union of every solid-brush geometry's bounds. Body keeps only
            // the last other geometry's bounds, in each geometry's own coordinates.
            Rect? letters = null, body = null;
            Walk(assetBadge);
            return (body, letters);
            void Walk(Drawing d)
            {
                switch (d)
                {
                    case DrawingGroup g: foreach (var child in g.Children) Walk(child); break;
                    case GeometryDrawing { Geometry: { } geometry } gd:
                        if (gd.Brush is SolidColorBrush) letters = letters is { } l ? Rect.Union(l, geometry.Bounds) : geometry.Bounds;
                        else body = geometry.Bounds;
                        break;
                }
            }
        }

        /// A square as tall as the body, centred on the letters.
        internal static Rect? RoundFrame()
        {
            // Loads the badge afresh rather than through the cache.
            if (Load(XiBadgeFile) is not { } assetBadge) return null;
            var (body, letters) = Parts(assetBadge);
            // Both parts must be found, or there is no frame.
            if (body is not { } b || letters is not { } l) return null;
            // Letters from x 10 to 20 (centre 15) with a body at y 1, 18 tall, give (6,1,18,18).
            return new Rect(l.X + l.Width / 2 - b.Height / 2, b.Y, b.Height, b.Height);
        }
        public static ImageSource Notice => Cached(NoticeFile, () => Framed(NoticeFile));

        static ImageSource Cached(string key, Func<Drawing> make)
        {
            lock (Gate)
            {
                // A stored null is returned too, so a failed key isn't rebuilt.
                if (Cache.TryGetValue(key, out var image)) return image;
                DrawingImage frozen = null;
                // make runs inside the lock, so concurrent callers wait and each key is built
                // once.
                if (make() is { } drawing)
                {
                    frozen = new DrawingImage(drawing);
                    // Frozen before caching, so the shared image can't be changed.
                    frozen.Freeze();
                }
                // Cache the failure too: a missing asset is tried once, not once per pick.
                return Cache[key] = frozen;
            }
        }
        /// <summary>
        /// With no usable viewBox, the drawing is returned unframed.
        /// </summary>
        static Drawing Framed(string file) => Frame(Load(file), ViewBox(file));

        // Clips the drawing to its frame, with a transparent rectangle filling the frame.
        static Drawing Frame(Drawing drawing, Rect? frame)
        {
            // A null drawing or null frame passes through unchanged.
            if (drawing is null || frame is not { } rect) return drawing;
            var group = new DrawingGroup { ClipGeometry = new RectangleGeometry(rect) };
            // The transparent rectangle makes the drawing's bounds equal the frame even when the
            // ink is smaller, so the image's size is the frame.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(rect)));
            group.Children.Add(drawing);
            return group;
        }

        /// A square around (16,16) holding every state's drawing, at least 20 wide.
        static Rect? GlyphFrame(string glyph)
        {
            // Results are stored per glyph under Gate.
            lock (Gate)
            {
                if (GlyphFrames.TryGetValue(glyph, out var cached)) return cached;
                // Starting at 10 keeps the square at least 20 wide.
                double extent = 10;
                // Uses the drawings' geometric bounds rather than pixels, with no margin. A left
                // edge of 4 gives extent 12 and a 24-wide square.
                foreach (var state in Enum.GetValues<IconState>())
                    if (Load(GlyphFile(glyph, state)) is { } drawing && !drawing.Bounds.IsEmpty)
                        extent = Math.Max(extent, Math.Max(Math.Max(16 - drawing.Bounds.Left, drawing.Bounds.Right - 16),
                                                           Math.Max(16 - drawing.Bounds.Top, drawing.Bounds.Bottom - 16)));
                return GlyphFrames[glyph] = new Rect(16 - extent, 16 - extent, extent * 2, extent * 2);
            }
        }

        internal static Drawing Load(string file, Color? currentColour = null, Func<string, string> edit = null)
        {
            try
            {
                // An unreadable or missing file gives null.
                var text = Text(file);
                if (text is null) return null;
                // currentColor becomes #RRGGBB, with alpha dropped.
                if (currentColour is { } colour)
                    text = text.Replace("currentColor", $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}", StringComparison.Ordinal);
                // The edit sees the text after recolouring.
                if (edit is not null) text = edit(text);
                var settings = new WpfDrawingSettings { IncludeRuntime = false, TextAsGeometry = true, EnsureViewboxPosition = false, EnsureViewboxSize = false };
                using var svg = new MemoryStream(Encoding.UTF8.GetBytes(text));
                // Reads from the rewritten text in memory rather than from the resource itself.
                var read = new FileSvgReader(settings, false).Read(svg);
                // Frozen drawings can be shared by the cached images.
                read?.Freeze();
                return read;
            }
            catch (Exception ex) { Log.Warning(ex, "Icon {File} didn't load", file); return null; }
        }

        [System.Text.RegularExpressions.GeneratedRegex("<svg\\b[^>]*\\bviewBox=\"([^\"]+)\"")]
        private static partial Regex ViewBoxAttr();

        [System.Text.RegularExpressions.GeneratedRegex("<circle cx=\"16\" cy=\"16\" r=\"10\" fill=\"#(?:7CCB96|7DC2F1)\"\\s*/>", RegexOptions.IgnoreCase)]
        private static partial Regex DiscCircle();

        [System.Text.RegularExpressions.GeneratedRegex("<clipPath id=\"([^\"]+)\">\\s*<circle cx=\"16\" cy=\"16\" r=\"10\"\\s*/>\\s*</clipPath>")]
        private static partial Regex BadgeClip();

        /// <summary>
        /// The svg element's viewBox as a Rect, or null.
        /// </summary>
        static Rect? ViewBox(string file)
        {
            var text = Text(file);
            if (text is null || ViewBoxAttr().Match(text) is not { Success: true } m) return null;
            static bool Num(string s, out double v) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            // Splits on spaces or commas, so "0 0 32 32" gives (0,0,32,32).
            var parts = m.Groups[1].Value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var values = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!Num(parts[i], out values[i])) return null;
            // Needs exactly four numbers with a positive width and height.
            if (values.Length != 4 || values[2] <= 0 || values[3] <= 0) return null;
            return new Rect(values[0], values[1], values[2], values[3]);
        }

        /// <summary>
        /// Finds the drawing's visible pixels and returns their bounds in drawing units.
        /// </summary>
        internal static Rect Ink(Drawing drawing)
        {
            // Rendered at 8px per unit with a 64px margin.
            var canvas = new DrawingVisual();
            using (var cx = canvas.RenderOpen())
            {
                // Unit (0,0) lands on pixel (64,64) at 8 pixels per unit, so units -8 to 40 are
                // covered. Anything outside is not counted.
                cx.PushTransform(new MatrixTransform(8, 0, 0, 8, 64, 64));
                cx.DrawDrawing(drawing);
            }
            // A 384×384 canvas is 48 units at 8 pixels per unit.
            var bitmap = new RenderTargetBitmap(384, 384, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(canvas);
            var pixels = new byte[384 * 384 * 4];
            bitmap.CopyPixels(pixels, 384 * 4, 0);
            int minX = 384, minY = 384, maxX = -1, maxY = -1;
            // A pixel counts as ink when its alpha is over 24 out of 255.
            for (int y = 0; y < 384; y++)
                for (int x = 0; x < 384; x++)
                    if (pixels[(y * 384 + x) * 4 + 3] > 24) { minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); }
            // Converts back to units: columns 128 to 207 give left 8 and width 10. No ink gives
            // Rect.Empty.
            return maxX >= 0 ? new Rect(minX / 8.0 - 64 / 8.0, minY / 8.0 - 64 / 8.0, (maxX - minX + 1) / 8.0, (maxY - minY + 1) / 8.0) : Rect.Empty;
        }

        // fill="#...", stroke="#..." and stop-color="#..." attributes.
        [System.Text.RegularExpressions.GeneratedRegex("((?:fill|stroke|stop-color)=\")(#[0-9A-Fa-f]{6})\"")]
        private static partial Regex ColourAttr();

        // The disc comes off; light colours go white, and the dark ones take the idle rendering's
        // dark ink in the same order of darkness.
        internal static string OnButton(string glyph, string svg)
        {
            // Gathers distinct uppercase colours under 0.8 lightness, excluding the disc colours,
            // ordered darkest first.
            List<string> Darks(string text) => ColourAttr().Matches(text)
                .Select(m => m.Groups[2].Value.ToUpperInvariant())
                .Where(c => c != HoverDisc && c != OpenDisc && Light(c) < 0.8)
                .Distinct().OrderBy(Light).ToList();
            // Removes only a radius-10 disc at (16,16) in one of the two disc colours.
            svg = DiscCircle().Replace(svg, "");
            // The idle file's dark colours form the target palette. With no idle file, dark
            // colours stay as they are.
            var idle = Text(GlyphFile(glyph, IconState.Idle)) is { } t ? Darks(t) : new List<string>();
            var mine = Darks(svg);
            svg = ColourAttr().Replace(svg, m =>
            {
                var colour = m.Groups[2].Value.ToUpperInvariant();
                // Colours at 0.8 lightness or more become white.
                if (Light(colour) >= 0.8) return m.Groups[1].Value + "#FFFFFF\"";
                var step = mine.IndexOf(colour);
                // The nth darkest colour takes the idle's nth darkest, and any beyond take its
                // lightest dark. For example, mine [#102030,#405060] with idle [#000000] both
                // become #000000.
                if (step >= 0 && idle.Count > 0) return m.Groups[1].Value + idle[Math.Min(step, idle.Count - 1)] + "\"";
                return m.Value;
            });
            return svg;
        }

        static double Light(string hex)
        {
            // Skips the leading '#' and reads six hex digits.
            var v = Convert.ToInt32(hex[1..], 16);
            // Rec. 709 luminance weights on the stored values, scaled to 0–1. #FFFFFF gives 1 and
            // #808080 about 0.502.
            return (0.2126 * (v >> 16 & 255) + 0.7152 * (v >> 8 & 255) + 0.0722 * (v & 255)) / 255;
        }

        public static ImageSource Emote(int index)
        {
            // Only indices 1 to 23 have assets, and any other gives null.
            if (index < 1 || index > 23) return null;
            return Cached(EmoteFile(index), () => Framed(EmoteFile(index)));
        }

        static string Text(string file)
        {
            try
            {
                // A missing resource comes back as null. Only IOException is turned into null
                // below.
                var stream = System.Windows.Application.GetResourceStream(new Uri(Root + file));
                if (stream is null) return null;
                using var reader = new StreamReader(stream.Stream);
                return reader.ReadToEnd();
            }
            catch (IOException) { return null; }
        }
    }
}
