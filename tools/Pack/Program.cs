using System;
using System.IO;
using System.Linq;
using ElraDor;

// Pack <version> <folder> <output>: every file of the folder, paths relative to it.
if (args.Length != 3)
{
    Console.Error.WriteLine("usage: Pack <version> <folder> <output>");
    return 2;
}
var folder = Path.GetFullPath(args[1]);
var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
    .Select(f => new PayloadFile(Path.GetRelativePath(folder, f), File.ReadAllBytes(f))).ToList();
File.WriteAllBytes(args[2], Payload.Pack(args[0], files));
Console.WriteLine("payload " + args[0] + ": " + files.Count + " files from " + folder);
return 0;
