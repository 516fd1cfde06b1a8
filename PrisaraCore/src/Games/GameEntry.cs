namespace Prisara.Core.Games;

/// <summary>One game in the library, as found by scanning its folder.</summary>
/// <param name="Accent">The game's colour, as <c>#rrggbb</c>.</param>
/// <param name="Bytes">The module's size.</param>
public sealed record GameEntry(
    string Id,
    string Title,
    string Tagline,
    string Author,
    string Accent,
    int Order,
    string? WasmPath,
    long Bytes,
    string Folder,
    string? Error,
    GameCard? Card = null);
