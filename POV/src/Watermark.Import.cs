using System.Buffers.Binary;
using System.Security.Cryptography;

namespace POV;

public static partial class Watermark
{
    /// <summary>Copies a picked PNG or JPEG into the app's data folder and returns its file name
    /// there (for <see cref="PathOf"/>); null with the reason when it's too big, too small or not
    /// a picture. The name follows the content, so picking the same picture again reuses it.</summary>
    public static string? Import(string source, out string? error)
    {
        error = null;
        try
        {
            var info = new FileInfo(source);
            if (!info.Exists) { error = Loc.T("watermark.that.file.isn.t.there"); return null; }
            if (info.Length > MaxBytes) { error = Loc.F("watermark.pictures.up.to.0.mb", MaxBytes >> 20); return null; }
            var bytes = File.ReadAllBytes(source);
            var (ext, size) = Measure(bytes);
            if (size is not var (w, h)) { error = Loc.T("watermark.only.png.or.jpg"); return null; }
            if (Math.Min(w, h) < MinSide || Math.Max(w, h) > MaxSide)
            {
                error = Loc.F("watermark.between.0.and.1.pixels", MinSide, MaxSide);
                return null;
            }
            var name = "watermark-" + Convert.ToHexString(SHA256.HashData(bytes))[..12].ToLowerInvariant() + ext;
            var target = PathOf(name);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (!File.Exists(target)) File.WriteAllBytes(target, bytes);
            return name;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return null;
        }
    }

    /// <summary>The picture's kind and size from its header: a PNG's IHDR, or a JPEG's frame marker.</summary>
    internal static (string Ext, (int W, int H)? Size) Measure(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
            return (".png", (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20))));
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return ("", null);
        // Walks the JPEG's segments to the first start-of-frame, which holds the size.
        var i = 2;
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF) { i++; continue; }
            var marker = b[i + 1];
            if (marker is 0xD8 or 0x01 or (>= 0xD0 and <= 0xD7)) { i += 2; continue; }
            var length = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 2));
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (".jpg", (BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 7)), BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(i + 5))));
            i += 2 + length;
        }
        return ("", null);
    }
}
