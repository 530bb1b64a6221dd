/*
 * Serializes a version string and a set of files into one blob and reads it back with checks. Pack
 * writes a flat record stream, then emits a header (magic string, flat length, SHA-256 of the flat
 * bytes) followed by the deflated flat bytes. Unpack reverses this, checking the magic, length
 * range and hash before it parses any file entry, and reports parse failures as
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ElraDor;

/// <summary>One file inside the payload.</summary>
public sealed record PayloadFile(string Path, byte[] Data);

/// <summary>The install payload: a version string plus the app's files,
/// deflate-compressed and fingerprinted so corruption is detected before
/// anything is written.</summary>
public static class Payload
{
    private const string Magic = "SHPK3";

    /// <summary>Flattens files into a deflate-compressed blob.</summary>
    public static byte[] Pack(string version, IEnumerable<PayloadFile> files)
    {
        using var raw = new MemoryStream();
        using (var w = new BinaryWriter(raw, Encoding.UTF8, true))
        {
            // The sequence is materialised once, so the count written matches the entries that
            // follow.
            var list = files.ToList();
            w.Write(version);
            w.Write(list.Count);
            foreach (var f in list)
            {
                // Separators become forward slashes here, so a Windows path such as bin\app.dll
                // passes the backslash check in UnpackUnchecked.
                w.Write(f.Path.Replace('\\', '/'));
                w.Write(f.Data.Length);
                w.Write(f.Data);
            }
        }
        byte[] flat = raw.ToArray();

        using var outStream = new MemoryStream();
        using (var w = new BinaryWriter(outStream, Encoding.UTF8, true))
        {
            w.Write(Magic);
            w.Write(flat.Length);
            w.Write(Hash(flat));
        }
        // Disposing the DeflateStream writes its final block before ToArray, and leaveOpen keeps
        // it from closing outStream.
        using (var deflate = new DeflateStream(outStream, CompressionLevel.Optimal, true))
            deflate.Write(flat, 0, flat.Length);
        return outStream.ToArray();
    }

    /// <returns>version and files</returns>
    /// <remarks>Every malformation is folded into InvalidDataException so
    /// callers face a single failure type: truncated streams, bogus path
    /// counts, negative lengths.</remarks>
    public static (string Version, List<PayloadFile> Files) Unpack(byte[] payload)
    {
        try { return UnpackUnchecked(payload); }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException
            or OverflowException or OutOfMemoryException)
        { throw new InvalidDataException("the installer is damaged", ex); }
    }

    private static (string Version, List<PayloadFile> Files) UnpackUnchecked(byte[] payload)
    {
        using var input = new MemoryStream(payload);
        using var r = new BinaryReader(input, Encoding.UTF8);
        if (r.ReadString() != Magic) throw new InvalidDataException("not a Fenmetro payload");
        int rawLen = r.ReadInt32();
        // 1 << 30 caps the buffer at 1,073,741,824 bytes before it is allocated.
        if (rawLen < 0 || rawLen > 1 << 30) throw new InvalidDataException("the installer is damaged");
        // A truncated header yields fewer than 32 bytes here, which then fails the hash
        // comparison.
        byte[] storedHash = r.ReadBytes(32);
        var flat = new byte[rawLen];
        using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
        {
            int read = 0;
            while (read < rawLen)
            {
                // Read may return fewer bytes than requested, so the loop fills flat in pieces.
                // Any bytes past rawLen are never read.
                int n = deflate.Read(flat, read, rawLen - read);
                if (n <= 0) throw new InvalidDataException("the installer is damaged (truncated)");
                read += n;
            }
        }
        if (!Hash(flat).SequenceEqual(storedHash))
            throw new InvalidDataException("the installer is damaged (checksum mismatch)");

        using var rr = new BinaryReader(new MemoryStream(flat), Encoding.UTF8);
        string version = rr.ReadString();
        int count = rr.ReadInt32();
        // A negative count makes this constructor throw ArgumentOutOfRangeException, which Unpack
        // reports as InvalidDataException.
        var files = new List<PayloadFile>(count);
        for (int i = 0; i < count; i++)
        {
            string path = rr.ReadString();
            // Entry paths must be relative, use forward slashes and contain no '..' segment:
            // a/b.dll passes, while ../x, /x, C:/x and a\b are rejected.
            if (path.Length == 0 || Path.IsPathRooted(path) || path.IndexOf(':') >= 0 ||
                path.IndexOf('\\') >= 0 || path.Split('/').Contains(".."))
                throw new InvalidDataException("bad path in payload: " + path);
            // A negative length makes ReadBytes throw, which Unpack also folds into
            // InvalidDataException.
            files.Add(new PayloadFile(path, rr.ReadBytes(rr.ReadInt32())));
        }
        return (version, files);
    }

    private static byte[] Hash(byte[] data)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(data);
    }
}
