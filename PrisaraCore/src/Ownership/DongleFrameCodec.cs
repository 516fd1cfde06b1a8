/*
 * Encodes and decodes length-prefixed frames on a stream. Each frame is a 10-byte header followed
 * by the payload: a 4-byte magic, a version byte, a type byte and a big-endian 32-bit payload
 * length. The writer and reader enforce the same version 1 and the same 128 KiB payload limit, so
 * any frame WriteAsync accepts, ReadAsync accepts as well.
 */
using System.Buffers.Binary;

namespace Prisara.Core.Ownership;

public static class DongleFrameCodec
{
    public const int HeaderSize = 10;
    public const int MaxPayloadSize = 128 * 1024;
    private static readonly byte[] Magic = "KDL1"u8.ToArray();

    public static async Task WriteAsync(
        Stream stream,
        DongleFrame frame,
        CancellationToken cancellationToken = default)
    {
        if (frame.Version != 1)
            throw new InvalidDataException("Unsupported dongle protocol version.");

        if (frame.Payload.Length > MaxPayloadSize)
            throw new InvalidDataException("Dongle frame exceeds the size limit.");

        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        header[4] = frame.Version;
        header[5] = (byte)frame.Type;
        // The length fills bytes 6 to 9. For example, a 300-byte payload is written as 00 00 01
        // 2C.
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(6), (uint)frame.Payload.Length);
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(frame.Payload, cancellationToken);
        // The flush runs after both writes, so the complete frame has been handed to the stream
        // before the task finishes.
        await stream.FlushAsync(cancellationToken);
    }

    public static async Task<DongleFrame> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        var header = new byte[HeaderSize];
        // ReadExactlyAsync throws if the stream ends before all 10 header bytes arrive, so a
        // truncated header never reaches the checks below.
        await stream.ReadExactlyAsync(header, cancellationToken);
        if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("Dongle frame magic is invalid.");

        if (header[4] != 1)
            throw new InvalidDataException("Unsupported dongle protocol version.");

        // Unknown type bytes are rejected here, so the cast to DongleFrameType on return only sees
        // defined values.
        if (!Enum.IsDefined(typeof(DongleFrameType), header[5]))
            throw new InvalidDataException("Unknown dongle frame type.");

        var length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(6));
        // Checking before allocating keeps a hostile length from forcing a large buffer. It also
        // keeps the int cast in range, since 131072 fits easily.
        if (length > MaxPayloadSize)
            throw new InvalidDataException("Dongle frame exceeds the size limit.");

        var payload = new byte[(int)length];
        await stream.ReadExactlyAsync(payload, cancellationToken);
        return new DongleFrame((DongleFrameType)header[5], payload, header[4]);
    }
}
