/*
 * Gives a button a glow whose opacity follows hover and, for the primary variant, a sheen sweep on
 * hover. The constructor hands Hover to Fx.Attach as its callback, and both effects act only once
 * the template supplies the sheenT transform and the PART_Glow element.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElraDor;

/// <summary>Glass-look button: press scales to 0.96, a glow behind it
/// brightens on hover, and a sheen band sweeps over the accent button.</summary>
internal sealed class GlassButton : Button
{
    public static readonly DependencyProperty IsPrimaryProperty =
        DependencyProperty.Register(nameof(IsPrimary), typeof(bool), typeof(GlassButton),
            new PropertyMetadata(false));
    public bool IsPrimary
    {
        get => (bool)GetValue(IsPrimaryProperty);
        set => SetValue(IsPrimaryProperty, value);
    }

    private TranslateTransform? _sheenMove;
    private Shadow? _glow;

    public GlassButton()
    {
        Fx.Attach(this, 2, 1, 0.96, Hover);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _sheenMove = Template.FindName("sheenT", this) as TranslateTransform;
        _glow = GetTemplateChild("PART_Glow") as Shadow;
        // The glow colour is chosen from IsPrimary only here, when the template is applied.
        if (_glow is not null) _glow.Color = IsPrimary ? K.C("AccentGlowC") : K.C("ShadowSoftC");
    }

    private void Hover(bool on)
    {
        if (_glow is not null)
            Fx.Anim(_glow, OpacityProperty, on ? 1.0 : IsPrimary ? .8 : .9);
        if (on && IsPrimary) Sweep();
    }

    /// <summary>One sweep of the sheen band over the button.</summary>
    public void Sweep()
    {
        if (_sheenMove is null || !Fx.Enabled) return;
        // FillBehavior.Stop returns X to its base value when the 800 ms sweep ends.
        _sheenMove.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-1.4, 1.4, TimeSpan.FromMilliseconds(800))
            { EasingFunction = Fx.Out, FillBehavior = FillBehavior.Stop });
    }
}
