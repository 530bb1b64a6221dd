using System;
using System.IO;

namespace ElraDor;

/// <summary>The switches of one install that reach the files and links.</summary>
public sealed record InstallOptions(bool Desktop, bool Autostart);

/// <summary>Where the app lands: its folder and its two shortcuts. With a test root
/// (<see cref="TestHooks.Root"/>) the root stands in for Program Files, and the desktop and
/// Start menu lie under it.</summary>
public sealed class InstallTarget
{
    public string Dir { get; }
    public string DesktopLink { get; }
    public string StartMenuLink { get; }
    /// <summary>The app's own executable.</summary>
    public string Exe => Path.Combine(Dir, "Fenmetro.exe");

    private InstallTarget(string programFiles, string desktop, string startMenu)
    {
        Dir = Path.Combine(programFiles, "Fenmetro");
        DesktopLink = Path.Combine(desktop, "Fenmetro.lnk");
        StartMenuLink = Path.Combine(startMenu, "Fenmetro.lnk");
    }

    /// <summary>The all-users install, read afresh on every call so a test root set later counts.</summary>
    public static InstallTarget Machine
    {
        get
        {
            var root = TestHooks.Root;
            return root is null
                ? new InstallTarget(ProgramFilesDir(),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms))
                : new InstallTarget(root, Path.Combine(root, "Desktop"), Path.Combine(root, "Start Menu"));
        }
    }

    /// <summary>The 64-bit Program Files, even from a 32-bit process (or the test root).</summary>
    public static string ProgramFilesDir()
    {
        var pf = TestHooks.Root ?? Environment.GetEnvironmentVariable("ProgramW6432");
        return string.IsNullOrEmpty(pf) ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) : pf!;
    }
}
