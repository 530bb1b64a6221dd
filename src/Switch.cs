using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElraDor;

/// <summary>Slider switch with a squash-and-stretch knob.</summary>
internal sealed class Switch : CheckBox
{
    /// <summary>
    /// Squash is added before the move, so the knob stretches about its own centre (origin .5, .5)
    /// and the slide is applied after it.
    /// </summary>
    private readonly TranslateTransform _move = new();
    private readonly ScaleTransform _squash = new(1, 1);
    private FrameworkElement? _knob;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _knob = GetTemplateChild("PART_Knob") as FrameworkElement;
        if (_knob is null) return;
        var group = new TransformGroup();
        group.Children.Add(_squash);
        group.Children.Add(_move);
        _knob.RenderTransformOrigin = new Point(.5, .5);
        _knob.RenderTransform = group;
        _move.X = Target();                 // no animation for the first paint
    }

    /// <summary>
    /// Checked places the knob 20 units to the right and unchecked places it at 0.
    /// </summary>
    private double Target() => IsChecked == true ? 20 : 0;

    /// <summary>Glides the knob to its side whenever IsChecked changes: a click, code or a
    /// binding. Before the template is applied OnApplyTemplate places it.</summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsCheckedProperty && _knob is not null)
            Fx.Anim(_move, TranslateTransform.XProperty, Target(), null, 520);
    }

    /// <summary>While pressed the knob stretches wide; on release it
    /// returns to its round shape.</summary>
    protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsPressedChanged(e);
        // Without the knob part there is nothing to stretch, and nothing slides either.
        if (_knob is not null)
            Fx.Anim(_squash, ScaleTransform.ScaleXProperty, IsPressed ? 1.35 : 1.0);
    }
}
