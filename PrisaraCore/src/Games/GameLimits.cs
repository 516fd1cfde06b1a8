namespace Prisara.Core.Games;

/// <summary>The limits a game actually runs under. Two sets: one for unclaimed games and a
/// larger one for claimed games.</summary>
public sealed record GameLimits(
    int MaxModuleBytes = 1024 * 1024,
    long MaxMemoryBytes = 16 * 1024 * 1024,
    ulong InitFuel = 200_000_000,
    ulong FrameFuel = 20_000_000,
    int MaxSaveBytes = 4096,
    int MaxStackBytes = 512 * 1024)
{
    /// <summary>
    /// Unclaimed games get half the default module, memory and fuel budgets.
    /// </summary>
    public static GameLimits Unclaimed { get; } = new(
        MaxModuleBytes: 512 * 1024, MaxMemoryBytes: 8 * 1024 * 1024,
        InitFuel: 100_000_000, FrameFuel: 10_000_000, MaxSaveBytes: 4096);
    /// <summary>
    /// Claimed games get twice the defaults: 2 MiB module, 32 MiB memory, 400,000,000 init fuel.
    /// </summary>
    public static GameLimits Claimed { get; } = new(
        MaxModuleBytes: 2 * 1024 * 1024, MaxMemoryBytes: 32 * 1024 * 1024,
        InitFuel: 400_000_000, FrameFuel: 40_000_000, MaxSaveBytes: 4096);
}
