namespace Prisara.Core.Ownership;

/// <summary>One framed message over the dongle channel.</summary>
public sealed record DongleFrame(DongleFrameType Type, byte[] Payload, byte Version = 1);

/// <summary>The messages of the paired-dongle exchange.</summary>
public enum DongleFrameType : byte
{
    HelloRequest = 1,
    Hello = 2,
    ProofPacket = 3,
    Ack = 4,
}
