namespace Prisara.Core.Ads;

/// <summary>One creative from the NCKL pool; Hash covers the other fields.</summary>
public sealed record NicklesCreative(string Id, string Headline, string Support, string Dest, string Alt, string Accent, string Hash);

/// <summary>A placement as a page names it: publisher, site, space and the publisher's token.</summary>
public sealed record NicklesPlacement(string PublisherId, string Site, string Space, string Token);

/// <summary>The creative shown in one ten-minute bucket, with the slot signature.</summary>
public sealed record NicklesSlot(long Bucket, NicklesCreative Creative, string Signature);

/// <summary>A publisher placement minted in this profile.</summary>
public sealed class NicklesPublisher
{
    public string Id { get; set; } = "";
    public string Site { get; set; } = "";
    public string Space { get; set; } = "";
    public string Token { get; set; } = "";
    public long CreatedUtc { get; set; }
}
