using System.Buffers.Binary;
using System.Text;
using Prisara.Core.Stego;

namespace Prisara.Core.Mail;

/// <summary>
/// The image a sealed message travels in: a PNG whose private "maIl" chunk, just before IEND,
/// carries the ciphertext. Any viewer shows only the cover.
/// </summary>
public static class MailImage
{
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private const string PayloadChunk = "maIl";

    /// <summary>A plain cover: a dark vertical gradient, width × height pixels, as a PNG.</summary>
    public static byte[] CreateCover(int width, int height)
    {
        var rgb = new byte[width * height * 3];
        for (var y = 0; y < height; y++)
        {
            // Fades from #0b131c at the top towards #1d2c3c at the bottom.
            var t = y * 255 / Math.Max(1, height - 1);
            var (r, g, b) = ((byte)(0x0b + 0x12 * t / 255), (byte)(0x13 + 0x19 * t / 255), (byte)(0x1c + 0x20 * t / 255));
            for (var x = y * width * 3; x < (y + 1) * width * 3; x += 3) { rgb[x] = r; rgb[x + 1] = g; rgb[x + 2] = b; }
        }
        return PngCarrier.Write(width, height, rgb);
    }

    /// <summary>The cover with <paramref name="payload"/> added as a chunk just before its IEND.</summary>
    /// <exception cref="FormatException">The cover is not a PNG.</exception>
    public static byte[] Attach(byte[] coverPng, byte[] payload)
    {
        var end = -1;
        foreach (var (type, start, _) in Chunks(coverPng))
            if (type == "IEND") end = start;
        if (end < 0) throw new FormatException("The cover image is not a complete PNG.");

        using var png = new MemoryStream(coverPng.Length + payload.Length + 12);
        png.Write(coverPng, 0, end);
        PngCarrier.WriteChunk(png, PayloadChunk, payload);
        png.Write(coverPng, end, coverPng.Length - end);
        return png.ToArray();
    }

    /// <summary>The payload <see cref="Attach"/> added.</summary>
    /// <exception cref="FormatException">Not a PNG, or it carries no payload.</exception>
    public static byte[] Extract(ReadOnlySpan<byte> image)
    {
        foreach (var (type, start, length) in Chunks(image.ToArray()))
            if (type == PayloadChunk) return image.Slice(start + 8, length).ToArray();
        throw new FormatException("The mail image carries no sealed message.");
    }

    /// <summary>Type, offset and data length of each chunk, up to and including IEND.</summary>
    private static IEnumerable<(string Type, int Start, int Length)> Chunks(byte[] png)
    {
        if (png.Length < Signature.Length || !png.AsSpan(0, Signature.Length).SequenceEqual(Signature))
            throw new FormatException("The mail image is not a PNG.");
        var at = Signature.Length;
        while (true)
        {
            // Length, type, data and CRC must all lie inside the image.
            if (png.Length - at < 12) throw new FormatException("The mail image is truncated.");
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            if (length < 0 || length > png.Length - at - 12) throw new FormatException("The mail image is truncated.");
            var type = Encoding.ASCII.GetString(png, at + 4, 4);
            yield return (type, at, length);
            if (type == "IEND") yield break;
            at += 12 + length;
        }
    }
}
