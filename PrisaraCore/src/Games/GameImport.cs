using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace Prisara.Core.Games;

/// <summary>What running a candidate game module showed.</summary>
/// <param name="Picture">The last frame's pixels from the trial run; <c>null</c> when the check failed.</param>
public sealed record GameInspection(
    bool Ok,
    string? Error,
    long Bytes,
    string Sha256,
    double InitPercent,
    double FramePercent,
    long MemoryGrowth,
    IReadOnlyList<string> Warnings,
    byte[]? Picture)
{
    /// <summary>An inspection that failed for the given reason.</summary>
    public static GameInspection Failed(string reason, long bytes = 0)
        => new(false, reason, bytes, "", 0, 0, 0, Array.Empty<string>(), null);
}

/// <summary>
/// Putting a real game on the site: checking a module, sizing it, and writing it
/// where the scanner will find it.
/// </summary>
public static class GameImport
{
    private const string Probe = "none*5,start*3,none*5,up*20,right*10,a*4,down*10,left*8,b*4,up*20";

    /// <summary>Checks a module the same way the server would, without changing our data.</summary>
    public static GameInspection Inspect(byte[] wasm, GameLimits? limits = null)
    {
        limits ??= GameLimits.Unclaimed;
        if (wasm.Length == 0) return GameInspection.Failed("That file is empty.");
        // The fixed 2 MB cap applies before the per-limits cap, so even a generous GameLimits
        // cannot admit a larger module.
        if (wasm.Length > GameCard.MaxGameBytes)
            return GameInspection.Failed($"That file is {wasm.Length / 1024:N0} KB; a game can be at most {GameCard.MaxGameBytes / 1024:N0} KB.", wasm.Length);
        if (wasm.Length > limits.MaxModuleBytes)
            return GameInspection.Failed($"That file is {wasm.Length / 1024:N0} KB; the limit for a game here is {limits.MaxModuleBytes / 1024:N0} KB.", wasm.Length);

        var sha = Convert.ToHexString(SHA256.HashData(wasm)).ToLowerInvariant();
        GameCheckReport report;
        try
        {
            // The trial runs the fixed Probe script once with the same limits, so its figures are
            // comparable between uploads.
            report = GameCheck.Run(wasm, limits, 1, GameCheck.ParseScript(Probe));
        }
        catch (GameRejectedException ex)
        {
            return GameInspection.Failed(Plain(ex.Message), wasm.Length);
        }

        if (report.Halted)
            return GameInspection.Failed("The game stopped when it was run: " + Plain(report.HaltReason ?? "it ended"), wasm.Length);

        // Percentages of the budget; for example 7,200 fuel against a 9,000 budget gives 80, which
        // only draws the milder warning because the check is strictly above 80.
        var frame = 100.0 * report.MaxFrameFuel / report.FrameBudget;
        var init = 100.0 * report.InitFuel / report.InitBudget;
        var warnings = new List<string>();
        if (frame > 80) warnings.Add($"A frame uses {frame:0}% of the budget. A busier moment could stop the game; try to keep it under 70%.");
        else if (frame > 70) warnings.Add($"A frame uses {frame:0}% of the budget, which is close to the limit.");
        if (init > 50) warnings.Add($"Starting up uses {init:0}% of the start-up budget.");
        // Any growth at all warns, since per-frame allocation eventually exhausts memory over a
        // long session.
        if (report.MemoryGrowth > 0)
            warnings.Add("The game keeps allocating memory while it runs. Over a long session it will run out and stop; build everything in init() instead.");

        return new GameInspection(true, null, wasm.Length, sha, init, frame, report.MemoryGrowth, warnings, report.LastFrameRgba);
    }

    /// <summary>
    /// Caps rejection text at 240 characters plus an ellipsis, so a long message from the module
    /// stays readable.
    /// </summary>
    private static string Plain(string message)
        => message.Length <= 240 ? message : message[..240] + "…";

    /// <summary>A sensible id from a title: "Tits &amp; Fits" becomes "tits-fits".</summary>
    public static string SuggestId(string title)
    {
        var sb = new StringBuilder();
        foreach (var ch in title.Trim().ToLowerInvariant())
        {
            // Only ASCII letters and digits survive; every other run of characters collapses to a
            // single hyphen, and leading hyphens never start.
            if (ch is >= 'a' and <= 'z' || ch is >= '0' and <= '9') sb.Append(ch);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var id = sb.ToString().Trim('-');
        // Trimming after the cut stops a 40-character slice from ending in a hyphen.
        if (id.Length > 40) id = id[..40].TrimEnd('-');
        // A title with no usable characters, such as all punctuation, still yields a valid id.
        return id.Length == 0 ? "game" : id;
    }

    /// <summary>
    /// Installs a game into the library. The module is written through a rename so
    /// we never leave a half-written <c>game.wasm</c> behind.
    /// </summary>
    public static GameEntry Add(string gamesRoot, string id, byte[] wasm, string title, string tagline, string author, string accent)
    {
        // Inspects with the default unclaimed limits, whatever limits the caller may have used
        // earlier.
        var inspection = Inspect(wasm);
        if (!inspection.Ok) throw new GameRejectedException(inspection.Error ?? "The game cannot run.");
        // Text is checked before anything touches the disk, so a bad card leaves the folder
        // unchanged.
        CheckText(id, title, tagline, author, accent);
        var dir = Path.Combine(gamesRoot, id);
        Directory.CreateDirectory(dir);
        var tmp = Path.Combine(dir, "game.wasm.part");
        File.WriteAllBytes(tmp, wasm);
        // Writing to a side file and then renaming means readers see either the old module or the
        // complete new one.
        File.Move(tmp, Path.Combine(dir, "game.wasm"), overwrite: true);

        // An existing manifest keeps anything we do not understand.
        var manifestPath = Path.Combine(dir, "game.json");
        // A manifest that parses but is not an object is replaced, not merged.
        var node = File.Exists(manifestPath)
            ? JsonNode.Parse(File.ReadAllText(manifestPath)) as JsonObject ?? new JsonObject()
            : new JsonObject();
        node["title"] = title;
        node["tagline"] = tagline;
        node["author"] = author;
        node["accent"] = accent.ToLowerInvariant();
        // Keeps an existing order; new games default to 150.
        if (node["order"] is null) node["order"] = 150;
        File.WriteAllText(manifestPath, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        // Returns the entry as the scanner sees it, so the result matches what the library will
        // list.
        return GameLibrary.Scan(gamesRoot).First(g => g.Id == id);
    }

    /// <summary>The rules for a game's id, title, tagline, author and colour.</summary>
    public static void CheckText(string id, string title, string tagline, string author, string accent)
    {
        // The id becomes a folder name, which is why it is limited to lowercase letters, digits
        // and hyphens and cannot start with a hyphen.
        if (id.Length is < 1 or > 40 || !id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-') || id[0] == '-')
            throw new GameCardException("The game's id must be 1-40 lowercase letters, digits or hyphens.");
        if (title.Trim().Length is < 1 or > 40) throw new GameCardException("Give the game a title of 1-40 characters.");
        if (tagline.Length > 90) throw new GameCardException("The tagline can be at most 90 characters.");
        if (author.Trim().Length is < 1 or > 24) throw new GameCardException("Put an author name of 1-24 characters (it is shown on the card).");
        // Accepts exactly #rrggbb in either case; Add stores it lowercased.
        if (!(accent.Length == 7 && accent[0] == '#' && accent[1..].All(Uri.IsHexDigit))) throw new GameCardException("Pick a colour.");
        foreach (var s in new[] { title, tagline, author })
            if (s.Any(char.IsControl)) throw new GameCardException("Titles and names cannot contain control characters.");
    }
}
