using Prisara.Core.Crypto;
using Prisara.Core.Util;

namespace Prisara.Core.Session;

/// <summary>Profiles are the browser's unit of identity: one data folder, keystore, and signing key each.</summary>
public static class ProfileCatalog
{
    /// <summary>Profile ids with a keystore on disk — the switcher's list.</summary>
    public static IReadOnlyList<string> List(string dataRoot)
    {
        // The root is made absolute only for this listing; DataPaths still receives dataRoot as
        // the caller gave it.
        var root = Path.Combine(Path.GetFullPath(dataRoot), "profiles");
        if (!Directory.Exists(root))
        {
            return [];
        }
        var names = new List<string>();
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            var name = Path.GetFileName(dir);
            try
            {
                // DataPaths may throw ArgumentException for a directory name it rejects; such
                // folders are skipped rather than failing the whole list.
                if (Keystore.Exists(new DataPaths(dataRoot, name)))
                {
                    names.Add(name);
                }
            }
            catch (ArgumentException)
            {
                // Leftover directory with an unusable name — not a profile.
            }
        }
        // The order ignores case, so "Work" and "work" sort together and the switcher list is
        // stable across file systems.
        return names.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Validate a new profile name and produce its canonical id: lowercase letters,
    /// numbers, and hyphens. Spaces and underscores are friendly input and become hyphens.</summary>
    public static string CreateId(string displayName)
    {
        var name = (displayName ?? "").Trim();
        // Validation runs on the trimmed input, so a 32-character name passes even if surrounding
        // spaces made the raw string longer.
        if (name.Length is < 1 or > 32 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not (' ' or '-' or '_')))
        {
            throw new ArgumentException("Profile name must be 1–32 letters or numbers; spaces, hyphens, and underscores are allowed.", nameof(displayName));
        }
        // Runs of separators collapse to one hyphen and leading or trailing ones vanish: "My__Work
        // Box" becomes "my-work-box".
        var id = string.Join('-', name.Split([' ', '_', '-'], StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        // A name made only of separators, such as "- _", passes the first check but yields an
        // empty id here.
        if (id.Length is < 1 or > 32)
        {
            throw new ArgumentException("Profile name must produce an id of at most 32 characters.", nameof(displayName));
        }
        return id;
    }

    /// <summary>The friendly label for a profile id — the id with word separators read as spaces.</summary>
    public static string DisplayName(string profileId) => profileId.Replace('-', ' ');
}
