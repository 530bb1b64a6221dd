using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace ElraDor;

/// <summary>The command line the installer accepts. Tokens are
/// case-insensitive so a quoted "/Silent" or a mangled switch still
/// counts; unknown tokens are ignored rather than rejected, because the
/// caller's parsing of its own arg string must never break an install.</summary>
public sealed class SetupArgs
{
    public bool Quiet { get; private set; }
    public bool Uninstall { get; private set; }
    public bool Update { get; private set; }
    public bool NoDesktop { get; private set; }
    public bool Autostart { get; private set; }
    public bool Launch { get; private set; }
    public bool RemoveData { get; private set; }
    public IReadOnlyList<string> Tokens { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Ordinal matching suffices because Parse lowercases every token first.
    /// </summary>
    private static readonly HashSet<string> QuietNames =
        new(StringComparer.Ordinal) { "quiet", "silent", "s", "q", "qn", "qb", "verysilent", "passive", "unattended" };

    public static SetupArgs Parse(IEnumerable<string> raw)
    {
        var tokens = new List<string>();
        foreach (var block in raw)
            foreach (var t in (block ?? "").ToLowerInvariant()
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Any mix of leading '-' and '/' is stripped: "/S", "--silent" and "-q" all match
                // quiet names. A token of only dashes or slashes is dropped.
                var name = t.TrimStart('-', '/');
                if (name.Length > 0) tokens.Add(name);
            }
        var a = new SetupArgs { Tokens = tokens };
        foreach (var t in tokens)
        {
            if (QuietNames.Contains(t)) a.Quiet = true;
            else switch (t)
            {
                case "uninstall": a.Uninstall = true; break;
                case "update": a.Update = true; break;
                case "no-desktop": a.NoDesktop = true; break;
                case "autostart": a.Autostart = true; break;
                case "launch": a.Launch = true; break;
                case "remove-data": a.RemoveData = true; break;
            }
        }
        return a;
    }
}

/// <summary>Everything the silent agent needs from its environment. The
/// seams are injectable so the whole silent flow can be exercised on an
/// unprivileged desktop through installation roots (TestHooks).</summary>
public sealed class QuietEnvironment
{
    private InstallTarget? _target;
    /// <summary>
    /// An environment built without a target still resolves to the machine target.
    /// </summary>
    public InstallTarget Target { get => _target ??= InstallTarget.Machine; init => _target = value; }
    public Func<byte[]> Payload { get; init; } = Installer.EmbeddedPayload;
    public Func<bool> RuntimeInstalled { get; init; } = () => Runtime.IsInstalled();
    /// <summary>
    /// Blocks on the async runtime install. Null means success, and any message becomes exit code
    /// 10 in Install.
    /// </summary>
    public Func<string?> InstallRuntime { get; init; } = () => Runtime.InstallAsync(_ => { }, (_, en) => en).GetAwaiter().GetResult();
    public Action StopApp { get; init; } = Installer.StopRunningApp;
    public Action<InstallTarget, bool>? Launch { get; init; }
    public Action<InstallTarget, bool>? Autostart { get; init; }
    public string SelfPath { get; init; } = "";
    public bool CleanSystem { get; init; } = true;
    public string? DataDir { get; init; }

    /// <summary>Hard ceiling for one silent run. A wedged probe or pipe
    /// must end the process with an explicit code, not leave a caller
    /// polling a PID for the remaining hour of its deployment budget.</summary>
    public TimeSpan Watchdog { get; init; } = TimeSpan.FromMinutes(10);
    public Action<int> Terminate { get; init; } = static code => System.Environment.Exit(code);
}

/// <summary>The silent side of the installer: no window, logged progress,
/// explicit exit codes.</summary>
public static class Quiet
{
    /// <summary>Runs one silent operation within a hard wall-clock
    /// ceiling and returns its exit code; if the ceiling is reached the
    /// process is ended with exit code 15.</summary>
    public static int Run(SetupArgs args, QuietEnvironment env)
    {
        var start = DateTime.UtcNow;
        using var done = new ManualResetEvent(false);
        // Background thread, so it never holds the process open. If done is not signalled within
        // Watchdog, it logs and calls Terminate(15).
        new Thread(() =>
        {
            if (done.WaitOne(env.Watchdog)) return;
            SetupLog.Error("the silent run did not finish in " + env.Watchdog + "; ending it", null);
            env.Terminate(15);
        }) { IsBackground = true, Name = "setup-watchdog" }.Start();

        int code = 0;
        try
        {
            SetupLog.Info("mode: " + (args.Uninstall ? "silent uninstall" : "silent install") +
                          (args.Update ? " (update)" : "") + "  target=" + env.Target.Dir);
            // Only a warning. The run continues and any access failure surfaces through the exit
            // code.
            if (!SetupLog.IsAdministrator() && TestHooks.Root is null)
                SetupLog.Warn("not running as administrator: writing to Program Files and HKLM will probably fail");
            // The running app is stopped before both install and uninstall.
            env.StopApp();
            if (args.Uninstall) Uninstall(args, env);
            else Install(args, env);
        }
        catch (SetupException ex)  { code = ex.Code; SetupLog.Error("failed with exit code " + code + ": " + ex.Message, ex.InnerException ?? ex); }
        catch (Exception ex)       { code = args.Uninstall ? 14 : 1; SetupLog.Error("failed with exit code " + code + ": " + ex.Message, ex); }
        finally { done.Set(); }
        SetupLog.Info("exit code " + code + " after " + (int)(DateTime.UtcNow - start).TotalMilliseconds + " ms");
        return code;
    }

    private static void Install(SetupArgs args, QuietEnvironment env)
    {
        var target = env.Target;
        // An update keeps the desktop link as it is; a fresh install
        // honours the caller's wish.
        bool desktop = args.Update ? File.Exists(target.DesktopLink) : !args.NoDesktop;

        byte[] payload;
        // Unpacked only to verify it, while the raw bytes go to Installer.Install. Damage stops
        // the run with 13 before the runtime or any file is touched.
        try { payload = env.Payload(); Payload.Unpack(payload); }
        catch (InvalidDataException ex) { throw new SetupException(13, ex.Message, ex); }

        // The runtime is installed only when the host lacks it.
        if (env.RuntimeInstalled())
        {
            SetupLog.Info(".NET 10 Desktop Runtime is present; no download needed");
        }
        else
        {
            SetupLog.Info(".NET 10 Desktop Runtime is missing; installing it");
            var error = env.InstallRuntime();
            if (error is not null) throw new SetupException(10, error);
        }

        Installer.Install(target, payload, new InstallOptions(desktop, args.Autostart), env.SelfPath);
        // Autostart and launch run after the files are in place. Their failures are logged as
        // warnings and leave the exit code at 0.
        try { if (args.Autostart) env.Autostart?.Invoke(target, true); }
        catch (Exception ex) { SetupLog.Warn("autostart setting failed: " + ex.Message); }
        // The update flag is passed on as Launch's second argument.
        try { if (args.Launch) env.Launch?.Invoke(target, args.Update); }
        catch (Exception ex) { SetupLog.Warn("launching the app failed: " + ex.Message); }
    }

    private static void Uninstall(SetupArgs args, QuietEnvironment env)
    {
        try
        {
            Installer.Uninstall(env.Target, args.RemoveData, silent: true, cleanSystem: env.CleanSystem, dataDir: env.DataDir);
        }
        catch (SetupException) { throw; }
        catch (Exception ex) { throw new SetupException(14, "uninstall failed: " + ex.Message, ex); }
    }
}
