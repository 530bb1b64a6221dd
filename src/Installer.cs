using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace ElraDor;

/// <summary>Puts the app on the machine and takes it off again: its files, the uninstaller, the
/// Start-menu and desktop links, the uninstall entry and the scheduled tasks.</summary>
public static class Installer
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Fenmetro";
    private const string PathKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    /// <summary>The Task Scheduler folder that holds every task of the app.</summary>
    private const string TaskFolder = @"\Fenmetro\";
    private const string AutostartTask = @"Fenmetro\Autostart";

    /// <summary>The app's files as the build embedded them (the payload.bin resource).</summary>
    public static byte[] EmbeddedPayload()
    {
        using var stream = typeof(Installer).Assembly.GetManifestResourceStream("payload.bin")
            ?? throw new InvalidDataException("the installer is damaged");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>The installed version from the uninstall entry, or null when the app's exe is not in Dir.</summary>
    public static string? InstalledVersion(InstallTarget target)
    {
        if (!File.Exists(target.Exe)) return null;
        using var machine = OpenMachine();
        using var key = machine.OpenSubKey(UninstallKey);
        return key?.GetValue("DisplayVersion") as string;
    }

    /// <summary>Writes the payload's files into Dir (progress 0..1 as they land), the uninstaller,
    /// the links and, outside a test root, the uninstall entry.</summary>
    public static void Install(InstallTarget target, byte[] payload, InstallOptions options, string selfPath,
        Action<double>? progress = null)
    {
        var (version, files) = Payload.Unpack(payload);
        SetupLog.Info("installing version " + version + " (" + files.Count + " files) into " + target.Dir);
        Directory.CreateDirectory(target.Dir);
        for (int i = 0; i < files.Count; i++)
        {
            var path = Path.Combine(target.Dir, files[i].Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, files[i].Data);
            progress?.Invoke((i + 1) / (double)files.Count);
        }

        var uninstaller = Path.Combine(target.Dir, "uninstall.exe");
        if (File.Exists(selfPath)) File.Copy(selfPath, uninstaller, true);

        WriteLink(target.StartMenuLink, target.Exe, target.Dir);
        if (options.Desktop) WriteLink(target.DesktopLink, target.Exe, target.Dir);
        else DeleteFile(target.DesktopLink);

        if (TestHooks.Active) { SetupLog.Info("test root: the uninstall entry is not written"); return; }
        using var machine = OpenMachine();
        using var key = machine.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "Fenmetro");
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", "NorvoVan Studio");
        key.SetValue("InstallLocation", target.Dir);
        key.SetValue("DisplayIcon", target.Exe);
        key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
        key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /uninstall /S");
    }

    /// <summary>Removes the app: with cleanSystem its scheduled tasks and (removeFromPath) Dir from
    /// the machine PATH; the links and the uninstall entry; with deleteFiles Dir itself; with
    /// removeData the settings and history (dataDir, else %AppData%\Fenmetro).</summary>
    public static void Uninstall(InstallTarget target, bool removeData, bool silent = false, bool cleanSystem = true,
        string? dataDir = null, bool removeFromPath = true, bool deleteFiles = true)
    {
        SetupLog.Info("uninstalling " + target.Dir + "  silent=" + silent + " removeData=" + removeData
                      + " cleanSystem=" + cleanSystem + " removeFromPath=" + removeFromPath + " deleteFiles=" + deleteFiles);
        if (cleanSystem)
        {
            foreach (var task in FenmetroTasks())
                if (Schtasks("/Delete /TN \"" + task + "\" /F").Code != 0)
                    SetupLog.Warn("could not delete the scheduled task " + task);
            if (removeFromPath) RemoveFromPath(target.Dir);
        }
        DeleteFile(target.StartMenuLink);
        DeleteFile(target.DesktopLink);
        if (!TestHooks.Active)
            using (var machine = OpenMachine()) machine.DeleteSubKeyTree(UninstallKey, false);
        if (deleteFiles && Directory.Exists(target.Dir)) DeleteTree(target.Dir);
        if (!removeData) return;
        var data = dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenmetro");
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    /// <summary>Starts the app in its folder; after an update it gets the one argument /updated.</summary>
    public static void Launch(InstallTarget target, bool update = false)
    {
        SetupLog.Info("launching " + target.Exe + (update ? " /updated" : ""));
        Process.Start(new ProcessStartInfo(target.Exe, update ? "/updated" : "")
        { WorkingDirectory = target.Dir, UseShellExecute = false })?.Dispose();
    }

    /// <summary>Switches the logon task that starts the app with highest privileges. Off is no
    /// error when the task does not exist; a failure to switch it on throws.</summary>
    public static void SetAutostart(InstallTarget target, bool on)
    {
        if (!on) { Schtasks("/Delete /TN \"" + AutostartTask + "\" /F"); return; }
        var (code, output) = Schtasks("/Create /TN \"" + AutostartTask + "\" /TR \"\\\"" + target.Exe
                                      + "\\\"\" /SC ONLOGON /RL HIGHEST /F");
        if (code != 0) throw new InvalidOperationException("the autostart task could not be created: " + output.Trim());
    }

    /// <summary>Ends running copies of the app: asks its window to close, then kills what remains.</summary>
    public static void StopRunningApp()
    {
        foreach (var process in Process.GetProcessesByName("Fenmetro"))
            using (process)
                try
                {
                    SetupLog.Info("stopping the running app (pid " + process.Id + ")");
                    if (process.CloseMainWindow() && process.WaitForExit(3000)) continue;
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception ex) { SetupLog.Warn("could not stop the running app: " + ex.Message); }
    }

    /// <summary>A shell link (MS-SHLLINK) to a local file: the 76-byte header, a LinkInfo with the
    /// local base path, and the working directory. Written as bytes, so no COM is needed.</summary>
    private static void WriteLink(string link, string target, string workingDir)
    {
        const int infoHeaderSize = 0x1C, volumeIdSize = 0x11;
        var basePath = Encoding.Default.GetBytes(target + "\0");
        int infoSize = infoHeaderSize + volumeIdSize + basePath.Length + 1;
        using var bytes = new MemoryStream();
        using (var w = new BinaryWriter(bytes))
        {
            w.Write(0x4C);
            w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
            w.Write(0x02 | 0x10 | 0x80);          // HasLinkInfo | HasWorkingDir | IsUnicode
            w.Write(new byte[4 + 24 + 4 + 4]);     // attributes, three times, file size, icon index
            w.Write(1);                            // SW_SHOWNORMAL
            w.Write(new byte[2 + 2 + 4 + 4]);      // hot key, reserved
            // LinkInfo: VolumeIDAndLocalBasePath, then the VolumeID (fixed drive, empty label),
            // the base path and an empty common path suffix.
            w.Write(infoSize);
            w.Write(infoHeaderSize);
            w.Write(1);
            w.Write(infoHeaderSize);
            w.Write(infoHeaderSize + volumeIdSize);
            w.Write(0);
            w.Write(infoSize - 1);
            w.Write(volumeIdSize); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
            w.Write(basePath);
            w.Write((byte)0);
            // StringData WORKING_DIR: a UTF-16 count and characters; then the terminal block.
            w.Write((ushort)workingDir.Length);
            w.Write(Encoding.Unicode.GetBytes(workingDir));
            w.Write(0);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(link)!);
        File.WriteAllBytes(link, bytes.ToArray());
    }

    private static RegistryKey OpenMachine() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static (int Code, string Output) Schtasks(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("schtasks", arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        SetupLog.Info("schtasks " + arguments + " -> " + process.ExitCode);
        return (process.ExitCode, output);
    }

    /// <summary>Every task in the \Fenmetro\ folder: autostart, shutdown schedules, wake timers.</summary>
    private static List<string> FenmetroTasks() =>
        Schtasks("/Query /FO CSV /NH").Output.Split('\n')
            .Select(line => line.Trim().Split(',')[0].Trim('"'))
            .Where(name => name.StartsWith(TaskFolder, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Drops Dir from the machine PATH, keeping the value's unexpanded form.</summary>
    private static void RemoveFromPath(string dir)
    {
        using var machine = OpenMachine();
        using var key = machine.OpenSubKey(PathKey, true);
        if (key?.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string path) return;
        var parts = path.Split(';');
        var kept = parts.Where(p => !string.Equals(p.Trim().TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)).ToArray();
        if (kept.Length != parts.Length) key.SetValue("Path", string.Join(";", kept), RegistryValueKind.ExpandString);
    }

    private static void DeleteFile(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Deletes a folder; what is in use (the running uninstaller itself) is left for
    /// removal at restart.</summary>
    private static void DeleteTree(string dir)
    {
        foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { DeleteAtRestart(file); }
        foreach (var sub in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).Append(dir))
            try { Directory.Delete(sub); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { DeleteAtRestart(sub); }
    }

    private static void DeleteAtRestart(string path)
    {
        if (!MoveFileEx(path, null, 4)) throw new IOException("could not remove " + path);   // MOVEFILE_DELAY_UNTIL_REBOOT
        SetupLog.Info("left for removal at restart: " + path);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string? replacement, int flags);
}
