/*
 * Checks three things: the payload format's round trip and damage checks, how the switch parser
 * matches switches, and which runtime folders count as installed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ElraDor.Tests;

public sealed class PayloadTests
{
    /// <summary>
    /// Every file carries the single byte 7 under version 3.20.2, so only the paths vary.
    /// </summary>
    private static byte[] Pack(params string[] paths) =>
        Payload.Pack("3.20.2", paths.Select(p => new PayloadFile(p, new byte[] { 7 })));

    [Fact]
    public void Unpack_gives_back_the_version_and_files_with_forward_slashes()
    {
        // The backslash in lang\fa.json must come back as a forward slash.
        var (version, files) = Payload.Unpack(Pack("Fenmetro.exe", "lang\\fa.json"));
        Assert.Equal("3.20.2", version);
        Assert.Equal(new[] { "Fenmetro.exe", "lang/fa.json" }, files.Select(f => f.Path));
    }

    /// <summary>
    /// A parent step, a rooted path, a drive-relative path and an empty path must each be refused
    /// with a message that starts with "bad path".
    /// </summary>
    [Theory, InlineData("../evil.exe"), InlineData("/etc/evil"), InlineData("C:evil.exe"), InlineData("")]
    public void Unpack_rejects_a_path_that_could_leave_the_install_folder(string path) =>
        Assert.StartsWith("bad path", Assert.Throws<InvalidDataException>(() => Payload.Unpack(Pack(path))).Message);

    [Fact]
    public void Unpack_reports_a_wrong_checksum_a_truncated_blob_and_a_foreign_file_as_damage()
    {
        var good = Pack("Fenmetro.exe");
        var badHash = (byte[])good.Clone();
        badHash[10] ^= 1;
        Assert.Contains("checksum", Assert.Throws<InvalidDataException>(() => Payload.Unpack(badHash)).Message);
        // Dropping the last 6 bytes must also throw InvalidDataException, and so must plain text
        // that is not a payload.
        Assert.Throws<InvalidDataException>(() => Payload.Unpack(good.Take(good.Length - 6).ToArray()));
        Assert.Throws<InvalidDataException>(() => Payload.Unpack(Encoding.UTF8.GetBytes("MZ not a payload")));
    }
}

public sealed class SetupArgsTests
{
    [Fact]
    public void Switches_match_in_any_case_with_any_prefix_and_unknown_ones_are_ignored()
    {
        // One element holds two switches, so the parser must split it on spaces; "//" and
        // /whatever match nothing.
        var args = SetupArgs.Parse(new[] { "--Silent", "/UNINSTALL -remove-data", "/whatever", "//" });
        Assert.True(args.Quiet && args.Uninstall && args.RemoveData);
        Assert.False(args.Update || args.NoDesktop || args.Autostart || args.Launch);
        Assert.False(SetupArgs.Parse(new[] { "/uninstall" }).Quiet);
    }
}

public sealed class RuntimeTests : RootTest
{
    [Theory]
    [InlineData("Microsoft.WindowsDesktop.App/10.0.3", true)]
    [InlineData("Microsoft.WindowsDesktop.App/10.0.0-preview.1", true)]
    [InlineData("Microsoft.WindowsDesktop.App/100.1.0", false)]
    [InlineData("Microsoft.WindowsDesktop.App/9.0.8", false)]
    [InlineData("Microsoft.NETCore.App/10.0.3", false)]
    public void Only_a_desktop_runtime_of_major_10_in_Program_Files_counts(string folder, bool installed)
    {
        // Clears the "present" mark that RootTest sets, so the answer comes from the folders under
        // the root, which ProgramFilesDir returns under a test root.
        Environment.SetEnvironmentVariable("ELRADOR_RUNTIME", null);
        Directory.CreateDirectory(Path.Combine(Root, "dotnet", "shared", folder));
        Assert.Equal(installed, Runtime.IsInstalled());
    }
}
