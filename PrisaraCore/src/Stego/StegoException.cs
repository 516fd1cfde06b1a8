namespace Prisara.Core.Stego;

/// <summary>Thrown for user-level stego problems (bad input, wrong password, unsupported image).</summary>
public sealed class StegoException : Exception
{
    /// <summary>
    /// The message is meant for the user, so it should not carry key material or internal detail.
    /// </summary>
    public StegoException(string message) : base(message) { }
}
