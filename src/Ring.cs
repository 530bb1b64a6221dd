/*
 * Draws a circular progress indicator in OnRender: a full track circle plus an arc whose length
 * follows Fraction, starting at the top and running clockwise. Fraction re-renders the element on
 * change and raises FractionChanged with the new value.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElraDor;

/// <summary>A progress ring drawn live: a dim circle track with an
/// accent arc on top. Fraction 0..1 sets the arc; animating it shows the
/// ring filling.</summary>
internal sealed class Ring : FrameworkElement
{
    public static readonly DependencyProperty FractionProperty =
        DependencyProperty.Register(nameof(Fraction), typeof(double), typeof(Ring),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender,
                (d, e) => ((Ring)d).FractionChanged?.Invoke((double)e.NewValue)));
    public double Fraction { get => (double)GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public event Action<double>? FractionChanged;
    public double Thickness { get; set; } = 8;

    /// <summary>
    /// The target is clamped to 0..1 before it is handed to Fx.Anim.
    /// </summary>
    public void GlideTo(double value) => Fx.Anim(this, FractionProperty, K.Clamp(value, 0, 1), Fx.Out, 450);

    protected override void OnRender(DrawingContext dc)
    {
        double d = Math.Min(ActualWidth, ActualHeight);
        if (d <= 0) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Subtracting the pen thickness keeps the stroke inside the element. At 100 by 80 with
        // thickness 8, d is 80 and r is 36, so the stroke reaches 40 from the centre.
        double r = (d - Thickness) / 2;
        var track = new Pen(K.B("Line"), Thickness); track.Freeze();
        dc.DrawEllipse(null, track, center, r, r);

        double f = K.Clamp(Fraction, 0, 1);
        if (f <= .002) return;
        var arcPen = new Pen(new LinearGradientBrush(K.C("Accent1C"), K.C("Accent2C"), 45), Thickness)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A nearly full fraction draws a whole ellipse, since an arc whose end point equals its
        // start draws nothing.
        if (f >= .999) { dc.DrawEllipse(null, arcPen, center, r, r); return; }

        double start = -Math.PI / 2, sweep = f * 2 * Math.PI;
        var p0 = new Point(center.X, center.Y - r);
        // At f = .25 the end angle is 0, which puts the end point r to the right of the centre.
        var p1 = new Point(center.X + r * Math.Cos(start + sweep), center.Y + r * Math.Sin(start + sweep));
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(p0, false, false);
            // isLargeArc is set only past half a turn, so the arc takes the longer way once f
            // exceeds .5.
            ctx.ArcTo(p1, new Size(r, r), 0, f > .5, SweepDirection.Clockwise, true, false);
        }
        geo.Freeze();
        // Stroked as a path so the arc ends get rounded caps.
        dc.DrawGeometry(null, arcPen, geo);
    }
}
