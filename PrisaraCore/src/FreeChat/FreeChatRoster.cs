/*
 * Declares a message-only exception and two immutable records holding a user's and a member's
 * fields.
 */
namespace Prisara.Core.FreeChat;

public sealed class FreeChatException(string message) : Exception(message);

public sealed record FreeChatUser(int Id, string Username);

public sealed record FreeChatMember(int UserId, string Username, string PublicKeyBase64, bool HasSecret);
