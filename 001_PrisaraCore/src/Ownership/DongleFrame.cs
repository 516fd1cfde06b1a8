namespace Prisara.Core.Ownership;

/// <summary>One framed message over the dongle channel.</summary>
public sealed record DongleFrame(DongleFrameType Type, byte[] Payload, byte Version = 1);
