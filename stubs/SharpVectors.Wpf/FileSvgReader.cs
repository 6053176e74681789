// Stands in for SharpVectors' FileSvgReader: reads an SVG document into a WPF DrawingGroup. It draws
// what the app's icons use: svg, g, use, path, rect, circle, ellipse, line, polyline, polygon and
// text; fill, stroke and their opacities, fill-rule, line caps and joins, dashes, opacity,
// transform, clip-path, and linear and radial gradients. Filters, masks, markers and patterns
// are not drawn.
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Converters;

public sealed class FileSvgReader
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";

    /// <summary>Properties that children take from their parents unless they set their own.</summary>
    private static readonly string[] Inherited =
    {
        "fill", "fill-opacity", "fill-rule", "stroke", "stroke-width", "stroke-opacity", "stroke-linecap",
        "stroke-linejoin", "stroke-miterlimit", "stroke-dasharray", "font-size", "font-family", "font-weight",
        "text-anchor", "color",
    };

    private readonly WpfDrawingSettings _settings;
    private Dictionary<string, XElement> _ids = new();

    public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded = false)
    {
        _settings = settings ?? new WpfDrawingSettings();
    }

    /// <summary>The drawing, or null when the stream holds no svg element.</summary>
    public DrawingGroup? Read(Stream svgStream)
    {
        var root = XDocument.Load(svgStream).Root;
        if (root is null || root.Name.LocalName != "svg")
            return null;
        _ids = root.DescendantsAndSelf().Where(e => e.Attribute("id") is not null)
            .GroupBy(e => (string)e.Attribute("id")!).ToDictionary(g => g.Key, g => g.First());
        var drawing = Group(root, new Dictionary<string, string>());
        if (ViewBox(root) is { } box)
        {
            if (_settings.EnsureViewboxSize)
                drawing.Children.Insert(0, new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(box)));
            if (_settings.EnsureViewboxPosition && (box.X != 0 || box.Y != 0))
                drawing.Transform = new TranslateTransform(-box.X, -box.Y);
        }
        return drawing;
    }

    private static Rect? ViewBox(XElement svg)
    {
        var values = Numbers((string?)svg.Attribute("viewBox"));
        return values.Count == 4 && values[2] > 0 && values[3] > 0 ? new Rect(values[0], values[1], values[2], values[3]) : null;
    }

    /// <summary>An element and its children as a group, with the element's transform, opacity and clip.</summary>
    private DrawingGroup Group(XElement element, Dictionary<string, string> parent)
    {
        var style = Styles(element, parent);
        var group = new DrawingGroup();
        if (element.Name.LocalName is "svg" or "g" or "a" or "switch")
        {
            foreach (var child in element.Elements())
                if (Draw(child, style) is { } drawing)
                    group.Children.Add(drawing);
        }
        else if (element.Name.LocalName == "use")
        {
            if (Href(element) is { } used && Draw(used, style) is { } drawing)
            {
                group.Children.Add(drawing);
                group.Transform = new TranslateTransform(Length(element, "x"), Length(element, "y"));
            }
        }
        else if (Shape(element, style) is { } geometry)
        {
            group.Children.Add(new GeometryDrawing(Paint(style, "fill", "black"), Pen(style), geometry));
        }
        if (Transform(element) is { } transform)
            group.Transform = group.Transform is { } own ? new TransformGroup { Children = { own, transform } } : transform;
        if (Get(element, "opacity") is { } opacity)
            group.Opacity = Number(opacity);
        if (Url(Get(element, "clip-path")) is { } clip)
            group.ClipGeometry = Clip(clip);
        return group;
    }

    private Drawing? Draw(XElement element, Dictionary<string, string> style) => element.Name.LocalName switch
    {
        "svg" or "g" or "a" or "switch" or "use" or "path" or "rect" or "circle" or "ellipse" or "line" or "polyline"
            or "polygon" or "text" => Get(element, "display") == "none" ? null : Group(element, style),
        _ => null,
    };

    /// <summary>The element's own properties over those it inherits; a style attribute beats a plain one.</summary>
    private static Dictionary<string, string> Styles(XElement element, Dictionary<string, string> parent)
    {
        var style = new Dictionary<string, string>(parent);
        foreach (var name in Inherited)
            if (Get(element, name) is { } value && value != "inherit")
                style[name] = value;
        return style;
    }

    private static string? Get(XElement element, string name)
    {
        foreach (var declaration in ((string?)element.Attribute("style") ?? "").Split(';'))
        {
            var parts = declaration.Split(':', 2);
            if (parts.Length == 2 && parts[0].Trim() == name)
                return parts[1].Trim();
        }
        return ((string?)element.Attribute(name))?.Trim();
    }

    private Geometry? Shape(XElement e, Dictionary<string, string> style)
    {
        Geometry? geometry = e.Name.LocalName switch
        {
            "path" => Get(e, "d") is { Length: > 0 } d
                ? Geometry.Parse((style.GetValueOrDefault("fill-rule") == "evenodd" ? "F0 " : "F1 ") + d) : null,
            "rect" => Rectangle(e),
            "circle" => new EllipseGeometry(new Point(Length(e, "cx"), Length(e, "cy")), Length(e, "r"), Length(e, "r")),
            "ellipse" => new EllipseGeometry(new Point(Length(e, "cx"), Length(e, "cy")), Length(e, "rx"), Length(e, "ry")),
            "line" => new LineGeometry(new Point(Length(e, "x1"), Length(e, "y1")), new Point(Length(e, "x2"), Length(e, "y2"))),
            "polyline" or "polygon" => Poly(Numbers(Get(e, "points")), e.Name.LocalName == "polygon", style),
            "text" => Text(e, style),
            _ => null,
        };
        return geometry is null || geometry.IsEmpty() ? null : geometry;
    }

    private static Geometry Rectangle(XElement e)
    {
        // A corner radius given on one axis only applies to both.
        var rx = Get(e, "rx") is null ? Length(e, "ry") : Length(e, "rx");
        var ry = Get(e, "ry") is null ? rx : Length(e, "ry");
        var rect = new Rect(Length(e, "x"), Length(e, "y"), Math.Max(0, Length(e, "width")), Math.Max(0, Length(e, "height")));
        return new RectangleGeometry(rect, rx, ry);
    }

    private static Geometry? Poly(IReadOnlyList<double> points, bool closed, Dictionary<string, string> style)
    {
        if (points.Count < 4)
            return null;
        var geometry = new StreamGeometry { FillRule = style.GetValueOrDefault("fill-rule") == "evenodd" ? FillRule.EvenOdd : FillRule.Nonzero };
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(points[0], points[1]), true, closed);
            for (var i = 2; i + 1 < points.Count; i += 2)
                context.LineTo(new Point(points[i], points[i + 1]), true, true);
        }
        return geometry;
    }

    private static Geometry? Text(XElement e, Dictionary<string, string> style)
    {
        var text = e.Value.Trim();
        if (text.Length == 0)
            return null;
        var size = style.TryGetValue("font-size", out var s) ? Number(s) : 16;
        var weight = style.GetValueOrDefault("font-weight") is "bold" or "700" or "800" or "900" ? FontWeights.Bold : FontWeights.Normal;
        var typeface = new Typeface(new FontFamily(style.GetValueOrDefault("font-family")?.Trim('\'', '"') ?? "Segoe UI"),
            FontStyles.Normal, weight, FontStretches.Normal);
        var formatted = new FormattedText(text, Invariant, FlowDirection.LeftToRight, typeface, size, Brushes.Black, 1.0);
        // y is the baseline; text-anchor places x at the start, the middle or the end.
        var x = Length(e, "x") - style.GetValueOrDefault("text-anchor") switch
        {
            "middle" => formatted.WidthIncludingTrailingWhitespace / 2,
            "end" => formatted.WidthIncludingTrailingWhitespace,
            _ => 0,
        };
        return formatted.BuildGeometry(new Point(x, Length(e, "y") - formatted.Baseline));
    }

    private Brush? Paint(Dictionary<string, string> style, string property, string fallback)
    {
        var value = style.GetValueOrDefault(property, fallback);
        var opacity = style.TryGetValue(property + "-opacity", out var o) ? Number(o) : 1;
        if (value == "currentColor")
            value = style.GetValueOrDefault("color", "black");
        Brush? brush;
        if (Url(value) is { } id)
        {
            // A paint server that can't be found falls back to the colour written after it, if any.
            brush = Gradient(id) ?? (Colour(value[(value.IndexOf(')') + 1)..].Trim()) is { } c ? new SolidColorBrush(c) : null);
        }
        else
        {
            brush = Colour(value) is { } colour ? new SolidColorBrush(colour) : null;
        }
        if (brush is not null && opacity < 1)
            brush.Opacity = opacity;
        return brush;
    }

    private Pen? Pen(Dictionary<string, string> style)
    {
        if (Paint(style, "stroke", "none") is not { } brush)
            return null;
        var width = style.TryGetValue("stroke-width", out var w) ? Number(w) : 1;
        if (width <= 0)
            return null;
        var cap = style.GetValueOrDefault("stroke-linecap") switch { "round" => PenLineCap.Round, "square" => PenLineCap.Square, _ => PenLineCap.Flat };
        var pen = new Pen(brush, width)
        {
            StartLineCap = cap,
            EndLineCap = cap,
            DashCap = cap,
            LineJoin = style.GetValueOrDefault("stroke-linejoin") switch { "round" => PenLineJoin.Round, "bevel" => PenLineJoin.Bevel, _ => PenLineJoin.Miter },
            MiterLimit = style.TryGetValue("stroke-miterlimit", out var m) ? Number(m) : 4,
        };
        // WPF counts dashes in pen widths, SVG in user units.
        var dashes = Numbers(style.GetValueOrDefault("stroke-dasharray"));
        if (dashes.Count > 0 && dashes.Any(d => d > 0))
            pen.DashStyle = new DashStyle(dashes.Select(d => d / width), 0);
        return pen;
    }

    private Brush? Gradient(string id)
    {
        if (!_ids.TryGetValue(id, out var element) || element.Name.LocalName is not ("linearGradient" or "radialGradient"))
            return null;
        // Stops and attributes not given come from the gradient this one links to.
        var chain = new List<XElement>();
        for (var at = element; at is not null && !chain.Contains(at); at = Href(at))
            chain.Add(at);
        string? Attr(string name) => chain.Select(g => (string?)g.Attribute(name)).FirstOrDefault(v => v is not null);
        var stops = new GradientStopCollection();
        foreach (var stop in chain.Select(g => g.Elements().Where(s => s.Name.LocalName == "stop").ToList()).FirstOrDefault(s => s.Count > 0) ?? new())
        {
            var colour = Colour(Get(stop, "stop-color") ?? "black") ?? Colors.Black;
            var alpha = Get(stop, "stop-opacity") is { } a ? Number(a) : 1;
            colour.A = (byte)Math.Round(colour.A * Math.Clamp(alpha, 0, 1));
            stops.Add(new GradientStop(colour, Math.Clamp(Fraction(Get(stop, "offset") ?? "0"), 0, 1)));
        }
        var mapping = Attr("gradientUnits") == "userSpaceOnUse" ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
        double At(string name, string fallback) => Fraction(Attr(name) ?? fallback);
        GradientBrush brush;
        if (element.Name.LocalName == "linearGradient")
        {
            brush = new LinearGradientBrush(stops, new Point(At("x1", "0"), At("y1", "0")), new Point(At("x2", "100%"), At("y2", "0")));
        }
        else
        {
            var centre = new Point(At("cx", "50%"), At("cy", "50%"));
            var r = At("r", "50%");
            brush = new RadialGradientBrush(stops)
            {
                Center = centre,
                RadiusX = r,
                RadiusY = r,
                GradientOrigin = new Point(Attr("fx") is { } fx ? Fraction(fx) : centre.X, Attr("fy") is { } fy ? Fraction(fy) : centre.Y),
            };
        }
        brush.MappingMode = mapping;
        brush.SpreadMethod = Attr("spreadMethod") switch { "reflect" => GradientSpreadMethod.Reflect, "repeat" => GradientSpreadMethod.Repeat, _ => GradientSpreadMethod.Pad };
        if (Parse(Attr("gradientTransform")) is { } transform)
            brush.Transform = transform;
        return brush;
    }

    private Geometry? Clip(string id)
    {
        if (!_ids.TryGetValue(id, out var clipPath) || clipPath.Name.LocalName != "clipPath")
            return null;
        var shapes = new GeometryGroup { FillRule = FillRule.Nonzero };
        foreach (var child in clipPath.Elements())
        {
            var shape = child.Name.LocalName == "use" ? Href(child) : child;
            if (shape is null || Shape(shape, Styles(shape, new())) is not { } geometry)
                continue;
            if (Transform(child) is { } transform)
                geometry = new GeometryGroup { Children = { geometry }, Transform = transform };
            shapes.Children.Add(geometry);
        }
        if (Transform(clipPath) is { } own)
            shapes.Transform = own;
        return shapes;
    }

    private XElement? Href(XElement element)
    {
        var href = (string?)element.Attribute(XLink + "href") ?? (string?)element.Attribute("href");
        return href is { Length: > 1 } && href[0] == '#' && _ids.TryGetValue(href[1..], out var target) ? target : null;
    }

    private static string? Url(string? value)
    {
        var match = value is null ? null : Regex.Match(value, @"^url\(\s*['""]?#([^)'""]+)['""]?\s*\)");
        return match is { Success: true } ? match.Groups[1].Value : null;
    }

    private static Transform? Transform(XElement element) => Parse((string?)element.Attribute("transform"));

    /// <summary>An SVG transform list, applied right to left as SVG reads it.</summary>
    private static Transform? Parse(string? list)
    {
        if (string.IsNullOrWhiteSpace(list))
            return null;
        var total = Matrix.Identity;
        foreach (Match step in Regex.Matches(list, @"(\w+)\s*\(([^)]*)\)"))
        {
            var v = Numbers(step.Groups[2].Value);
            double V(int i, double fallback) => i < v.Count ? v[i] : fallback;
            var m = Matrix.Identity;
            switch (step.Groups[1].Value)
            {
                case "matrix" when v.Count == 6: m = new Matrix(v[0], v[1], v[2], v[3], v[4], v[5]); break;
                case "translate": m.Translate(V(0, 0), V(1, 0)); break;
                case "scale": m.Scale(V(0, 1), V(1, V(0, 1))); break;
                case "rotate": m.RotateAt(V(0, 0), V(1, 0), V(2, 0)); break;
                case "skewX": m = new Matrix(1, 0, Math.Tan(V(0, 0) * Math.PI / 180), 1, 0, 0); break;
                case "skewY": m = new Matrix(1, Math.Tan(V(0, 0) * Math.PI / 180), 0, 1, 0, 0); break;
            }
            total.Prepend(m);
        }
        return new MatrixTransform(total);
    }

    private static Color? Colour(string? value)
    {
        if (string.IsNullOrEmpty(value) || value is "none" or "transparent")
            return value == "transparent" ? Colors.Transparent : null;
        if (value[0] == '#' && value.Length is 4 or 7 && int.TryParse(value[1..], NumberStyles.HexNumber, Invariant, out var hex))
        {
            return value.Length == 7
                ? Color.FromRgb((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex)
                : Color.FromRgb((byte)((hex >> 8 & 15) * 17), (byte)((hex >> 4 & 15) * 17), (byte)((hex & 15) * 17));
        }
        var rgb = Regex.Match(value, @"^rgba?\(([^)]*)\)$");
        if (rgb.Success)
        {
            var parts = rgb.Groups[1].Value.Split(',', StringSplitOptions.TrimEntries);
            byte Channel(string p) => (byte)Math.Clamp(Math.Round(p.EndsWith('%') ? Number(p[..^1]) * 2.55 : Number(p)), 0, 255);
            if (parts.Length >= 3)
                return Color.FromArgb(parts.Length > 3 ? (byte)Math.Round(Math.Clamp(Number(parts[3]), 0, 1) * 255) : (byte)255,
                    Channel(parts[0]), Channel(parts[1]), Channel(parts[2]));
        }
        try
        {
            return ColorConverter.ConvertFromString(value) as Color?;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException)
        {
            return null;
        }
    }

    private static double Length(XElement element, string name) => Get(element, name) is { } value ? Number(value) : 0;

    /// <summary>A number or a percentage, as a fraction where it is a percentage.</summary>
    private static double Fraction(string value) => value.EndsWith('%') ? Number(value[..^1]) / 100 : Number(value);

    private static double Number(string value)
    {
        var match = Regex.Match(value, @"^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");
        return match.Success ? double.Parse(match.Value, NumberStyles.Float, Invariant) : 0;
    }

    private static List<double> Numbers(string? list) => list is null ? new() : Regex
        .Matches(list, @"[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?").Select(m => double.Parse(m.Value, NumberStyles.Float, Invariant)).ToList();
}
