/*
 * Drives Quiet.Run with parsed switches and a QuietEnvironment wired to the real Installer
 * methods, then checks the disk under the test root. It covers the installed files and links, what
 * an update keeps, what an uninstall removes, and the exit codes of a damaged payload, a failed
 * runtime download and a watchdog end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ElraDor.Tests;

/// <summary>The silent install, update and uninstall through Quiet.Run, joined as Program.RunQuiet
/// joins them under a test root.</summary>
public sealed class SilentJobTests : RootTest
{
    /// <summary>
    /// The whole switch line goes in as one element, and the parser splits it.
    /// </summary>
    private static SetupArgs Args(string line) => SetupArgs.Parse(new[] { line });

    /// <summary>
    /// CleanSystem is false, so an uninstall leaves the tasks and PATH alone; the default Terminate
    /// throws, so an unexpected watchdog end surfaces as an exception.
    /// </summary>
    private QuietEnvironment Env(Func<byte[]>? payload = null, Action? stopApp = null,
        TimeSpan? watchdog = null, Action<int>? terminate = null) => new()
    {
        Target = InstallTarget.Machine,
        SelfPath = typeof(Installer).Assembly.Location,
        CleanSystem = false,
        DataDir = Data,
        Launch = static (t, u) => Installer.Launch(t, u),
        Autostart = static (t, on) => Installer.SetAutostart(t, on),
        Payload = payload ?? Installer.EmbeddedPayload,
        StopApp = stopApp ?? Installer.StopRunningApp,
        Watchdog = watchdog ?? TimeSpan.FromMinutes(1),
        Terminate = terminate ?? (code => throw new InvalidOperationException("watchdog ended the run: " + code)),
    };

    [Fact]
    public void Install_writes_the_files_uninstaller_and_links_and_no_desktop_drops_an_old_link()
    {
        var target = InstallTarget.Machine;
        Assert.Equal(0, Quiet.Run(Args("/S"), Env()));
        Assert.True(File.Exists(target.Exe));
        // The uninstaller is a byte copy of SelfPath, which here is the setup assembly.
        Assert.Equal(File.ReadAllBytes(typeof(Installer).Assembly.Location), File.ReadAllBytes(Path.Combine(target.Dir, "uninstall.exe")));
        Assert.Equal((target.Exe, target.Dir), ReadLink(target.StartMenuLink));
        Assert.Equal((target.Exe, target.Dir), ReadLink(target.DesktopLink));

        // The next install without a desktop link deletes the old one, while the Start-menu link
        // stays.
        Assert.Equal(0, Quiet.Run(Args("/S /no-desktop"), Env()));
        Assert.False(File.Exists(target.DesktopLink));
        Assert.True(File.Exists(target.StartMenuLink));
    }

    [Fact]
    public void Update_keeps_the_desktop_link_as_it_was_and_launches_with_the_update_flag()
    {
        var target = InstallTarget.Machine;
        Assert.Equal(0, Quiet.Run(Args("/S /no-desktop"), Env()));
        Assert.Equal(0, Quiet.Run(Args("/S /update /launch"), Env()));
        // The update kept the missing desktop link missing, and the app got exactly one argument,
        // /updated.
        Assert.False(File.Exists(target.DesktopLink));
        Assert.Equal("launched: /updated", WaitForFile(Path.Combine(target.Dir, "launches.txt")).Trim());

        Assert.Equal(0, Quiet.Run(Args("/S"), Env()));
        // With a desktop link already present, /no-desktop on an update leaves it in place.
        Assert.Equal(0, Quiet.Run(Args("/S /update /no-desktop"), Env()));
        Assert.True(File.Exists(target.DesktopLink));
    }

    [Theory, InlineData(false), InlineData(true)]
    public void Uninstall_removes_the_app_and_links_and_the_data_only_with_remove_data(bool removeData)
    {
        var target = InstallTarget.Machine;
        Assert.Equal(0, Quiet.Run(Args("/S"), Env()));
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "state.json"), "{}");

        Assert.Equal(0, Quiet.Run(Args("/S /uninstall" + (removeData ? " /remove-data" : "")), Env()));
        Assert.False(Directory.Exists(target.Dir));
        Assert.False(File.Exists(target.StartMenuLink) || File.Exists(target.DesktopLink));
        // state.json survives only without /remove-data, because Env points DataDir at Data.
        Assert.Equal(!removeData, File.Exists(Path.Combine(Data, "state.json")));
    }

    [Fact]
    public void The_window_uninstall_cleans_every_task_in_the_Fenmetro_folder_and_no_other()
    {
        var target = InstallTarget.Machine;
        // An empty selfPath fails File.Exists, so no uninstaller is copied; Install does not read
        // the autostart option, so the next call makes the task.
        Installer.Install(target, Installer.EmbeddedPayload(), new InstallOptions(true, true), "");
        Installer.SetAutostart(target, true);
        Directory.CreateDirectory(Path.Combine(Tasks, "Fenmetro"));
        File.WriteAllText(Path.Combine(Tasks, "Fenmetro", "Wake 1"), "");
        File.WriteAllText(Path.Combine(Tasks, "Other"), "");

        // cleanSystem defaults to true, so every task under \Fenmetro\ is deleted, Autostart and
        // Wake 1 alike, while Other is left.
        Installer.Uninstall(target, false, removeFromPath: true, deleteFiles: true);
        Assert.Equal(new[] { "Other" }, Directory.GetFiles(Tasks, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
        Assert.False(Directory.Exists(target.Dir));
    }

    [Fact]
    public void Autostart_off_without_a_task_is_no_error_and_a_failed_create_throws_but_leaves_the_install_at_0()
    {
        var target = InstallTarget.Machine;
        Installer.SetAutostart(target, false);
        // A file where the tasks folder belongs is expected to make the create fail with a nonzero
        // code, so SetAutostart throws.
        File.WriteAllText(Tasks, "a file where the task folder should be");
        Assert.Throws<InvalidOperationException>(() => Installer.SetAutostart(target, true));
        // A quiet run with the same failure still ends with 0 and installs the app.
        Assert.Equal(0, Quiet.Run(Args("/S /autostart"), Env()));
        Assert.True(File.Exists(target.Exe));
    }

    [Fact]
    public void A_damaged_payload_ends_with_13_before_anything_is_written()
    {
        var payload = Installer.EmbeddedPayload();
        payload[10] ^= 1;                                        // a byte of the stored checksum
        Assert.Equal(13, Quiet.Run(Args("/S"), Env(payload: () => payload)));
        // Install unpacks the payload before it creates Dir, so the checksum error leaves no
        // folder behind.
        Assert.False(Directory.Exists(InstallTarget.Machine.Dir));
    }

    [Fact]
    public void A_runtime_download_that_fails_ends_with_10_before_the_files()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();                                         // nothing answers there now
        // The runtime counts as missing, so a download from this URL is tried and fails to
        // connect.
        Environment.SetEnvironmentVariable("ELRADOR_RUNTIME", "missing");
        Environment.SetEnvironmentVariable("ELRADOR_RUNTIME_URL", "http://127.0.0.1:" + port + "/runtime.exe");

        Assert.Equal(10, Quiet.Run(Args("/S"), Env()));
        Assert.False(File.Exists(InstallTarget.Machine.Exe));
    }

    [Fact]
    public void A_run_that_outlasts_the_watchdog_is_ended_with_15()
    {
        int code = 0;
        using var ended = new ManualResetEventSlim();
        // StopApp blocks for up to 10 s, so the run outlasts the 100 ms watchdog; Terminate
        // records the code and releases StopApp.
        Quiet.Run(Args("/S"), Env(stopApp: () => ended.Wait(10000), watchdog: TimeSpan.FromMilliseconds(100),
            terminate: c => { code = c; ended.Set(); }));
        Assert.Equal(15, code);
    }
}
