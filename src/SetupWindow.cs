/*
 * Installs or uninstalls the app through four stages, Ready, Working, Done and Failed, held in
 * _stage. Render and RenderMark rebuild every text, visibility and layout value from the current
 * fields. Each change to _stage or _en is therefore followed by Go, which fades the body out,
 * re-renders it, and calls Enter to raise the new body in and play the stage's badge effect.
 * OnMain does the work: it copies the checkbox choices, switches to Working, runs the install or
 * uninstall on a worker thread with progress sent back to SetProgress, and ends in Done or Failed.
 * T picks text by language, and Persian layout flows right to left with digits converted by
 * Digits.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ElraDor
{
    /// <summary>The install and uninstall wizard, animated between its stages.</summary>
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// Called only from OnSourceInitialized, where its int result is not checked.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        /// <summary>
        /// Ready shows the options and the language switch, Working shows the ring and progress,
        /// and Done and Failed share the result badge and make the main button close the window.
        /// </summary>
        enum Stage { Ready, Working, Done, Failed }
        readonly bool _uninstall;
        readonly InstallTarget _target = InstallTarget.Machine;
        /// <summary>
        /// Null when nothing is installed; Render then chooses the fresh-install texts and icon
        /// over the update ones.
        /// </summary>
        string _installed;
        /// <summary>
        /// Kept as the shown version when uninstalling or when the payload cannot be read.
        /// </summary>
        string _version = "3.20.2";
        Stage _stage = Stage.Ready;
        string _error = "";
        bool _en;
        /// <summary>
        /// Highest progress fraction seen so far; SetProgress only ever raises it.
        /// </summary>
        double _progress;
        /// <summary>
        /// True during Go's leave animation, so an overlapping Go call is dropped.
        /// </summary>
        bool _leaving;
        readonly Segmented _language;
        /// <summary>
        /// Read once at construction and used only for the Ready text and icon; OnMain checks the
        /// runtime again before installing.
        /// </summary>
        bool _runtimeReady = Runtime.IsInstalled();

        public SetupWindow(bool uninstall)
        {
            InitializeComponent();
            _uninstall = uninstall;
            _installed = Installer.InstalledVersion(_target);
            // Only the stored value "en" selects English; anything else, including a missing file,
            // gives Persian.
            _en = ReadLanguage() == "en";
            if (!uninstall)
            {
                // Only the version is read from the payload here; the installer reads the embedded
                // payload again when it runs.
                try { _version = Payload.Unpack(Installer.EmbeddedPayload()).Version; }
                catch (Exception error)
                {
                    // The window then opens straight into Failed, so the main button only closes
                    // it.
                    _stage = Stage.Failed;
                    _error = error.Message;
                    SetupLog.Error("payload could not be read", error);
                }
            }

            // Index 1 is English and index 0 Persian; the same mapping is used in the handler and
            // in Render.
            _language = new Segmented(new[] { "فارسی", "English" }, _en ? 1 : 0);
            _language.Changed += i =>
            {
                // Go, not Render, so the language swap uses the same fade as a stage change.
                _en = i == 1;
                Go();
            };
            LangHost.Content = _language;
            Fx.SetLift(MinButton, 0);
            Fx.SetLift(CloseWindowButton, 0);
            Fx.SetPress(MinButton, 0.92);
            Fx.SetPress(CloseWindowButton, 0.92);
            // Keeps the percentage label in step with the ring as it glides, e.g. a fraction of
            // 0.456 rounds to 46.
            RingCtl.FractionChanged += f =>
            {
                PercentText.Text = Digits(((int)Math.Round(f * 100)).ToString()) + (_en ? "%" : "٪");
            };

            // Renders before Loaded, so the window shows its first state while the entry animation
            // is set up.
            Render();
            // Enter waits for Loaded because the animations need the laid-out elements.
            Loaded += (_, _) => Enter(first: true);
        }

        static string ReadLanguage()
        {
            try
            {
                var text = System.IO.File.ReadAllText(System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenmetro", "state.json"));
                // Pulls the value of "Language" out of the JSON text with a regex instead of
                // parsing it; only word characters are captured.
                var match = System.Text.RegularExpressions.Regex.Match(text, "\"Language\"\\s*:\\s*\"(\\w+)\"");
                // Any read or match failure falls back to "fa".
                return match.Success ? match.Groups[1].Value : "fa";
            }
            catch { return "fa"; }
        }

        /// <summary>
        /// Returns the English or Persian text depending on the current _en, so callers must
        /// re-render after a language change.
        /// </summary>
        string T(string fa, string en) => _en ? en : fa;

        /// <summary>"3.20.0" -> "3.20": a zero patch number next to an update name
        /// reads like build noise, not a version.</summary>
        static string Short(string version)
        {
            // Needs at least two dots, so "3.20.0" becomes "3.20", while "1.0" and "3.20.2" come
            // back unchanged.
            if (!version.EndsWith(".0", StringComparison.Ordinal) || version.Count(c => c == '.') <= 1) return version;
            return version.Substring(0, version.Length - 2);
        }

        /// <summary>
        /// In Persian each ASCII digit maps to the Extended Arabic-Indic digit at the same offset
        /// from U+06F0, and '.' becomes the Arabic decimal separator. "3.20" keeps its shape but
        /// uses those digits.
        /// </summary>
        string Digits(string text) => _en ? text : new string(text.Select(c =>
            c is >= '0' and <= '9' ? (char)(0x6F0 + (c - '0')) : c == '.' ? '٫' : c).ToArray());

        // ---- chrome ---------------------------------------------------------

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native handle only exists from OnSourceInitialized onward, which is why this
            // runs here and not in the constructor.
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int on = 1;
            DwmSetWindowAttribute(handle, 20, ref on, 4);      // dark title bar
            int round = 2;
            DwmSetWindowAttribute(handle, 33, ref round, 4);   // rounded corners
            // DWM reads this as a COLORREF with blue in the high byte, so the hex is the comment's
            // RGB reversed.
            int border = 0x57312B;                              // #2B3157 window border
            DwmSetWindowAttribute(handle, 34, ref border, 4);
        }

        // ---- render ---------------------------------------------------------

        void Render()
        {
            // Persian text and layout flow right to left, so every column placement below mirrors
            // with the language.
            FlowDirection = _en ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            Title = _uninstall ? T("حذف شب\u200cپا", "Uninstall Fenmetro") : T("نصب شب\u200cپا", "ElraDor");
            WindowTitleText.Text = Title;
            // No animation here, because Render also runs on every swap and must not replay the
            // switch's slide.
            _language.Select(_en ? 1 : 0, animate: false);
            // Hidden, not collapsed, so the header keeps its height once the language can no
            // longer change after Ready.
            LangHost.Visibility = _stage == Stage.Ready ? Visibility.Visible : Visibility.Hidden;
            TitleText.Text = _uninstall ? T("حذف شب\u200cپا", "Uninstall Fenmetro") : T("شب\u200cپا " + Digits(Short(_version)), "Fenmetro " + Short(_version));
            SubtitleText.Text = T("نگهبان شبانه\u200cی سیستم · ساخته\u200cی NorvoVan Studio", "Your PC night watch · by NorvoVan Studio");
            PathLabel.Text = T("محل نصب", "Install location");
            PathText.Text = _target.Dir;
            DesktopCheck.Content = T("میان\u200cبر روی دسکتاپ", "Desktop shortcut");
            AutostartCheck.Content = T("همراه ویندوز اجرا بشه (با دسترسی ادمین، برای محدودیت سرعت)", "Start with Windows (as administrator, for speed limits)");
            LaunchCheck.Content = T("بعد از نصب باز بشه", "Open when done");
            RemoveDataCheck.Content = T("تنظیمات و تاریخچه هم پاک بشه", "Also delete settings and history");
            Options.Visibility = !_uninstall && _stage == Stage.Ready ? Visibility.Visible : Visibility.Collapsed;
            RemoveDataCheck.Visibility = _uninstall && _stage == Stage.Ready ? Visibility.Visible : Visibility.Collapsed;
            // The card holds either the install options or the remove-data box, and it collapses
            // when neither is shown.
            OptionsCard.Visibility = Options.Visibility == Visibility.Visible || RemoveDataCheck.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;
            ProgressPanel.Visibility = _stage == Stage.Working ? Visibility.Visible : Visibility.Collapsed;
            Progress.Shimmer(_stage == Stage.Working);
            NoteText.Foreground = (Brush)FindResource(_stage == Stage.Failed ? "Red" : _stage == Stage.Done ? "Green" : "Muted");
            // In Ready, the uninstall note takes priority, then the update note, then the
            // missing-runtime note, then the feature summary.
            NoteText.Text = _stage switch
            {
                Stage.Failed => T("انجام نشد: " + _error, "Something went wrong: " + _error),
                Stage.Done => _uninstall ? T("شب\u200cپا حذف شد.", "Fenmetro was removed.") : T("نصب شد. شب\u200cپا رو از منوی استارت یا میان\u200cبر دسکتاپ باز کن.", "Installed. Open Fenmetro from the Start menu or the desktop shortcut."),
                Stage.Working => "",
                _ =>
                    _uninstall ? T("شب\u200cپا، زمان\u200cبندی\u200cها، بیدارباش\u200cها و میان\u200cبرهاش از این سیستم حذف می\u200cشن.", "Fenmetro, its schedules, wake timers and shortcuts will be removed from this PC.")
                    : _installed != null ? T("نسخه\u200cی " + Digits(Short(_installed)) + " نصبه و به " + Digits(Short(_version)) + " به\u200cروز می\u200cشه. تنظیمات و تاریخچه\u200cات سر جاش می\u200cمونه.", "Version " + Short(_installed) + " is installed and will be updated to " + Short(_version) + ". Your settings and history are kept.")
                    : !_runtimeReady ? T("این سیستم \u200E.NET 10 رو نداره؛ نصب\u200cکننده خودش نسخه\u200cی رسمیش رو از سایت مایکروسافت دانلود و نصب می\u200cکنه (حدود ۶۰ مگابایت، یک بار برای همیشه).", "This PC does not have .NET 10 yet; the installer downloads and installs Microsoft's official package (about 60 MB, once).")
                    : T("خاموشی زمان\u200cبندی\u200cشده، بیدارباش، مصرف برق، پایداری پینگ، محدودیت سرعت هر برنامه و خالی کردن رم، همه توی یه برنامه\u200cی سبک.", "Scheduled shutdowns, wake timers, power use, ping stability, per-app speed limits and RAM cleanup in one light app."),
            };
            // Working has an empty note, and collapsing it keeps it from leaving a blank gap under
            // the heading.
            NoteText.Visibility = NoteText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            HeadText.Text = _stage switch
            {
                Stage.Failed => _uninstall ? T("حذف کامل نشد", "Removal did not finish") : T("نصب کامل نشد", "Setup did not finish"),
                Stage.Done => _uninstall ? T("حذف کامل شد", "Removed") : T("همه\u200cچیز آماده\u200cست", "You're all set"),
                Stage.Working => _uninstall ? T("در حال حذف…", "Removing…") : T("در حال نصب…", "Installing…"),
                _ => _uninstall ? T("شب\u200cپا حذف بشه؟", "Remove Fenmetro?")
                    : _installed != null ? T("آماده\u200cی به\u200cروزرسانی", "Ready to update")
                    : T("آماده\u200cی نصب", "Ready to install"),
            };
            MainButton.Content = _stage switch
            {
                Stage.Done when !_uninstall => T("باز کردن شب\u200cپا", "Open Fenmetro"),
                Stage.Done or Stage.Failed => T("بستن", "Close"),
                _ => _uninstall ? T("حذف کن", "Uninstall")
                    : _installed != null ? T("به\u200cروزرسانی", "Update")
                    : T("نصب", "Install"),
            };
            // Keeps a second click from starting another run while one is in progress.
            MainButton.IsEnabled = _stage != Stage.Working;
            CloseButton.Content = T("انصراف", "Cancel");
            CloseButton.Visibility = _stage == Stage.Ready ? Visibility.Visible : Visibility.Collapsed;
            // With Cancel hidden outside Ready, the main button stretches across all three
            // columns.
            Grid.SetColumnSpan(MainButton, _stage == Stage.Ready ? 1 : 3);
            RenderMark();
        }

        void RenderMark()
        {
            // Every stage after Ready, including Done and Failed, uses the centred layout with the
            // large mark above the text.
            bool working = _stage != Stage.Ready;
            Mark.Height = Mark.Width = working ? 124 : 88;
            Mark.Margin = working ? new Thickness(0, 4, 0, 12) : new Thickness(0, 0, 20, 0);
            // Working, Done and Failed get a tall card; a Ready uninstall gets a fixed minimum,
            // and a Ready install sizes to its content.
            MainCard.MinHeight = working ? 380 : _uninstall ? 312 : 0;
            Grid.SetColumn(Mark, 0);
            Grid.SetColumnSpan(Mark, working ? 2 : 1);
            Grid.SetRow(Mark, 0);
            Mark.HorizontalAlignment = working ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Left;
            Mark.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(TextStack, !working ? 1 : 0);
            Grid.SetColumnSpan(TextStack, working ? 2 : 1);
            Grid.SetRow(TextStack, working ? 1 : 0);
            TextStack.HorizontalAlignment = working ? System.Windows.HorizontalAlignment.Center : System.Windows.HorizontalAlignment.Stretch;
            HeadText.TextAlignment = working ? TextAlignment.Center : TextAlignment.Left;
            HeadText.FontSize = working ? 20 : 18;
            NoteText.TextAlignment = working ? TextAlignment.Center : TextAlignment.Left;
            TextStack.MaxWidth = working ? 400 : double.PositiveInfinity;

            ReadyBadge.Visibility = _stage == Stage.Ready ? Visibility.Visible : Visibility.Collapsed;
            WorkRing.Visibility = _stage == Stage.Working ? Visibility.Visible : Visibility.Collapsed;
            ResultHost.Visibility = _stage is Stage.Done or Stage.Failed ? Visibility.Visible : Visibility.Collapsed;

            if (_stage == Stage.Ready)
            {
                // Same priority as the Ready note: uninstall, then update, then missing runtime,
                // then plain download.
                ReadyIcon.Glyph = _uninstall ? "trash" : _installed != null ? "refresh" : !_runtimeReady ? "cloud" : "dl";
                ReadyBg.Background = (Brush)FindResource(_uninstall ? "DangerGradient" : "AccentGradient");
                ReadyGlow.Color = _uninstall ? Color.FromArgb(0x99, 0xE0, 0x47, 0x5E) : K.C("AccentGlowC");
            }
            else if (_stage == Stage.Working)
            {
                RingCtl.Width = RingCtl.Height = 116;
                PercentText.FlowDirection = _en ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
                // Sets the label right away, because FractionChanged only fires when the ring
                // value changes.
                PercentText.Text = Digits(((int)Math.Round(RingCtl.Fraction * 100)).ToString()) + (_en ? "%" : "٪");
            }
            else
            {
                bool failed = _stage == Stage.Failed;
                ResultBg.Background = (Brush)FindResource(failed ? "DangerGradient" : "OkGradient");
                ResultGlow.Color = failed ? Color.FromArgb(0x99, 0xE0, 0x47, 0x5E) : K.C("GreenGlowC");
                CheckPath.Visibility = failed ? Visibility.Collapsed : Visibility.Visible;
                AlertIcon.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
                Pulse1.Stroke = Pulse2.Stroke = (Brush)FindResource(failed ? "Red" : "Green");
                // Clears any held animations from an earlier result, so the start values set below
                // take effect.
                CheckPath.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
                CheckPath.BeginAnimation(UIElement.OpacityProperty, null);
                // With effects on, a successful check starts hidden and fully dashed so Celebrate
                // can draw it in; otherwise it shows complete at once.
                CheckPath.StrokeDashOffset = Fx.Enabled && !failed ? 9 : 0;
                CheckPath.Opacity = Fx.Enabled && !failed ? 0 : 1;
                // The pulse rings stay invisible until Pulse animates them, and they return to
                // this value when the animation stops.
                Pulse1.Opacity = Pulse2.Opacity = 0;
            }
        }

        // ---- motion ---------------------------------------------------------

        /// <summary>Leave, swap, enter: the body eases out upward while the
        /// state on screen is exchanged, and the next body rises in.</summary>
        void Go()
        {
            // Without effects, or before the window has loaded, the state is applied at once with
            // no transition.
            if (!Fx.Enabled || !IsLoaded) { Render(); return; }
            // A dropped call still shows up, because the Render at the timer tick reads whatever
            // state is current then.
            if (_leaving) return;
            _leaving = true;
            // Blocks clicks on the fading controls during the swap.
            Root.IsHitTestVisible = false;
            var (_, stageMove) = Fx.Rig(StageHost);
            var (_, rowMove) = Fx.Rig(ButtonsRow);
            Leave(StageHost, stageMove);
            Leave(ButtonsRow, rowMove);
            // 135 ms outlasts Leave's 130 ms fade, so the content is fully gone before it is
            // swapped.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(135) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                foreach (var (item, move) in new (UIElement, TranslateTransform)[] { (StageHost, stageMove), (ButtonsRow, rowMove) })
                {
                    // Removing the held animations and resetting the base values undoes Leave's
                    // hold at opacity 0 and offset -8; Enter then animates from there.
                    item.BeginAnimation(OpacityProperty, null);
                    item.Opacity = 1;
                    move.BeginAnimation(TranslateTransform.YProperty, null);
                    move.Y = 0;
                }
                _leaving = false;
                Root.IsHitTestVisible = true;
                Render();
                Enter(first: false);
            };
            timer.Start();
        }

        void Enter(bool first)
        {
            int i = 0;
            if (first) { Fx.Rise(Header, 0, 16, 700); i = 1; }
            // Entries are staggered 60 ms apart, plus 20 ms on first load after the header. On
            // first load with options shown, this gives header 0, card 80, options 140 and buttons
            // 200.
            Fx.Rise(MainCard, i++ * 60 + (first ? 20 : 0));
            if (OptionsCard.Visibility == Visibility.Visible) Fx.Rise(OptionsCard, i++ * 60 + (first ? 20 : 0));
            Fx.Rise(ButtonsRow, i * 60 + (first ? 20 : 0), 16, 700);

            // Captured so the delayed effect can tell whether the stage changed during the wait.
            var stage = _stage;
            Later(first ? 380 : 330, () =>
            {
                // A stage change during the delay skips the stale effect, for example a badge pop
                // after the run has started.
                if (_stage != stage) return;
                switch (stage)
                {
                    case Stage.Ready:
                        Fx.Pop(ReadyBadge, 0.55, stiff: 750);
                        break;
                    case Stage.Done:
                        Celebrate();
                        break;
                    case Stage.Failed:
                        Shake();
                        break;
                }
            });
        }

        static void Later(int ms, Action action)
        {
            // A one-shot DispatcherTimer, so the action runs once on the UI thread after the
            // delay.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (_, _) => { timer.Stop(); action(); };
            timer.Start();
        }

        /// <summary>The outcome exploding outward with a few crisp sparks.</summary>
        void Celebrate()
        {
            // With effects off, RenderMark has already shown the finished check.
            if (!Fx.Enabled) return;
            Fx.Pop(ResultBadge, 0.25, stiff: 850);
            // Draws the check stroke in by moving the dash offset from 9 to 0 and fading it in;
            // both start after Draw's fixed 260 ms delay.
            Draw(Shape.StrokeDashOffsetProperty, 9, 0, 520, Fx.Out);
            Draw(UIElement.OpacityProperty, 0, 1, 90, null);
            Pulse(Pulse1, 0);
            Pulse(Pulse2, 260);
            // Confetti plays only after an install.
            if (!_uninstall) Confetti();
            Later(520, () => MainButton.Sweep());
        }

        internal static void Leave(UIElement e, TranslateTransform move)
        {
            // HoldEnd leaves the element hidden and raised until Go's timer clears the animation.
            e.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(130)) { FillBehavior = FillBehavior.HoldEnd });
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -8, TimeSpan.FromMilliseconds(130))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                FillBehavior = FillBehavior.HoldEnd,
            });
        }

        static void Pulse(Ellipse ring, int delayMs)
        {
            // Only the scale half of the rig is used; the ring grows from 0.90 to 1.90 over 1200
            // ms while it fades.
            var (scale, _) = Fx.Rig(ring);
            var span = TimeSpan.FromMilliseconds(1200);
            var delay = TimeSpan.FromMilliseconds(delayMs);
            foreach (var property in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
                scale.BeginAnimation(property, new DoubleAnimation(0.90, 1.90, span) { BeginTime = delay, EasingFunction = Fx.Out, FillBehavior = FillBehavior.Stop });
            // FillBehavior.Stop returns the ring to its base opacity of 0 and to its base scale
            // when the pulse ends.
            var fade = new DoubleAnimationUsingKeyFrames { BeginTime = delay, Duration = span, FillBehavior = FillBehavior.Stop };
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.85, KeyTime.FromPercent(0)));
            fade.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromPercent(1), new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 3 }));
            ring.BeginAnimation(OpacityProperty, fade);
        }

        void Confetti()
        {
            string[] palette = { "AccentC", "GreenC", "GoldC", "PinkC", "AccentC", "GreenC" };
            // The fixed seed gives the same burst layout on every run.
            var rng = new Random(7);
            for (int i = 0; i < 18; i++)
            {
                // 18 pieces spaced 20 degrees apart, each jittered by up to about ±0.175 radians;
                // the distance runs from 78 to 140 and the size from 5 to 10.
                double angle = i * 2 * Math.PI / 18 + (rng.NextDouble() - 0.5) * 0.35;
                double dist = 78 + rng.NextDouble() * 62;
                double size = 5 + rng.NextDouble() * 5;
                // Pieces 0, 3, 6 and so on are round, and the rest are small rounded bars.
                bool round = i % 3 == 0;
                var color = K.C(palette[i % palette.Length]);
                FrameworkElement piece = round
                    ? new Ellipse { Width = size, Height = size, Fill = new SolidColorBrush(color) }
                    : new Rectangle { Width = size, Height = size * 0.6, RadiusX = 1.5, RadiusY = 1.5, Fill = new SolidColorBrush(color) };
                piece.IsHitTestVisible = false;
                piece.Opacity = 0;
                var move = new TranslateTransform();
                var spin = new RotateTransform();
                var group = new TransformGroup();
                group.Children.Add(spin);
                group.Children.Add(move);
                piece.RenderTransformOrigin = new Point(0.5, 0.5);
                piece.RenderTransform = group;
                // The negative offsets centre each piece on the canvas origin, so every piece
                // flies out from the same point.
                Canvas.SetLeft(piece, -piece.Width / 2);
                Canvas.SetTop(piece, -piece.Height / 2);
                Burst.Children.Add(piece);

                // Next(0, 90) excludes 90, so start delays range from 120 to 209 ms.
                var delay = TimeSpan.FromMilliseconds(120 + rng.Next(0, 90));
                var span = TimeSpan.FromMilliseconds(950);
                double dx = Math.Cos(angle) * dist, dy = Math.Sin(angle) * dist;
                move.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, dx, span) { BeginTime = delay, EasingFunction = Fx.Out, FillBehavior = FillBehavior.HoldEnd });
                var fall = new DoubleAnimationUsingKeyFrames { BeginTime = delay, FillBehavior = FillBehavior.HoldEnd };
                fall.KeyFrames.Add(new EasingDoubleKeyFrame(dy, KeyTime.FromTimeSpan(span), new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 6 }));
                // Each piece eases out to its burst point in 950 ms, then drops 26 more over 500
                // ms as if falling.
                fall.KeyFrames.Add(new EasingDoubleKeyFrame(dy + 26, KeyTime.FromTimeSpan(span + TimeSpan.FromMilliseconds(500)), new QuadraticEase { EasingMode = EasingMode.EaseIn }));
                move.BeginAnimation(TranslateTransform.YProperty, fall);
                spin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, (rng.NextDouble() - 0.5) * 540, span + TimeSpan.FromMilliseconds(500)) { BeginTime = delay, FillBehavior = FillBehavior.HoldEnd });
                // Opacity jumps to 1, holds until 650 ms and fades to 0 at 1450 ms. The latest
                // piece therefore ends at 209 + 1450 = 1659 ms, before the clear at 1800.
                var show = new DoubleAnimationUsingKeyFrames { BeginTime = delay, FillBehavior = FillBehavior.HoldEnd };
                show.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                show.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(650))));
                show.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1450))));
                piece.BeginAnimation(OpacityProperty, show);
            }
            Later(1800, () => Burst.Children.Clear());
        }

        void Shake()
        {
            if (!Fx.Enabled) return;
            Fx.Pop(ResultBadge, 0.6, stiff: 600);
            // Fx.Rig(ResultBadge) is called a second time here; its Move transform carries the
            // horizontal shake.
            var move = Fx.Rig(ResultBadge).Move;
            var shake = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            // The swing shrinks step by step, 75 ms apart, so seven steps take 450 ms and end at
            // 0; Stop then leaves the badge in place.
            double[] steps = { 0, -9, 8, -6, 4, -2, 0 };
            for (int i = 0; i < steps.Length; i++)
                shake.KeyFrames.Add(new EasingDoubleKeyFrame(steps[i], KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(i * 75)), new SineEase { EasingMode = EasingMode.EaseInOut }));
            move.BeginAnimation(TranslateTransform.XProperty, shake);
            Pulse(Pulse1, 0);
        }

        void Draw(DependencyProperty p, double from, double to, int ms, IEasingFunction? e)
        {
            // Setting the start value first keeps the property there during the 260 ms BeginTime
            // delay.
            CheckPath.SetValue(p, from);
            var a = new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(ms)) { BeginTime = TimeSpan.FromMilliseconds(260), EasingFunction = e, FillBehavior = FillBehavior.HoldEnd };
            // On completion the animation is removed and the final value is set locally, so later
            // code can change the property directly.
            a.Completed += (_, _) => { CheckPath.BeginAnimation(p, null); CheckPath.SetValue(p, to); };
            CheckPath.BeginAnimation(p, a);
        }

        void SetProgress(double v)
        {
            // Progress never goes backward. A report of 0.3 after 0.65, for example, leaves the
            // bar and ring at 0.65.
            _progress = Math.Max(_progress, v);
            Progress.GlideTo(_progress);
            RingCtl.GlideTo(_progress);
        }

        void ClearBurst() { Burst.Children.Clear(); }

        // ---- handlers -------------------------------------------------------

        void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        void OnClose(object sender, RoutedEventArgs e) => Close();

        async void OnMain(object sender, RoutedEventArgs e)
        {
            switch (_stage)
            {
                // Launch failures are ignored, and the window closes either way.
                case Stage.Done when !_uninstall:
                    try { Installer.Launch(_target); } catch { }
                    Close();
                    return;
                case Stage.Done:
                case Stage.Failed:
                    Close();
                    return;
            }

            // The choices are read on the UI thread before Task.Run, because the worker cannot
            // touch WPF controls.
            bool desktop = DesktopCheck.IsChecked == true;
            bool autostart = AutostartCheck.IsChecked == true;
            bool launch = LaunchCheck.IsChecked == true;
            bool removeData = RemoveDataCheck.IsChecked == true;
            _stage = Stage.Working;
            _progress = 0;
            RingCtl.Fraction = 0;
            // Starts both indicators at a small 0.02 so the run shows movement before the first
            // real report.
            Progress.Value = 0.02;
            _progress = 0.02;
            RingCtl.Fraction = 0.02;
            StatusText.Text = T("بستن نسخه\u200cی در حال اجرا…", "Closing the running copy…");
            MainButton.IsEnabled = false;
            Go();

            // Progress<double> is created on the UI thread, so each Report calls SetProgress back
            // on that thread.
            IProgress<double> progress = new Progress<double>(SetProgress);
            try
            {
                // The work runs off the UI thread, and status text changes go through
                // Dispatcher.Invoke.
                await Task.Run(() =>
                {
                    Installer.StopRunningApp();
                    if (_uninstall)
                    {
                        Installer.Uninstall(_target, removeData, removeFromPath: true, deleteFiles: true);
                        // The uninstall path reports completion and skips the runtime and file
                        // install steps.
                        progress.Report(1);
                        return;
                    }

                    if (!Runtime.IsInstalled())
                    {
                        Dispatcher.Invoke(() => StatusText.Text = T("دانلود \u200E.NET 10 از سایت مایکروسافت (حدود ۶۰ مگابایت)…", "Downloading .NET 10 from Microsoft (about 60 MB)…"));
                        // Maps the download's 0 to 1 into 0.05 to 0.65 of the bar; the call blocks
                        // this worker thread until it finishes.
                        var error = Runtime.InstallAsync(v => progress.Report(0.05 + 0.6 * v), (fa, en) => T(fa, en)).GetAwaiter().GetResult();
                        // A non-null error string becomes an exception, so it ends in the same
                        // Failed path as any other failure.
                        if (error != null) throw new InvalidOperationException(error);
                    }

                    Dispatcher.Invoke(() => StatusText.Text = T("کپی فایل\u200cها…", "Copying files…"));
                    Installer.Install(_target, Installer.EmbeddedPayload(),
                        new InstallOptions(desktop, autostart), Program.SelfPath, progress.Report);
                    Dispatcher.Invoke(() => StatusText.Text = T("تنظیم اجرا همراه ویندوز…", "Setting up start with Windows…"));
                    Installer.SetAutostart(_target, autostart);
                });
                // Back on the UI thread after the await, so state and controls can be set
                // directly.
                _stage = Stage.Done;
                StatusText.Text = "";
                SetProgress(1);
                // The launch happens only after a successful install with "Open when done"
                // checked, and any failure is ignored.
                if (!_uninstall && launch && !IsPreview)
                    try { Installer.Launch(_target); } catch { }
            }
            catch (Exception error)
            {
                // The message appears in the Failed note through Render.
                _stage = Stage.Failed;
                _error = error.Message;
                SetupLog.Error("the installer window run failed", error);
            }
            // Runs for both outcomes and animates the switch to the Done or Failed view.
            Go();
        }

        bool IsPreview => false;
    }
}
