/*
 * Runs the built setup under mono as a child process: first a silent install with autostart and
 * launch, then a silent uninstall with data removal. It checks the files, links, task and data on
 * disk after each run.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ElraDor.Tests;

/// <summary>The built ElraDor.exe under Mono, started as the README's start command starts it.</summary>
public sealed class ExeTests : RootTest
{
    private static int Start(string args)
    {
        // The child inherits the environment RootTest set, so it installs under the test root and
        // finds the schtasks first on PATH.
        using var process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Installer).Assembly.Location + "\" " + args)
        { UseShellExecute = false })!;
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    [Fact]
    public void The_silent_install_unpacks_the_embedded_app_and_the_silent_uninstall_removes_it()
    {
        var target = InstallTarget.Machine;
        var task = Path.Combine(Tasks, "Fenmetro", "Autostart");
        Assert.Equal(0, Start("/S /autostart /launch"));
        Assert.True(File.Exists(target.Exe) && File.Exists(Path.Combine(target.Dir, "uninstall.exe")));
        Assert.True(File.Exists(target.StartMenuLink) && File.Exists(target.DesktopLink));
        Assert.StartsWith("launched:", WaitForFile(Path.Combine(target.Dir, "launches.txt")));
        // The autostart task is read back as the file schtasks wrote under Tasks, and it must name
        // the quoted exe as TR.
        Assert.Contains("TR=\"" + target.Exe + "\"\nSC=ONLOGON\nRL=HIGHEST", File.ReadAllText(task));

        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "state.json"), "{}");
        Assert.Equal(0, Start("/S /uninstall /remove-data"));
        Assert.False(Directory.Exists(target.Dir) || Directory.Exists(Data));
        Assert.False(File.Exists(target.StartMenuLink) || File.Exists(target.DesktopLink));
        Assert.True(File.Exists(task));                      // under a test root the system is not cleaned
    }
}
