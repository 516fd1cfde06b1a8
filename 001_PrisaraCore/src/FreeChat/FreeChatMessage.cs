using System.Linq;
using System.Net.Http.Headers;
namespace Prisara.Core.FreeChat;

/// <summary>One decrypted chat message row. <see cref="ServerAuthentic"/> is the server's own
/// verdict on the sender's pubkey when the row was served (null = no verdict); it is separate
/// from the client-side <see cref="Trust"/> level.</summary>
public sealed record FreeChatMessage(int Id, int UserId, string Username, int Epoch, int MsgIndex, byte[] Png, string CreatedAt, bool? ServerAuthentic, SenderTrust Trust = SenderTrust.Unsigned);
