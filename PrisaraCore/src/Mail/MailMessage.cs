/*
 * Records returned by MailCrypto: decrypted text, and sealed or opened mail with its key.
 */
namespace Prisara.Core.Mail;

public sealed record MailContent(string Subject, string Body);
public sealed record SealedMail(MailEnvelope Envelope, byte[] Image, byte[] MessageKey);
public sealed record OpenedMail(MailContent Content, byte[] MessageKey);
