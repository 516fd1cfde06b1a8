namespace Prisara.Core.Games;

/// <summary>The button bits, as the player's key map sets them.</summary>
public readonly partial record struct GameInput
{
    public const int Left = 1;
    public const int Right = 2;
    public const int Up = 4;
    public const int Down = 8;
    public const int A = 16;
    public const int B = 32;
    public const int Start = 64;
}
