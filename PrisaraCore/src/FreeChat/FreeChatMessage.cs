using System.Linq;
using System.Net.Http.Headers;
namespace Prisara.Core.FreeChat;

/// <summary>One decrypted chat message row. <see cref="ServerAuthentic"/> is the server's own
/// verdict on the sender's pubkey when the row was served (null = no verdict); it is separate
/// from the client-side <see cref="Trust"/> level.</summary>
public sealed record FreeChatMessage(int Id, int UserId, string Username, int Epoch, int MsgIndex, byte[] Png, string CreatedAt, bool? ServerAuthentic, SenderTrust Trust = SenderTrust.Unsigned);

/// <summary>What the client makes of a message's signature against the sender's pinned key.</summary>
public enum SenderTrust
{
    /// <summary>The message carries no signature.</summary>
    Unsigned,
    /// <summary>Signed by the key already pinned for the sender.</summary>
    Known,
    /// <summary>Signed by a sender seen for the first time; the key is pinned now.</summary>
    TrustedNewKey,
    /// <summary>Validly signed, but by a key other than the pinned one.</summary>
    KeyChanged,
    /// <summary>The signature does not verify, or does not fit the sender.</summary>
    Rejected,
}
