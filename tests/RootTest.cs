using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The tests share the process environment (ELRADOR_ROOT and the rest), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElraDor.Tests;

/// <summary>A fresh test root (ELRADOR_ROOT) per test, the runtime marked present, and the
/// stand-in schtasks first on PATH with its tasks under the root.</summary>
public abstract class RootTest : IDisposable
{
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "elrador-test-" + Guid.NewGuid().ToString("N"));
    protected string Tasks => Path.Combine(Root, "tasks");
    protected string Data => Path.Combine(Root, "AppData", "Fenmetro");

    protected RootTest()
    {
        Directory.CreateDirectory(Root);
        var stubs = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(stubs, "stubs", "schtasks"))) stubs = Path.GetDirectoryName(stubs)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + Path.PathSeparator + OriginalPath);
        Environment.SetEnvironmentVariable("ELRADOR_ROOT", Root);
        Environment.SetEnvironmentVariable("ELRADOR_RUNTIME", "present");
        Environment.SetEnvironmentVariable("SCHTASKS_DIR", Tasks);
    }

    public void Dispose()
    {
        foreach (var name in new[] { "ELRADOR_ROOT", "ELRADOR_RUNTIME", "ELRADOR_RUNTIME_URL", "SCHTASKS_DIR" })
            Environment.SetEnvironmentVariable(name, null);
        Environment.SetEnvironmentVariable("PATH", OriginalPath);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>The text of a file that a launched process writes, once it is there.</summary>
    protected static string WaitForFile(string path)
    {
        for (int i = 0; i < 300 && !File.Exists(path); i++) Thread.Sleep(100);
        return File.ReadAllText(path);
    }

    /// <summary>The local base path and working directory that a shell link names (MS-SHLLINK).</summary>
    protected static (string Target, string WorkingDir) ReadLink(string link)
    {
        var b = File.ReadAllBytes(link);
        Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
        Assert.Equal(new Guid("00021401-0000-0000-C000-000000000046"), new Guid(b.Skip(4).Take(16).ToArray()));
        Assert.Equal(0x92, BitConverter.ToInt32(b, 20));        // HasLinkInfo | HasWorkingDir | IsUnicode
        const int info = 76;
        int start = info + BitConverter.ToInt32(b, info + 16), end = Array.IndexOf(b, (byte)0, start);
        int at = info + BitConverter.ToInt32(b, info), count = BitConverter.ToUInt16(b, at);
        return (Encoding.Default.GetString(b, start, end - start), Encoding.Unicode.GetString(b, at + 2, count * 2));
    }
}
