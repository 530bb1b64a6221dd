/*
 * Draws named line icons from a table of path strings laid out on a 24-unit grid. Get turns a name
 * into geometry: it parses the path string the first time that name is asked for, freezes it and
 * caches it, and returns null for names not in the table. OnRender scales that geometry to the
 * icon's size and strokes it with a round-capped pen built from Foreground and Weight. Glyph,
 * Foreground and Weight all affect render, so changing any of them redraws the icon. Foreground
 * inherits, so an icon with no brush of its own takes the foreground of its ancestors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ElraDor;

// ── Icons ─────────────────────────────────────────────────
internal sealed class StrokeIcon : FrameworkElement
{
    /// <summary>
    /// Filled lazily by Get; names missing from Data are never stored, so each such lookup checks
    /// Data again.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Geometries = new();

    /// <summary>Icon name, a key into the path table below.</summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(StrokeIcon),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(StrokeIcon),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty WeightProperty =
        DependencyProperty.Register(nameof(Weight), typeof(double), typeof(StrokeIcon),
            new FrameworkPropertyMetadata(1.7, FrameworkPropertyMetadataOptions.AffectsRender));

    static StrokeIcon()
    {
        WidthProperty.OverrideMetadata(typeof(StrokeIcon), new FrameworkPropertyMetadata(20.0));
        HeightProperty.OverrideMetadata(typeof(StrokeIcon), new FrameworkPropertyMetadata(20.0));
        // An icon that inherited a right-to-left window's flow direction would draw its
        // geometry mirrored. Pinned LTR: an icon is not a piece of reading-order
        // content, and right-to-left chrome sits around it, not inside it.
        FlowDirectionProperty.OverrideMetadata(typeof(StrokeIcon),
            new FrameworkPropertyMetadata(FlowDirection.LeftToRight));
    }

    public StrokeIcon() { }
    /// <summary>
    /// size sets both Width and Height; a null foreground leaves the inherited or default gray
    /// brush in place.
    /// </summary>
    public StrokeIcon(string glyph, double size = 20, Brush? foreground = null, double weight = 1.7)
    {
        Glyph = glyph;
        Width = Height = size;
        Weight = weight;
        if (foreground != null) Foreground = foreground;
    }

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public double Weight { get => (double)GetValue(WeightProperty); set => SetValue(WeightProperty, value); }

    public static Geometry? Get(string name)
    {
        if (Geometries.TryGetValue(name, out var g)) return g;
        if (!Data.TryGetValue(name, out var s)) return null;
        // Freezing before caching lets one geometry instance be shared by every icon that draws
        // this glyph.
        g = Geometry.Parse(s); g.Freeze();
        return Geometries[name] = g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var g = Get(Glyph);
        // An empty or unknown glyph draws nothing at all.
        if (g is null) return;
        // The smaller side sets the scale, so the glyph stays square and anchored at the top left.
        // For example, a 20 by 30 icon uses 20 / 24 ≈ 0.833. The pen is scaled too, so a Weight of
        // 1.7 draws about 1.42 px wide.
        var scale = Math.Min(ActualWidth, ActualHeight) / 24;
        var pen = new Pen(Foreground, Weight) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        if (pen.CanFreeze) pen.Freeze();
        // Unit data transformed to the icon rectangle: one data set serves every size
        // without rebuilding path strings.
        dc.PushTransform(new ScaleTransform(scale, scale));
        // With a null fill only the outline is stroked, so closed shapes such as the folder stay
        // hollow.
        dc.DrawGeometry(null, pen, g);
        dc.Pop();
    }

    // One set on a 24-unit grid, reused everywhere.
    private static readonly Dictionary<string, string> Data = new()
    {
        ["dl"] = "M12 4v11m0 0l-4-4m4 4l4-4M5 20h14",
        ["refresh"] = "M20 11a8 8 0 0 0-14.5-4M4 4v4h4M4 13a8 8 0 0 0 14.5 4M20 20v-4h-4",
        ["trash"] = "M4 7h16M10 3h4M6 7l1 13h10l1-13M10 11v6M14 11v6",
        ["chk"] = "M5 12.5l4.5 4.5L19 7",
        ["folder"] = "M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z",
        ["cloud"] = "M7 18a4 4 0 1 1 .9-7.9A5.5 5.5 0 0 1 18.5 11 3.5 3.5 0 0 1 18 18z",
        ["alert"] = "M12 4l9.5 16.5h-19zM12 10v4.5M12 17.6h.01",
        ["x"] = "M6 6l12 12M18 6L6 18",
        ["min"] = "M6 12h12",
        ["moon"] = "M20 14.5A8 8 0 0 1 9.5 4 8 8 0 1 0 20 14.5z",
    };
}
