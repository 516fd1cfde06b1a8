namespace Prisara.Core.Games;

/// <summary>
/// Thrown when the pasted text is not a game card (or not a valid one, or oversized, or not in the
/// supported format).
/// </summary>
public sealed class GameCardException(string message) : Exception(message);
