namespace Prisara.Core.Util;

/// <summary>
/// Owner-only file modes for secrets (0600 files, 0700 folders) and overwrite-then-delete. On
/// Windows the profile folders already sit in the user's own area, so modes are left alone.
/// </summary>
public static class FileProtection
{
    private const UnixFileMode OwnerFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode OwnerDir = OwnerFile | UnixFileMode.UserExecute;

    public static void Restrict(string path)
    {
        if (!OperatingSystem.IsWindows() && File.Exists(path)) File.SetUnixFileMode(path, OwnerFile);
    }

    public static void RestrictTree(string dir)
    {
        if (OperatingSystem.IsWindows() || !Directory.Exists(dir)) return;
        File.SetUnixFileMode(dir, OwnerDir);
        foreach (var sub in Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories))
            File.SetUnixFileMode(sub, OwnerDir);
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            File.SetUnixFileMode(file, OwnerFile);
    }

    /// <summary>Overwrites the file with zeros, then deletes it; a missing file is a no-op.</summary>
    public static void Shred(string path)
    {
        if (!File.Exists(path)) return;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            var zeros = new byte[Math.Min(stream.Length, 64 * 1024)];
            for (long left = stream.Length; left > 0; left -= zeros.Length)
                stream.Write(zeros, 0, (int)Math.Min(left, zeros.Length));
            stream.Flush(flushToDisk: true);
        }
        File.Delete(path);
    }
}
