using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Globalization;
using System.Threading.Tasks;

namespace ElraDor;

internal static class Program
{
    private static bool _quiet;                 // read by the unhandled-exception hook

    /// <summary>
    /// WPF requires an STA thread for the window path.
    /// </summary>
    [STAThread]
    public static int Main(string[] argv)
    {
        var args = SetupArgs.Parse(argv);
        // Set before the hooks are attached, so a crash in the rest of startup already ends in the
        // right mode.
        _quiet = args.Quiet;

        AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
        TaskScheduler.UnobservedTaskException += static (_, e) => SetupLog.Warn("unobserved task exception: " + e.Exception);

        // Pin the invariant culture and allow TLS 1.2 before anything else runs.
        try
        {
            // Both the default for new threads and the current thread are pinned. Pinning one
            // alone leaves the other formatting with the user's culture.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // |= adds TLS 1.2 while keeping the protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
        catch (Exception ex)
        {
            SetupLog.Warn("startup settings failed: " + ex.Message);
        }

        if (args.Quiet)
            return RunQuiet(argv, args);

        SetupLog.Begin("window", argv);
        return RunWindow();
    }

    /// <summary>This executable's own path.</summary>
    public static string SelfPath
    {
        // Callers get an empty string, never null, when the module path cannot be read.
        get { try { return System.Reflection.Assembly.GetEntryAssembly()?.Location ?? ""; } catch { return ""; } }
    }

    /// <remarks>Runs the silent install or uninstall and ends the process
    /// with its exit code; a crash is logged and yields exit code 16.</remarks>
    private static int RunQuiet(string[] argv, SetupArgs args)
    {
        int code = 1;
        try
        {
            SetupLog.Begin("quiet", argv);
            var target = InstallTarget.Machine;
            // With a test root, data removal points at the root's AppData folder and the system is
            // not treated as clean. Without one, DataDir stays null.
            var root = TestHooks.Root;
            var capSec = TestHooks.Env("ELRADOR_WATCHDOG_SEC");
            // The variable is used only when it parses as a positive integer: "90" gives 90 s,
            // while "0" or "abc" give 600 s.
            var cap = int.TryParse(capSec, out var s) && s > 0 ? s : 600;
            code = Quiet.Run(args, new QuietEnvironment
            {
                Target = target,
                SelfPath = SelfPath,
                CleanSystem = root is null,
                DataDir = root is null ? null : Path.Combine(root, "AppData", "Fenmetro"),
                Launch = static (t, u) => Installer.Launch(t, u),
                Autostart = static (t, on) => Installer.SetAutostart(t, on),
                Watchdog = TimeSpan.FromSeconds(cap),
            });
        }
        catch (Exception ex)  { SetupLog.Error("silent run crashed", ex); code = 16; }
        // Exit ends the process even if foreground threads remain. The return only satisfies the
        // signature.
        System.Environment.Exit(code);
        return code;
    }

    /// <remarks>The WPF path is isolated in its own method: a failure to
    /// start the window is logged and exits with an explicit code, never
    /// with a silent blank window.</remarks>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunWindow()
    {
        try
        {
            // WPF is loaded when StartWindow is compiled, inside this try, so a missing WPF is
            // caught here as well.
            return StartWindow();
        }
        catch (Exception ex)
        {
            SetupLog.Error("the installer window could not start", ex);
            return 16;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int StartWindow()
    {
        var app = new App();
        app.DispatcherUnhandledException += static (_, e) =>
            SetupLog.Error("unhandled exception in the window", e.Exception);
        app.InitializeComponent();
        return app.Run();
    }

    private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
    {
        SetupLog.Error("unhandled exception (terminating=" + e.IsTerminating + ")", e.ExceptionObject as Exception);
        // Quiet mode ends at once with crash code 16. Window mode leaves termination to the
        // runtime.
        if (_quiet) System.Environment.Exit(16);
    }
}
