using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace ElraDor
{
    /// <summary>
    /// The .NET Desktop Runtime the app needs (the WPF parts of it; the plain x64 runtime is in
    /// the same detection folders but is not enough for a WPF app).
    ///
    /// Download straight from Microsoft's aka.ms redirect and install it. The file Microsoft
    /// serves there is signed by Microsoft; we check the signature before running anything we
    /// downloaded.
    /// </summary>
    public static class Runtime
    {
        /// <summary>The major version the app needs — the "10" in "Microsoft.WindowsDesktop.App 10.*".</summary>
        public const int Major = 10;

        /// <summary>Microsoft's "current x64 Desktop Runtime" link, with a valid Microsoft
        /// Authenticode signature. The x64 desktop runtime covers a 64-bit WPF app only.</summary>
        public const string DownloadUrl = "https://aka.ms/dotnet/10.0/windowsdesktop-runtime-win-x64.exe";
        /// <summary>
        /// ELRADOR_RUNTIME_URL when it is set (a test server), else DownloadUrl.
        /// </summary>
        private static string Url =>
            TestHooks.Env("ELRADOR_RUNTIME_URL") ?? DownloadUrl;

        /// <summary>The download has to show SOMETHING within this long — response headers, the
        /// first bytes. A connect that hangs for two minutes is a dead line, not a slow one (the
        /// busy-connection case the retry exists for shows up as an error quickly).</summary>
        private static TimeSpan HeaderTimeout =>
            TimeSpan.FromSeconds(
                int.TryParse(TestHooks.Env("ELRADOR_HTTP_TIMEOUT_SEC"), out var t) && t > 0 ? t : 60);

        /// <summary>How long the bytes may stop coming once streaming has started — a throttled
        /// line (Iran's international link is often slow, not dead) must not read as a stall.</summary>
        private static TimeSpan StallTimeout => HeaderTimeout;

        /// <summary>True when a Desktop Runtime of at least <see cref="Major"/> is installed.
        ///
        /// Detection FIRST: almost every user with a 10.x runtime already has it, and that answer
        /// must cost nothing — no HTTP at all. Only a genuine miss reaches for the network.
        /// Offline with no runtime the download fails, and InstallAsync already prints a final
        /// instruction in both languages.
        /// (.NET 10 installs the Desktop Runtime 10.0.x; higher runtimes roll forward.)</summary>
        public static bool IsInstalled(string? dotnetRoot = null)
        {
            // An explicit root checks only that folder. Overrides, Program Files, DOTNET_ROOT and
            // the registry are all skipped.
            if (dotnetRoot is not null) return FolderHasRuntime(dotnetRoot);

            switch (TestHooks.Env("ELRADOR_RUNTIME"))
            {
                case "present": return true;
                case "missing": return false;
            }

            // Cheapest checks come first: Program Files, then DOTNET_ROOT, then the registry. The
            // first hit returns true.
            try
            {
                var pf64 = InstallTarget.ProgramFilesDir();
                if (FolderHasRuntime(Path.Combine(pf64, "dotnet"))) return true;

                var env = Environment.GetEnvironmentVariable("DOTNET_ROOT");
                if (!string.IsNullOrWhiteSpace(env) && FolderHasRuntime(env)) return true;

                return RegistryHasRuntime();
            }
            catch (Exception ex)
            {
                SetupLog.Warn("runtime check failed: " + ex.Message);
                // Any exception reads as "not installed", so a broken check leads to a download
                // attempt rather than stopping setup.
                return false;
            }
        }

        private static bool FolderHasRuntime(string dotnetRoot)
        {
            try
            {
                // Only the WindowsDesktop.App shared folder counts, because Microsoft.NETCore.App
                // alone cannot run the WPF app.
                var shared = Path.Combine(dotnetRoot, "shared", "Microsoft.WindowsDesktop.App");
                if (!Directory.Exists(shared)) return false;
                // Each version folder name is tested, e.g. "10.0.3". A missing or unreadable
                // folder gives false.
                return Directory.GetDirectories(shared)
                    .Select(Path.GetFileName)
                    .Any(name => name is not null && IsDesktopVersion(name));
            }
            catch { return false; }
        }

        /// <summary>
        /// The prefix includes the dot, so "100.1" does not match 10. The part before any '-' must
        /// parse, so "10.0.0-preview.1" passes as "10.0.0". Only major 10 matches.
        /// </summary>
        private static bool IsDesktopVersion(string name) =>
            name.StartsWith(Major + ".", StringComparison.Ordinal) &&
            Version.TryParse(name.Split('-')[0], out _);

        /// <summary>The registry record of an installed 64-bit desktop runtime.</summary>
        private static bool RegistryHasRuntime()
        {
            // Registry64 reads the 64-bit view even from a 32-bit process, which is where the x64
            // runtime records its versions.
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var k = root.OpenSubKey(
                @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");
            // The version numbers are value names under this key. An absent key means no record.
            return k is not null && k.GetValueNames().Any(IsDesktopVersion);
        }

        /// <summary>
        /// Downloads the Desktop Runtime and runs Microsoft's installer with the quiet / no
        /// restart switches. Progress is 0..1 of the download. Returns null on success, or a final
        /// instruction to show the user.
        /// </summary>
        public static async Task<string?> InstallAsync(Action<double> progress, Func<string, string, string> t)
        {
            // The name is fixed, so File.Create overwrites a leftover from an earlier run. Every
            // exit path deletes it.
            var file = Path.Combine(Path.GetTempPath(), "fenmetro-dotnet-desktop-runtime.exe");
            SetupLog.Info("runtime: downloading " + Url + " to " + file);
            try
            {
                // The download uses the system proxy with the signed-in user's credentials, so an
                // authenticating proxy does not fail it.
                using var handler = new HttpClientHandler { UseProxy = true, DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials };
                using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(20) };
                // The token goes only to GetAsync, so it bounds the wait for headers. Body reads
                // are bounded by WithStallLimit instead.
                using var headerCts = new CancellationTokenSource(HeaderTimeout);
                using var response = await http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, headerCts.Token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // Without Content-Length, progress is scaled against a 60,000,000-byte guess:
                // 30,000,000 bytes read shows 0.5.
                var total = response.Content.Headers.ContentLength ?? 60_000_000L;
                SetupLog.Info("runtime: connected, " + total + " bytes");
                using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // These streams close when this try block is left, before the catch's TryDelete,
                // the signature check or the installer touch the file.
                using var output = File.Create(file);
                var buffer = new byte[81920];
                long done = 0;
                while (true)
                {
                    // The overall client timeout is 20 minutes; a stalled transfer has to die
                    // far sooner, or the user's setup hangs with no error at all. Each read gets
                    // StallTimeout.
                    var read = await WithStallLimit(input.ReadAsync(buffer, 0, buffer.Length))
                        .ConfigureAwait(false);
                    if (read <= 0) break;
                    await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                    done += read;
                    // The clamp keeps progress at 1.0 when the file is larger than the guessed
                    // total. After ConfigureAwait(false) this callback may run off the UI thread.
                    progress(Math.Min(1.0, done / (double)total));
                }
                SetupLog.Info("runtime: downloaded " + done + " bytes");
            }
            catch (Exception ex)
            {
                SetupLog.Error("runtime: download failed", ex);
                TryDelete(file);
                return t("دانلود \u200E.NET از سایت مایکروسافت انجام نشد. اینترنت یا فیلترشکن رو چک کن و دوباره امتحان کن.\n\u200E" + ex.Message + "\u200E",
                         "Could not download .NET from Microsoft (" + ex.Message + "). Check the internet connection and try again.");
            }

            // Never run a file we did not get signed by Microsoft — and on a failed signature the
            // bytes are not worth keeping.
            if (!IsSignedByMicrosoft(file))
            {
                SetupLog.Error("runtime: the downloaded file has no valid Microsoft signature");
                TryDelete(file);
                return t("فایل دانلودشده امضای معتبر مایکروسافت رو نداشت و اجرا نشد.",
                         "The downloaded file did not carry a valid Microsoft signature and was not run.");
            }

            try
            {
                // Up to 6 runs with 15 s between them, so code 1618 costs at most 5 waits, 75
                // seconds.
                const int MaxAttempts = 6;
                for (var attempt = 1; ; attempt++)
                {
                    SetupLog.Info("runtime: running the Microsoft installer (attempt " + attempt + ")");
                    using var process = Process.Start(new ProcessStartInfo(file, "/install /quiet /norestart")
                    {
                        UseShellExecute = false, CreateNoWindow = true,
                    })!;
                    // WaitForExit blocks, so it runs on a pool thread. The limit is 10 × 60 × 1000
                    // = 600,000 ms, ten minutes.
                    if (!await Task.Run(() => process.WaitForExit(10 * 60 * 1000)).ConfigureAwait(false))
                    {
                        // Kill can throw if the process exits just as the wait gives up; that race
                        // is ignored.
                        try { process.Kill(); } catch { }
                        SetupLog.Error("runtime: the Microsoft installer did not finish in 10 minutes");
                        return t("نصب \u200E.NET بیش از حد طول کشید.", ".NET installation took too long.");
                    }
                    var code = process.ExitCode;
                    SetupLog.Info("runtime: installer exit code " + code);
                    // 1618: another Windows installation is in progress. It passes in a minute;
                    // waiting it out beats showing a scary failure for a harmless collision.
                    if (code == 1618 && attempt < MaxAttempts && !IsInstalled())
                    {
                        // The IsInstalled check before this wait stops a rerun once the runtime is
                        // already in place.
                        await Task.Delay(15000).ConfigureAwait(false);
                        continue;
                    }
                    // 0 is success, 3010 is success with a restart pending, and 1641 is success
                    // with a restart started. Any other code still counts when detection now finds
                    // the runtime.
                    if (code is 0 or 3010 or 1641 || IsInstalled()) return null;
                    return t(string.Format("نصب \u200E.NET انجام نشد (کد {0}).", code),
                             string.Format(".NET installation failed (code {0}).", code));
                }
            }
            catch (Exception ex)
            {
                SetupLog.Error("runtime: could not run the Microsoft installer", ex);
                return t("نصب \u200E.NET انجام نشد: \u200E" + ex.Message + "\u200E", ".NET installation failed: " + ex.Message);
            }
            finally
            {
                // This runs on every way out of the install try, including the timeout and failure
                // returns.
                TryDelete(file);
            }
        }

        /// <summary>One read with a per-read deadline: throws TimeoutException instead of
        /// hanging when the other end has gone silent. Never cancels the read itself.</summary>
        private static async Task<int> WithStallLimit(Task<int> read)
        {
            // A new Task.Delay starts for each read, so the limit applies to each gap in data, not
            // to the whole file.
            var finished = await Task.WhenAny(read, Task.Delay(StallTimeout)).ConfigureAwait(false);
            if (!ReferenceEquals(finished, read))
                throw new TimeoutException("the download stalled for "
                    + (int)StallTimeout.TotalSeconds + " seconds");
            return await read.ConfigureAwait(false);
        }

        /// <summary>True on a valid Authenticode signature whose subject is Microsoft.</summary>
        public static bool IsSignedByMicrosoft(string file)
        {
            // The chain check comes first, because the subject test alone would accept any
            // certificate carrying that name.
            if (!WinTrust.Verify(file)) return false;
            try
            {
                // This reads the signer certificate from the embedded signature. An unsigned file
                // throws and yields false.
                var cert = X509Certificate2.CreateFromSignedFile(file);
                // This is a substring match on the subject's organization field.
                return cert.Subject.Contains("O=Microsoft Corporation");
            }
            catch { return false; }
        }

        private static void TryDelete(string file)
        {
            try { File.Delete(file); } catch { }
        }

        // Verifies the Authenticode signature + chain. Certificate REVOCATION checking is off:
        // it needs a possibly-dead network connection on an Iranian network, and Microsoft's
        // chaining to the Microsoft Root is the check that matters here.
        private static class WinTrust
        {
            public static bool Verify(string file)
            {
                // hFile and pgKnownSubject stay zero, so WinVerifyTrust opens the file by its
                // path.
                var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = file };
                var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                try
                {
                    // false, because the block is fresh from AllocHGlobal and has no earlier
                    // content to free.
                    Marshal.StructureToPtr(info, ptr, false);
                    // With state action 0 no state handle is kept, so no closing WinVerifyTrust
                    // call is needed.
                    var data = new WINTRUST_DATA
                    {
                        cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                        dwUIChoice = 2, // WTD_UI_NONE
                        fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                        dwUnionChoice = 1, // WTD_CHOICE_FILE
                        pFile = ptr,
                        dwStateAction = 0,
                        dwProvFlags = 0x10, // WTD_REVOCATION_CHECK_NONE
                    };
                    // Zero means the signature and chain verified. Every nonzero HRESULT counts as
                    // failure.
                    return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
                }
                finally
                {
                    // This frees the string copy StructureToPtr made for pcwszFilePath, so it must
                    // run before FreeHGlobal releases the block.
                    Marshal.DestroyStructure<WINTRUST_FILE_INFO>(ptr);
                    Marshal.FreeHGlobal(ptr);
                }
            }

            private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

            /// <summary>
            /// LPStruct passes the Guid by pointer, as the native signature expects.
            /// </summary>
            [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
            private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

            /// <summary>
            /// Field order and types mirror the native struct, so no field may be reordered or
            /// dropped.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct WINTRUST_FILE_INFO
            {
                public uint cbStruct;
                public string pcwszFilePath;
                public IntPtr hFile;
                public IntPtr pgKnownSubject;
            }

            /// <summary>
            /// cbStruct tells Windows which layout it receives, so this struct must match the
            /// native field order exactly.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct WINTRUST_DATA
            {
                public uint cbStruct;
                public IntPtr pPolicyCallbackData;
                public IntPtr pSIPClientData;
                public uint dwUIChoice;
                public uint fdwRevocationChecks;
                public uint dwUnionChoice;
                public IntPtr pFile;
                public uint dwStateAction;
                public IntPtr hWVTStateData;
                public IntPtr pwszURLReference;
                public uint dwProvFlags;
                public uint dwUIContext;
                public IntPtr pSignatureSettings;
            }
        }
    }
}
