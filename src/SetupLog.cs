/*
 * Appends timestamped lines, each tagged with a level, to one shared log file, so that install and
 * uninstall runs leave a trace. Every write holds one lock. It reuses the path that last worked,
 * and otherwise tries a ProgramData file first and then a TEMP file. A file over the size limit is
 * rotated to ".old" before the append. Begin writes an environment header that Info, Warn and
 * Error lines then follow. File and lookup errors are swallowed, so a log that cannot be written
 * does not stop setup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;

namespace ElraDor
{
    /// <summary>
    /// One plain-text log for every setup and uninstall.
    ///
    /// Written to %ProgramData%\Fenmetro\setup-log.txt, with %TEMP% as the fallback —
    /// a trace that cannot be written must never be what breaks an install.
    /// </summary>
    public static class SetupLog
    {
        /// <summary>
        /// Serializes writes across threads, so lines never interleave and _path is read and set
        /// consistently.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Null until the first append succeeds, then reused. If that path later fails, the
        /// candidates are tried again and _path may switch to the TEMP file.
        /// </summary>
        private static string? _path;
        /// <summary>
        /// Checked before each append, so the file can pass 512 KB by one line before it rotates.
        /// </summary>
        private const long MaxBytes = 512 * 1024;

        public static string? Path => _path;

        public static void Info(string message) => Write("INFO ", message);
        public static void Warn(string message) => Write("WARN ", message);
        public static void Error(string message, Exception? ex = null) =>
            Write("ERROR", ex is null ? message : message + Environment.NewLine + ex);

        /// <summary>A header of the environment — the lines a remote failure is diagnosed from.</summary>
        public static void Begin(string mode, string[] args)
        {
            Info("==== ElraDor " + (typeof(SetupLog).Assembly.GetName().Version?.ToString(3) ?? "?")
                 + " (" + mode + ") ====");
            // Each header line sits in its own Safe call, so one property that throws does not
            // lose the rest.
            Safe(() => Info("args: " + (args.Length == 0 ? "(none)" : string.Join(" ", args))
                            + "   cmdline: " + Environment.CommandLine));
            Safe(() => Info("os: " + Environment.OSVersion + "  64-bit os=" + Environment.Is64BitOperatingSystem
                            + "  64-bit process=" + Environment.Is64BitProcess
                            + "  clr=" + Environment.Version + "  interactive=" + Environment.UserInteractive));
            Safe(() => Info("user: " + Environment.UserDomainName + "\\" + Environment.UserName
                            + "  admin=" + IsAdministrator() + "  session=" + Process.GetCurrentProcess().SessionId));
            Safe(() => Info("exe: " + Process.GetCurrentProcess().MainModule?.FileName));
            Safe(() => Info("programfiles=" + InstallTarget.ProgramFilesDir() + "  temp=" + System.IO.Path.GetTempPath()));
        }

        public static bool IsAdministrator()
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        private static void Safe(Action a)
        {
            try { a(); } catch (Exception ex) { Write("WARN ", "log helper failed: " + ex.Message); }
        }

        private static void Write(string level, string message)
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                       + " [" + Environment.CurrentManagedThreadId + "] " + level + " " + message
                       + Environment.NewLine;
            lock (Gate)
            {
                // Fast path: the last working file. If the append fails, the loop below starts
                // over from ProgramData.
                if (_path is not null && TryAppend(_path, line)) return;
                foreach (var candidate in Candidates())
                    if (TryAppend(candidate, line)) { _path = candidate; return; }
            }
        }

        /// <summary>
        /// Either entry may be null when its folder lookup throws; TryAppend then returns false and
        /// that candidate is skipped.
        /// </summary>
        private static string[] Candidates()
        {
            string? programData = null, temp = null;
            try { programData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fenmetro", "setup-log.txt"); } catch { }
            try { temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "elrador-log.txt"); } catch { }
            return new[] { programData, temp };
        }

        private static bool TryAppend(string path, string line)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                try
                {
                    var fi = new FileInfo(path);
                    // A 600 KB log is renamed to setup-log.txt.old, replacing any earlier .old,
                    // and this line starts a fresh file. A failed rotation is ignored and the
                    // append still goes ahead.
                    if (fi.Exists && fi.Length > MaxBytes)
                    {
                        var old = path + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(path, old);
                    }
                }
                catch { }
                // FileShare.ReadWrite lets the log be opened by others while this append holds it.
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // UTF-8 without a BOM, so appended lines never put a byte-order mark in the middle
                // of the file.
                var bytes = new UTF8Encoding(false).GetBytes(line);
                fs.Write(bytes, 0, bytes.Length);
                return true;
            }
            catch { return false; }
        }
    }
}
