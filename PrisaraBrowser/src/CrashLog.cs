namespace Prisara.Browser;

/// <summary>
/// Appends unhandled errors, with their source and time, to <c>crash.log</c> under the data
/// folder. It never throws: it runs while the process may already be failing.
/// </summary>
static class CrashLog
{
    public static void Write(string dataRoot, string source, Exception ex)
    {
        try
        {
            Directory.CreateDirectory(dataRoot);
            File.AppendAllText(Path.Combine(dataRoot, "crash.log"), $"{DateTimeOffset.Now:O} [{source}] {ex}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}
