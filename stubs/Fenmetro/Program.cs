// Stand-in for Fenmetro, the app this setup installs (not part of this project): it appends one
// line with its arguments to launches.txt beside itself and exits, so that a launch can be seen.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args) =>
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launches.txt"),
            "launched: " + string.Join(" ", args) + Environment.NewLine);
}
