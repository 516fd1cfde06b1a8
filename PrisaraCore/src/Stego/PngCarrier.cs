using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Prisara.Core.Stego;

/// <summary>Deterministic 8-bit RGB PNG plus LSB payload carriage.</summary>
public static class PngCarrier
{
    /// <summary>
    /// tEXt key under which the per-carrier seed is stored as lowercase hex.
    /// </summary>
    public const string SeedKey = "prisara-seed";

    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly byte[] Magic = "KBST"u8.ToArray();
    private static readonly uint[] CrcTable = BuildCrcTable();
    private const byte Version = 1;
    /// <summary>
    /// Payload header layout: 4-byte magic, 1-byte version, 4-byte big-endian length, 16-byte
    /// truncated SHA-256 of the payload.
    /// </summary>
    private const int HeaderSize = 25;
    /// <summary>
    /// Upper bound on width times height accepted by Read, checked before any pixel buffer is
    /// allocated.
    /// </summary>
    public const long MaxPixels = 16_000_000L;
    private const int MaxTextChunks = 256;
    private const int MaxTextBytes = 1_048_576;

    public sealed record Image(int Width, int Height, byte[] Rgb, Dictionary<string, string> Text);

    /// <summary>
    /// Builds a single-IDAT PNG with no interlace and filter 0 on every row, so identical input
    /// always gives identical bytes.
    /// </summary>
    public static byte[] Write(int width, int height, byte[] rgb, IReadOnlyDictionary<string, string>? text = null)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentException("Image dimensions must be positive.");
        if (rgb.Length != width * height * 3)
            throw new ArgumentException("RGB buffer length does not match dimensions.");

        using var output = new MemoryStream();
        output.Write(Signature);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0), width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Bit depth 8, colour type 2 (RGB); compression, filter and interlace methods all zero.
        header[8] = 8;
        header[9] = 2;
        header[10] = 0;
        header[11] = 0;
        header[12] = 0;
        WriteChunk(output, "IHDR", header);
        // Text chunks come before IDAT; Read accepts them in any position.
        if (text is not null)
            foreach (var (key, value) in text)
            {
                var data = Encoding.UTF8.GetBytes(key + "\0" + value);
                WriteChunk(output, "tEXt", data);
            }

        var raw = new byte[height * (1 + width * 3)];
        var offset = 0;
        for (var y = 0; y < height; y++)
        {
            // Filter type 0 (None) per row, which is the only one Read accepts.
            raw[offset++] = 0;
            Buffer.BlockCopy(rgb, y * width * 3, raw, offset, width * 3);
            offset += width * 3;
        }
        using var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
            z.Write(raw);
        WriteChunk(output, "IDAT", compressed.ToArray());
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    public static Image Read(byte[] png)
    {
        if (png.Length < Signature.Length + HeaderSize)
            throw new StegoException("Not a PNG file.");
        if (!png.AsSpan(0, Signature.Length).SequenceEqual(Signature))
            throw new StegoException("Bad PNG signature.");
        var offset = Signature.Length;
        var width = 0;
        var height = 0;
        var sawHeader = false;
        using var idat = new MemoryStream();
        var text = new Dictionary<string, string>(StringComparer.Ordinal);
        var textCount = 0;
        long textBytes = 0;
        // Each chunk needs 12 bytes of framing: 4 length, 4 type, 4 CRC.
        while (offset + 12 <= png.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            // Rejects negative lengths and chunks running past the buffer before any span is taken
            // over them.
            if (length < 0 || offset + 12L + length > png.Length)
                throw new StegoException("Corrupt PNG chunk.");
            var type = Encoding.ASCII.GetString(png, offset + 4, 4);
            var data = png.AsSpan(offset + 8, length);
            var crc = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(offset + 8 + length));
            // CRC covers type and data but not the length field.
            if (Crc32(png.AsSpan(offset + 4, 4 + length)) != crc)
                throw new StegoException("PNG chunk CRC mismatch.");
            switch (type)
            {
                case "IHDR":
                    if (length != 13) throw new StegoException("Bad IHDR.");
                    width = BinaryPrimitives.ReadInt32BigEndian(data);
                    height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                    // Long multiply prevents int overflow, e.g. 65536 × 65536 would wrap to zero
                    // in int.
                    if (width <= 0 || height <= 0 || (long)width * height > MaxPixels)
                        throw new StegoException("The picture is larger than this browser will unpack.");
                    // Byte 12 is the interlace method; bytes 10 and 11 are not checked.
                    if (data[8] != 8 || data[9] != 2 || data[12] != 0) throw new StegoException("Only RGB8 non-interlaced PNG is supported.");
                    sawHeader = true;
                    break;
                case "IDAT":
                    idat.Write(data);
                    break;
                case "tEXt":
                    // Limits are counted before the content is parsed, so oversized metadata fails
                    // early even when chunks lack a separator.
                    textBytes += length;
                    if (++textCount > MaxTextChunks || textBytes > MaxTextBytes)
                        throw new StegoException("The PNG carries too much text metadata.");
                    var chunk = data.ToArray();
                    var separator = Array.IndexOf(chunk, (byte)0);
                    // A separator at index 0 (empty key) or no separator at all drops the chunk
                    // silently; a repeated key keeps the last value.
                    if (separator > 0)
                    {
                        var key = Encoding.UTF8.GetString(chunk, 0, separator);
                        var value = Encoding.UTF8.GetString(chunk, separator + 1, chunk.Length - separator - 1);
                        text[key] = value;
                    }
                    break;
            }
            offset += 12 + length;
            // Chunks after IEND are ignored; with no IEND, parsing stops when fewer than 12 bytes
            // remain.
            if (type == "IEND") break;
        }
        if (!sawHeader || width <= 0 || height <= 0) throw new StegoException("Missing PNG header.");
        idat.Position = 0;
        var stride = 1 + width * 3;
        var expected = (long)stride * height;
        using var z = new ZLibStream(idat, CompressionMode.Decompress);
        var raw = new byte[expected];
        int read;
        var start = 0;
        try
        {
            while (start < raw.Length && (read = z.Read(raw, start, raw.Length - start)) > 0) start += read;
            // Decompressed data must match the expected size exactly; short or trailing data is
            // rejected.
            if (start != raw.Length || z.ReadByte() != -1) throw new StegoException("Unexpected PNG data length.");
        }
        catch (InvalidDataException)
        {
            throw new StegoException("The PNG image data is corrupt.");
        }

        var rgb = new byte[width * height * 3];
        for (var y = 0; y < height; y++)
        {
            if (raw[y * stride] != 0) throw new StegoException("Only filter 0 is supported.");
            Buffer.BlockCopy(raw, y * stride + 1, rgb, y * width * 3, width * 3);
        }
        return new Image(width, height, rgb, text);
    }

    /// <summary>Hides a payload in image RGB LSBs using a shared-secret permutation.</summary>
    public static byte[] Embed(byte[] png, byte[] payload, byte[] permutationKey)
    {
        // Parses and re-encodes the carrier, so existing text chunks survive but the output bytes
        // are regenerated.
        var image = Read(png);
        var framed = new byte[HeaderSize + payload.Length];
        Magic.CopyTo(framed, 0);
        framed[4] = Version;
        BinaryPrimitives.WriteInt32BigEndian(framed.AsSpan(5), payload.Length);
        SHA256.HashData(payload).AsSpan(0, 16).CopyTo(framed.AsSpan(9));
        payload.CopyTo(framed, HeaderSize);
        var capacity = image.Rgb.Length;
        // One bit per colour byte, e.g. a 100-byte payload needs (25 + 100) × 8 = 1000 channel
        // bytes.
        if (framed.Length * 8 > capacity)
            throw new StegoException($"Payload needs {framed.Length * 8} bits; carrier holds {capacity}.");
        // The same key and capacity must be used by Extract to reproduce this bit order.
        var order = Permutation(capacity, permutationKey);
        for (var bit = 0; bit < framed.Length * 8; bit++)
        {
            // Bits are taken most significant first within each byte.
            var value = (framed[bit >> 3] >> (7 - (bit & 7))) & 1;
            var index = order[bit];
            image.Rgb[index] = (byte)((image.Rgb[index] & 0xFE) | value);
        }
        return Write(image.Width, image.Height, image.Rgb, image.Text);
    }

    public static byte[] Extract(byte[] png, byte[] permutationKey)
    {
        var image = Read(png);
        var order = Permutation(image.Rgb.Length, permutationKey);
        byte ReadByte(int index)
        {
            var value = 0;
            for (var b = 0; b < 8; b++)
                value = (value << 1) | (image.Rgb[order[index * 8 + b]] & 1);
            return (byte)value;
        }
        // The 25-byte header alone needs 200 channel bytes.
        if (image.Rgb.Length < 200) throw new StegoException("Carrier is too small.");
        var header = new byte[HeaderSize];
        for (var i = 0; i < HeaderSize; i++) header[i] = ReadByte(i);
        if (!header.AsSpan(0, 4).SequenceEqual(Magic))
            throw new StegoException("No Prisara stego payload in this carrier.");
        if (header[4] != Version) throw new StegoException("Unsupported stego payload version.");
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(5));
        // Length is bounded by capacity before allocation, so a corrupt length cannot request a
        // huge buffer.
        if (length < 0 || (HeaderSize + (long)length) * 8 > image.Rgb.Length) throw new StegoException("Corrupt stego payload length.");
        var payload = new byte[length];
        for (var i = 0; i < length; i++) payload[i] = ReadByte(HeaderSize + i);
        // A fixed-time comparison of the truncated hash detects payloads read with the wrong key
        // or damaged pixels.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(payload).AsSpan(0, 16), header.AsSpan(9, 16)))
            throw new StegoException("Stego payload checksum failed.");
        return payload;
    }

    /// <summary>
    /// Fisher-Yates shuffle driven by an HMAC-SHA256 counter stream; the result depends only on
    /// count and key.
    /// </summary>
    private static int[] Permutation(int count, byte[] key)
    {
        var indexes = new int[count];
        for (var i = 0; i < count; i++) indexes[i] = i;
        using var hmac = new HMACSHA256(key);
        var block = new byte[32];
        var counterBytes = new byte[8];
        var available = 0;
        ulong counter = 0;
        ulong Next()
        {
            // Each 32-byte HMAC block yields four 64-bit values, consumed from the end.
            if (available == 0)
            {
                BinaryPrimitives.WriteUInt64LittleEndian(counterBytes, counter++);
                if (!hmac.TryComputeHash(counterBytes, block, out _)) throw new CryptographicException("HMAC failed.");
                available = 32;
            }
            available -= 8;
            return BinaryPrimitives.ReadUInt64LittleEndian(block.AsSpan(available, 8));
        }
        for (var i = count - 1; i > 0; i--)
        {
            // The modulo gives a small bias, negligible for counts far below 2^64.
            var swap = (int)(Next() % (ulong)(i + 1));
            (indexes[i], indexes[swap]) = (indexes[swap], indexes[i]);
        }
        return indexes;
    }

    internal static void WriteChunk(Stream stream, string type, byte[] data)
    {
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        stream.Write(length);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        stream.Write(typeBytes);
        stream.Write(data);
        Span<byte> crc = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(typeBytes, data));
        stream.Write(crc);
    }

    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data) crc = CrcTable[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    private static uint Crc32(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var x in a) crc = CrcTable[(int)((crc ^ x) & 0xFF)] ^ (crc >> 8);
        foreach (var x in b) crc = CrcTable[(int)((crc ^ x) & 0xFF)] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            // Reflected CRC-32 polynomial used by PNG.
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
