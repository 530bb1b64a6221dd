using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace ElraDor;

// ── Reduced motion ────────────────────────────────────────
// FENMETRO_REDUCED_MOTION=1 or the OS "show animations" off. When motion is
// disabled every interactive state lands on its end value: no springs, no slides,
// no ripples, no pulses. The static look is complete.
internal static class Motion
{
    /// <summary>
    /// The variable is read once, at type initialisation, and only the exact value "1" forces
    /// reduced motion.
    /// </summary>
    private static readonly bool Forced = Environment.GetEnvironmentVariable("FENMETRO_REDUCED_MOTION") == "1";
    /// <summary>
    /// The OS setting is read on every access, so toggling it takes effect on the next interaction
    /// without a restart.
    /// </summary>
    public static bool Enabled => !Forced && SystemParameters.ClientAreaAnimation;
}

// ── Motion ────────────────────────────────────────────────
// One spring (state), one ease-out (entrance).
internal sealed class SpringEase : EasingFunctionBase
{
    public const double Stiffness = 170;
    private const double C = 14, T = 0.8;     // damping, time scale
    private readonly double K;                // stiffness
    /// <summary>
    /// This is an underdamped spring, so it overshoots: at K = 170, W ≈ 13.04, Z ≈ 0.537, Wd ≈ 11.0.
    /// Stiffer springs lower Z. Z must stay below 1 (K above 49), or Math.Sqrt(1 - Z*Z) returns NaN.
    /// </summary>
    private readonly double W, Z, Wd;
    /// <summary>
    /// EaseIn makes WPF pass EaseInCore's value through unchanged. EaseOut would mirror the spring.
    /// </summary>
    public SpringEase(double stiffness = Stiffness)
    {
        K = stiffness;
        W = Math.Sqrt(K); Z = C / (2 * W); Wd = W * Math.Sqrt(1 - Z * Z);
        EasingMode = EasingMode.EaseIn;
    }
    protected override double EaseInCore(double t)
    {
        // At x = 0.8 the envelope exp(-7 * 0.8) is still about 0.004, so the end is pinned to
        // exactly 1.
        if (t >= 1) return 1;
        var x = t * T;
        return 1 - Math.Exp(-Z * W * x) * (Math.Cos(Wd * x) + (Z * W / Wd) * Math.Sin(Wd * x));
    }
    protected override Freezable CreateInstanceCore() => new SpringEase(K);
    private static SpringEase Make() { var e = new SpringEase(); e.Freeze(); return e; }
    /// <summary>
    /// A frozen instance can be shared by every animation that uses the default spring.
    /// </summary>
    public static readonly SpringEase I = Make();
}

internal static class K
{
    /// <summary>
    /// FindResource throws if the key is missing, so each key used here must exist in application
    /// resources.
    /// </summary>
    public static Brush B(string key) => (Brush)Application.Current.FindResource(key);
    public static Color C(string key) => (Color)Application.Current.FindResource(key);
    /// <summary>
    /// The alpha is clamped to [0, 1]. For example, 0.5 gives Math.Round(127.5), which is 128.
    /// </summary>
    public static Color Alpha(Color c, double a) => Color.FromArgb((byte)Math.Round(Math.Max(0, Math.Min(1, a)) * 255), c.R, c.G, c.B);
    /// <summary>
    /// No check is made that lo &lt;= hi. If hi &lt; lo, values above hi return hi.
    /// </summary>
    public static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
}

// ── Press / Lift / Grow ───────────────────────────────────
internal static class Fx
{
    public static bool Enabled => Motion.Enabled;

    /// <summary>
    /// Setting any of these properties, for example from XAML, hooks the element through Changed.
    /// The defaults (lift 0, press 1, grow 1) produce no visible motion.
    /// </summary>
    public static readonly DependencyProperty LiftProperty =
        DependencyProperty.RegisterAttached("Lift", typeof(double), typeof(Fx), new PropertyMetadata(0.0, Changed));
    public static readonly DependencyProperty PressProperty =
        DependencyProperty.RegisterAttached("Press", typeof(double), typeof(Fx), new PropertyMetadata(1.0, Changed));
    public static readonly DependencyProperty GrowProperty =
        DependencyProperty.RegisterAttached("Grow", typeof(double), typeof(Fx), new PropertyMetadata(1.0, Changed));

    private sealed class State
    {
        public bool Over, Down, Hooked;
        public Action<bool>? OnHover;
        public ScaleTransform Scale = new(1, 1);
        public TranslateTransform Move = new();
    }
    /// <summary>
    /// A weak table, so the state never keeps an element alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, State> States = new();

    public static double GetLift(DependencyObject o) => (double)o.GetValue(LiftProperty);
    public static void SetLift(DependencyObject o, double v) => o.SetValue(LiftProperty, v);
    public static double GetPress(DependencyObject o) => (double)o.GetValue(PressProperty);
    public static void SetPress(DependencyObject o, double v) => o.SetValue(PressProperty, v);
    public static double GetGrow(DependencyObject o) => (double)o.GetValue(GrowProperty);
    public static void SetGrow(DependencyObject o, double v) => o.SetValue(GrowProperty, v);

    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FrameworkElement el) Hook(el, null);
    }

    /// <summary>Attach hover/press animation to one element. The target scales around its
    /// center and lifts by `lift` on hover; press springs it to `press`.</summary>
    public static void Attach(FrameworkElement e, double lift = 0, double grow = 1, double press = 0.96, Action<bool>? onHover = null)
    {
        SetLift(e, lift); SetGrow(e, grow); SetPress(e, press);
        Hook(e, onHover);
    }

    private static void Hook(FrameworkElement e, Action<bool>? onHover)
    {
        var st = States.GetOrCreateValue(e);
        if (onHover != null) st.OnHover = onHover;
        // Several properties can be set in a row, and each one calls Hook. This guard subscribes
        // the handlers only once.
        if (st.Hooked) return;
        st.Hooked = true;

        e.MouseEnter += (_, _) => { st.Over = true; Apply(e, st); st.OnHover?.Invoke(true); };
        // Leaving the element also clears Down, so releasing the button outside it does not leave
        // it pressed.
        e.MouseLeave += (_, _) => { st.Over = false; st.Down = false; Apply(e, st); st.OnHover?.Invoke(false); };
        // The Preview events tunnel, so the press registers even when a child handles the click.
        e.PreviewMouseLeftButtonDown += (_, _) => { st.Down = true; Apply(e, st); };
        e.PreviewMouseLeftButtonUp += (_, _) => { st.Down = false; Apply(e, st); };
    }

    /// <summary>Wrap the element's render transform in a group once, then drive its
    /// numbers directly (animation writes the value it animates, so the animated
    /// number is the scale; a separate value would only take over when released).</summary>
    private static void Ensure(FrameworkElement e, State st)
    {
        // If the RenderTransform is replaced from outside, it is wrapped again and the replacement
        // is dropped.
        if (e.RenderTransform is TransformGroup g && g.Children.Contains(st.Scale)) return;
        // A group that Rig installed is adopted, so an entrance still running keeps moving the
        // element; anything else is wrapped in a new group of the same shape.
        (st.Scale, st.Move) = Rig(e);
    }

    private static void Apply(FrameworkElement e, State st)
    {
        var lift = GetLift(e);
        var grow = GetGrow(e);
        var press = GetPress(e);
        // Press wins over hover. With grow 1.02 and press 0.96, hovering gives 1.02 and holding
        // gives 0.96.
        var s = st.Down ? press : st.Over ? grow : 1.0;
        // The lift drops while the element is pressed.
        var raised = st.Over && !st.Down;
        var y = raised ? -lift : 0.0;
        // Reduced motion with nothing to carry: a resting element keeps its own
        // transform untouched.
        if (!Motion.Enabled && s == 1 && !raised && e.RenderTransform is not TransformGroup) return;
        Ensure(e, st);
        Anim(st.Scale, ScaleTransform.ScaleXProperty, s);
        Anim(st.Scale, ScaleTransform.ScaleYProperty, s);
        Anim(st.Move, TranslateTransform.YProperty, y);
    }

    public static void Anim(Animatable target, DependencyProperty p, double to,
                            IEasingFunction? ease = null, int ms = 520)
    {
        // GetValue returns the animated value if an animation is running, so a retarget starts
        // from where the motion currently is.
        var from = (double)target.GetValue(p);
        // The local value is written before animating. FillBehavior.Stop then leaves that value
        // showing when the animation ends.
        target.SetValue(p, to);
        if (!Enabled || Math.Abs(from - to) < 0.001) { return; }
        target.BeginAnimation(p, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
        { EasingFunction = ease ?? SpringEase.I, FillBehavior = FillBehavior.Stop });
    }

    /// <summary>
    /// This overload defaults to no easing (linear) over 300 ms. The Animatable overload uses the
    /// spring over 520 ms.
    /// </summary>
    public static void Anim(UIElement target, DependencyProperty p, double to,
                            IEasingFunction? ease = null, int ms = 300)
    {
        var from = (double)target.GetValue(p);
        target.SetValue(p, to);
        if (!Enabled || Math.Abs(from - to) < 0.001) return;
        target.BeginAnimation(p, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms))
        { EasingFunction = ease, FillBehavior = FillBehavior.Stop });
    }

    public static readonly IEasingFunction Out = Frozen(new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 });
    private static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    // ── Staged entrances ──────────────────────────────────
    // View elements enter after a given delay, each riding up a short distance and
    // growing slightly to full size as it fades in. Only the element's render
    // transform moves, so the layout around it stays put.

    /// Return the (scale, translate) the element already carries, and install one for
    /// it if it has none yet. Reusing ours means repeated entrances never stack.
    public static (ScaleTransform Scale, TranslateTransform Move) Rig(UIElement e)
    {
        // A transform is reused only in this exact shape: an unfrozen group holding a scale and
        // then a translate. Ensure builds the same shape.
        if (e.RenderTransform is TransformGroup g && g.Children.Count == 2
            && g.Children[0] is ScaleTransform s && g.Children[1] is TranslateTransform t
            && !g.IsFrozen) return (s, t);
        var scaleRig = new ScaleTransform(1, 1);
        var moveRig = new TranslateTransform();
        var group = new TransformGroup();
        group.Children.Add(scaleRig); group.Children.Add(moveRig);
        e.RenderTransformOrigin = new Point(.5, .5);
        e.RenderTransform = group;
        return (scaleRig, moveRig);
    }

    /// One element: rise + fade in + a touch of size, after a delay.
    public static void Rise(UIElement e, int delayMs, double dy = 22, int ms = 800, double fromScale = 0.97)
    {
        var (s, t) = Rig(e);
        if (!Enabled) { e.Opacity = 1; s.ScaleX = s.ScaleY = 1; t.Y = 0; return; }

        // Before BeginTime a delayed animation does not apply, so these local values keep the
        // element hidden and lowered during the delay.
        e.Opacity = 0;
        s.ScaleX = s.ScaleY = fromScale;
        t.Y = dy;
        var begin = TimeSpan.FromMilliseconds(delayMs);

        void To(Animatable target, DependencyProperty p, double from, double to, int dms,
                EasingFunctionBase ease)
        {
            var a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(dms))
            {
                BeginTime = begin,
                EasingFunction = ease,
                FillBehavior = FillBehavior.HoldEnd,
            };
            a.Completed += (_, _) =>
            {
                // Hand the value back to the target itself: releasing only the
                // animation timeline would snap it back to its starting value.
                target.BeginAnimation(p, null);
                target.SetValue(p, to);
            };
            target.BeginAnimation(p, a);
        }

        var ease = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 };
        To(t, TranslateTransform.YProperty, dy, 0, ms, ease);
        To(s, ScaleTransform.ScaleXProperty, fromScale, 1, ms, ease);
        To(s, ScaleTransform.ScaleYProperty, fromScale, 1, ms, ease);

        // The fade is capped at 420 ms. With ms = 800, the element is fully opaque while it is
        // still rising.
        var op = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Math.Min(ms, 420)))
        {
            BeginTime = begin,
            FillBehavior = FillBehavior.HoldEnd,
        };
        op.Completed += (_, _) =>
        {
            e.BeginAnimation(UIElement.OpacityProperty, null);
            e.Opacity = 1;
        };
        e.BeginAnimation(UIElement.OpacityProperty, op);
    }

    /// One element: grow in from `from` with the spring's overshoot. Only the
    /// element's own render transform carries the animation, so the layout around
    /// it stays untouched.
    public static void Pop(UIElement e, double from = 0.6, int ms = 700, int delayMs = 0, double stiff = SpringEase.Stiffness)
    {
        var scaleRig = Rig(e).Scale;
        // Animations beat local values, so a running pop is released first; a
        // retriggered pop would otherwise keep the old animation's value.
        scaleRig.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        scaleRig.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        // The scale rests at 1 locally, so when each Stop-fill animation ends it lands on full
        // size.
        scaleRig.ScaleX = scaleRig.ScaleY = 1;
        // Reduced motion: land the element at its full size, nothing grows in.
        if (!Motion.Enabled) { return; }
        // The animation starts at once and holds `from` through the delay; a delayed BeginTime
        // would show the resting full size until the growth began.
        foreach (var p in new DependencyProperty[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            scaleRig.BeginAnimation(p, new DoubleAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayMs))),
                    new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delayMs + ms)),
                        stiff == SpringEase.Stiffness ? SpringEase.I : new SpringEase(stiff)),
                },
                FillBehavior = FillBehavior.Stop,
            });
    }
}

/// <summary>A soft drop shadow for one rounded rectangle: a stack of translucent rings,
/// each grown or shrunk around the surface and shifted down by the offset, whose
/// combined opacity reaches the colour's alpha. The stack is clipped to the outside
/// of the surface, so nothing shows through it.</summary>
internal sealed class Shadow : FrameworkElement
{
    public static readonly DependencyProperty ColorProperty =
        DependencyProperty.Register(nameof(Color), typeof(Color), typeof(Shadow),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.AffectsRender));
    public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    /// <summary>
    /// These are plain CLR properties: only Color invalidates rendering. Set the others before the
    /// first render.
    /// </summary>
    public double Radius { get; set; } = 18;
    public double Blur { get; set; } = 30;
    public double Spread { get; set; } = -14;
    public double OffsetY { get; set; } = 14;
    public int Layers { get; set; } = 9;

    /// <summary>
    /// Measuring as zero keeps the shadow from enlarging its parent. It draws at whatever size it
    /// is arranged to.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, 0);

    /// <summary>Ring brushes by colour and layer count.</summary>
    private static readonly Dictionary<(Color, int), Brush> Cache = new();

    /// <summary>The elevation stack itself, independent of framework layout: draw it
    /// for a rectangle you already have. `layers` must be at least 1; `offsetY` is the
    /// downward offset.</summary>
    public static void Draw(DrawingContext dc, double w, double h, Color color,
        double radius, double blur, double spread, double offsetY, int layers)
    {
        if (w <= 0 || h <= 0 || color.A == 0) return;
        // Each ring holds 1 - (1 - A)^(1/layers), so the stack multiplies through to
        // the colour's full opacity.
        if (!Cache.TryGetValue((color, layers), out var brush))
        {
            // For example, A = 102 (0.4) with 9 layers gives 1 - 0.6^(1/9) ≈ 0.055, which is alpha
            // 14. Nine overlapping rings come back to about 0.4. The cache holds one brush per
            // (colour, layers) pair and never evicts.
            brush = new SolidColorBrush(Color.FromArgb((byte)Math.Round((1 - Math.Pow(1 - color.A / 255.0, 1.0 / layers)) * 255), color.R, color.G, color.B));
            brush.Freeze();
            Cache[(color, layers)] = brush;
        }
        // Exterior only: the panel is opaque, and a shadow has no reason to show through it.
        var inner = new RectangleGeometry(new Rect(0, 0, w, h), radius, radius);
        // Clip to the exterior using a large rectangle that covers everything outside
        // the surface.
        var outer = new RectangleGeometry(new Rect(-160, -160, w + 320, h + 400));
        var ext = new CombinedGeometry(GeometryCombineMode.Exclude, outer, inner);
        ext.Freeze();
        dc.PushClip(ext);
        for (var i = 0; i < layers; i++)
        {
            // The ring outset runs from spread + blur/2 down to spread - blur/2. For a card (-14,
            // 30) that is +1 to -29 in steps of 3.75. A single layer sits at exactly spread.
            var u = layers == 1 ? 0.5 : (double)i / (layers - 1);
            var o = spread + blur * (0.5 - u);
            var r = new Rect(-o, offsetY - o, Math.Max(0, w + 2 * o), Math.Max(0, h + 2 * o));
            // Inset rings collapse on small surfaces. A card shorter than 58 skips its innermost
            // ring.
            if (r.Width <= 0 || r.Height <= 0) continue;
            // The corner radius follows the outset and is capped at half the shorter side. Radius
            // 18 with outset -29 gives square corners.
            var rr = Math.Max(0, Math.Min(radius + o, Math.Min(r.Width, r.Height) / 2));
            dc.DrawRoundedRectangle(brush, null, r, rr, rr);
        }
        dc.Pop();
    }

    protected override void OnRender(DrawingContext dc)
        => Draw(dc, ActualWidth, ActualHeight, Color, Radius, Blur, Spread, OffsetY, Layers);
}

internal sealed class GlassCard : Border
{
    public GlassCard()
    {
        CornerRadius = new CornerRadius(18);
        Background = K.B("CardFill");
        BorderBrush = K.B("CardRim");
        BorderThickness = new Thickness(1);
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (ActualWidth > 0 && ActualHeight > 0)
        {
            // The top-left radius is used for all four corners of both shadows.
            var r = CornerRadius.TopLeft;
            // Wide, soft ambient shadow well below the card.
            Shadow.Draw(dc, ActualWidth, ActualHeight, K.C("ShadowC"), r, 30, -14, 14, 9);
            // Tight contact shadow just under the rim.
            Shadow.Draw(dc, ActualWidth, ActualHeight, K.C("ShadowTightC"), r, 3, 0, 1, 3);
        }
        // The shadows are drawn before the border's own background, so they sit beneath it.
        base.OnRender(dc);
    }
}
