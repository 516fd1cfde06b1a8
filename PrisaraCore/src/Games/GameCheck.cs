/*
 * Turns a text script of key presses into timed input steps and runs a game against them to
 * measure it. `ParseScript` splits a comma-separated script such as "left+a*30,none@10:20:down"
 * into (input, frame count) pairs, skipping empty entries. `Run` then loads the module under the
 * given limits, restores an earlier save if there is one, and starts it with the seed. It plays
 * each step for its frame count, adding up per-frame fuel, and returns a report with fuel figures,
 * memory before and after, the final picture and the save bytes.
 */
using Prisara.Core.Util;

namespace Prisara.Core.Games;

public sealed record GameCheckReport(
    int ModuleBytes,
    int FramesRun,
    ulong InitFuel,
    ulong AverageFrameFuel,
    ulong MaxFrameFuel,
    ulong InitBudget,
    ulong FrameBudget,
    bool Halted,
    string HaltReason,
    byte[] LastFrameRgba,
    byte[] Save,
    long MemoryAfterInit = 0,
    long MemoryAtEnd = 0)
{
    /// <summary>
    /// With the defaults of zero both sides cancel out to 0; after init at 65536 bytes and at the
    /// end 131072 bytes, the growth is 65536.
    /// </summary>
    public long MemoryGrowth => MemoryAtEnd - MemoryAfterInit;
}

public static class GameCheck
{
    /// <summary>Key names accepted in <c>--script</c>: bits, then bits joined with "+".</summary>
    public static List<(GameInput Input, int Frames)> ParseScript(string script)
    {
        var steps = new List<(GameInput, int)>();
        foreach (var raw in script.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The last '*' splits off the repeat count, so "left+a*30" becomes spec "left+a" held
            // for 30 frames; without a '*' the step lasts one frame, and a count outside 1 to
            // 100000 throws.
            var star = raw.LastIndexOf('*');
            int frames = 1;
            var spec = raw;
            if (star >= 0)
            {
                if (!int.TryParse(raw[(star + 1)..], out frames) || frames is < 1 or > 100_000)
                    throw new FormatException($"Bad frame count in \"{raw}\".");
                spec = raw[..star];
            }

            int x = 0, y = 0;
            bool pressed = false;
            // The pointer part comes after the keys and before the count, so "a@10:20:down*5"
            // gives x 10, y 20 and pressed; any third part other than "down" leaves it unpressed.
            var at = spec.IndexOf('@');
            if (at >= 0)
            {
                var parts = spec[(at + 1)..].Split(':');
                if (parts.Length is < 2 or > 3 ||
                    !int.TryParse(parts[0], out x) || !int.TryParse(parts[1], out y))
                    throw new FormatException($"Bad pointer in \"{raw}\"; use @x:y or @x:y:down.");
                pressed = parts.Length == 3 && parts[2].Equals("down", StringComparison.OrdinalIgnoreCase);
                spec = spec[..at];
            }

            int buttons = 0;
            // Keys are OR'd into one bit set, and "none" adds nothing, so "@5:5" alone yields a
            // pointer-only step with no buttons.
            foreach (var key in spec.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                buttons |= key.ToLowerInvariant() switch
                {
                    "none" => 0,
                    "left" => GameInput.Left,
                    "right" => GameInput.Right,
                    "up" => GameInput.Up,
                    "down" => GameInput.Down,
                    "a" => GameInput.A,
                    "b" => GameInput.B,
                    "start" => GameInput.Start,
                    _ => throw new FormatException($"Unknown key \"{key}\" in \"{raw}\"."),
                };
            }

            steps.Add((new GameInput(buttons, x, y, pressed), frames));
        }
        return steps;
    }

    /// <summary>
    /// Boots the game under the limits it will meet in the grandstand, presses through
    /// the script, and reports fuel and the final picture.
    /// </summary>
    public static GameCheckReport Run(
        byte[] wasm,
        GameLimits limits,
        int seed,
        IReadOnlyList<(GameInput Input, int Frames)> script,
        byte[]? previousSave = null)
    {
        using var game = WasmGame.Load(wasm, limits);
        // The save is restored before `Start` so that init already runs with it; an empty array
        // counts as no save.
        if (previousSave is { Length: > 0 }) game.RestoreSave(previousSave);
        game.Start(seed);
        var afterInit = game.MemoryBytes;

        ulong total = 0, max = 0;
        int frames = 0;
        var picture = new byte[WasmGame.FrameBytes];
        foreach (var step in script)
        {
            // Once the game halts, this step and every later step stop running frames, so `frames`
            // counts only the frames actually run.
            for (var i = 0; i < step.Frames && !game.Halted; i++)
            {
                game.Frame(33, step.Input);
                frames++;
                total += game.LastFrameFuel;
                max = Math.Max(max, game.LastFrameFuel);
            }
        }
        game.CopyFrame(picture);

        // The average uses integer division, so 1000 fuel over 3 frames reports 333, and with zero
        // frames it reports 0 instead of dividing by zero.
        return new GameCheckReport(
            wasm.Length, frames,
            game.LastInitFuel, frames == 0 ? 0 : total / (ulong)frames, max,
            limits.InitFuel, limits.FrameFuel,
            game.Halted, game.HaltReason, picture, game.ReadSave(),
            afterInit, game.MemoryBytes);
    }
}
