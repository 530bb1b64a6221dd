/*
 * Adds a moving highlight to a progress bar's filled part and lets the value ease toward a target.
 * OnApplyTemplate places a gradient-filled rectangle inside the indicator border. Shimmer then
 * slides that gradient's transform across the fill, and it applies the template itself when
 * needed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace ElraDor;

/// <summary>ProgressBar with a continuously glidable value and a subtle
/// shimmer over the filled portion.</summary>
internal sealed class GlassBar : ProgressBar
{
    private Rectangle? _sheen;
    private TranslateTransform? _sheenMove;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Indicator") is Border ind && _sheen is null)
        {
            var g = new LinearGradientBrush
            { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0), SpreadMethod = GradientSpreadMethod.Pad };
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), .3));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(102, 255, 255, 255), .5));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), .7));
            // The offset is in brush widths because it is a RelativeTransform. At -1.2 the bright
            // band between stops .3 and .7 lies at -0.9 to -0.5, left of the fill, and Pad keeps
            // the transparent end colours outside it.
            _sheenMove = new TranslateTransform(-1.2, 0);
            g.RelativeTransform = _sheenMove;
            _sheen = new Rectangle
            { Fill = g, RadiusX = 4, RadiusY = 4, IsHitTestVisible = false };
            ind.Child = _sheen;
        }
    }

    /// <summary>Glides the value smoothly so the fill eases between
    /// targets instead of snapping.</summary>
    public void GlideTo(double value) => Fx.Anim(this, ValueProperty, value, Fx.Out, 450);

    /// <summary>Shimmer loop on the filled part.</summary>
    public void Shimmer(bool on)
    {
        if (_sheenMove is null) ApplyTemplate();
        if (_sheenMove is null) return;
        // Clearing any running animation lets X be reset to the off-left start, so switching off
        // hides the band and switching on always begins from the left.
        _sheenMove.BeginAnimation(TranslateTransform.XProperty, null);
        _sheenMove.X = -1.2;
        if (on && Fx.Enabled)
        {
            // Ending at 1.4 puts the band at 1.7 to 2.1, past the right edge, before it repeats
            // from -1.2.
            var a = new DoubleAnimation(-1.2, 1.4, TimeSpan.FromMilliseconds(2200))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            Timeline.SetDesiredFrameRate(a, 15);
            _sheenMove.BeginAnimation(TranslateTransform.XProperty, a);
        }
    }
}
