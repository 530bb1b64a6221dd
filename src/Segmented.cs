using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace ElraDor;

internal sealed class Segmented : Border
{
    public int Index { get; private set; }
    public event Action<int>? Changed;

    private readonly Grid _thumb = new();
    private readonly TranslateTransform _tx = new();
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal };
    // One surface deliberately: the thumb slides behind the labels across the whole
    // control.
    private readonly Grid _host = new() { FlowDirection = FlowDirection.LeftToRight };
    private readonly List<TextBlock> _items = new();

    public Segmented(IList<string> labels, int selected = 0)
    {
        Background = K.B("Line");
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(4);
        // Keyboard-focusable directly, like WPF's own radio buttons.
        Focusable = true;
        FocusVisualStyle = null;
        // With an empty list, Index stays 0. Place and Select both guard against having no items.
        Index = (int)K.Clamp(selected, 0, Math.Max(0, labels.Count - 1));

        // The thumb slides between cells. Its colors are the card's, not the outer lit panel.
        _thumb.HorizontalAlignment = HorizontalAlignment.Left;
        _thumb.VerticalAlignment = VerticalAlignment.Top;
        _thumb.RenderTransform = _tx;
        // The thumb is added before the row, so it draws behind the labels. Hit-testing is off so
        // clicks pass through to the labels.
        _thumb.IsHitTestVisible = false;
        _thumb.Children.Add(new Shadow
        {
            Radius = 9, Blur = 10, Spread = -4, OffsetY = 4, Layers = 4,
            Color = K.C("ShadowSoftC")
        });
        _thumb.Children.Add(new Border { CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1),
            Background = K.B("Card2Fill"), BorderBrush = K.B("CardRim") });
        _host.Children.Add(_thumb);
        for (var i = 0; i < labels.Count; i++)
        {
            var idx = i;
            var tb = new TextBlock
            {
                Text = labels[i],
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.5,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent,
                Padding = new Thickness(16, 6, 16, 6),
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            tb.MouseLeftButtonUp += (_, __) => Select(idx);
            // Setting Press hooks the label into Fx. With lift 0 and grow 1, it only shrinks while
            // pressed.
            Fx.SetPress(tb, 0.95);
            _items.Add(tb);
            _row.Children.Add(tb);
        }
        _host.Children.Add(_row);
        Child = _host;
        Paint();
        Loaded += (_, _) => Place(false);
        // Position is recomputed whenever the labels change size, for example after a font or text
        // change.
        _row.SizeChanged += (_, _) => Place(false);

        // The radio-group contract: Tab in, arrows move and select, so the control
        // answers to its own arrows first.
        PreviewKeyDown += (_, e) =>
        {
            var d = e.Key == Key.Right ? 1 : e.Key == Key.Left ? -1 : 0;
            if (d == 0) return;
            // At either end the clamp repeats the current index, so Select does nothing. The key
            // is still handled, so focus stays put.
            Select((int)K.Clamp(Index + d, 0, _items.Count - 1)); e.Handled = true;
        };
    }

    public void Select(int i, bool raise = true, bool animate = true)
    {
        // Reselecting the current index raises no event. Pass raise = false to change the
        // selection without notifying.
        if (i == Index || i < 0 || i >= _items.Count) return;
        Index = i;
        Paint();
        Place(animate);
        if (raise) Changed?.Invoke(i);
    }

    private void Paint()
    {
        for (var i = 0; i < _items.Count; i++) _items[i].Foreground = K.B(i == Index ? "Text" : "Muted");
    }

    private void Place(bool animate)
    {
        // Before layout there is no width to measure. Loaded and SizeChanged call Place again
        // later.
        if (_items.Count == 0 || !_items[Index].IsLoaded || _items[Index].ActualWidth <= 0) return;
        var t = _items[Index];
        var width = t.ActualWidth;
        var at = t.TransformToAncestor(_host).TransformBounds(new Rect(0, 0, t.ActualWidth, t.ActualHeight)).TopLeft;
        _thumb.Height = t.ActualHeight;
        // Reduced motion: the thumb is already where it should be.
        if (!animate || !Fx.Enabled || double.IsNaN(_thumb.Width)) { _thumb.Width = width; _tx.BeginAnimation(TranslateTransform.XProperty, null); _tx.X = at.X; return; }
        // Animations beat local values, so the width animation runs from the old width
        // to the new one while the thumb slides to the selected cell.
        var from = _thumb.Width;
        _thumb.Width = width;
        _thumb.BeginAnimation(FrameworkElement.WidthProperty,
            new DoubleAnimation(from, width, TimeSpan.FromMilliseconds(520))
            { EasingFunction = SpringEase.I, FillBehavior = FillBehavior.Stop });
        Fx.Anim(_tx, TranslateTransform.XProperty, at.X);
    }
}
