/*
 * Starts the browser by copying command-line options into static App settings and the service
 * clients' base URLs, hooking crash logging, then handing control to Avalonia's desktop lifetime.
 * Everything is set before StartWithClassicDesktopLifetime runs, so the app starts with finished
 * settings; DataRoot comes first because both crash handlers write under it.
 */
using Avalonia;

namespace Prisara.Browser;

static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // A relative --data path is made absolute against the current directory.
        App.DataRoot = Path.GetFullPath(Arg(args, "--data") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrisaraBrowser"));
        App.ScreenshotPath = Arg(args, "--screenshot");
        App.ExitAfterScreenshot = App.ScreenshotPath != null;
        App.DemoMode = HasFlag(args, "--demo");
        // A missing --open leaves an empty string, while a missing --search stays null.
        App.StartUrl = Arg(args, "--open") ?? "";
        App.StartSearch = Arg(args, "--search");
        // Where the outside services answer, so they can point at stand-ins on this machine; each
        // keeps the address the code names unless one is given.
        Prisara.Core.Trust.CaPins.BaseUrl = Arg(args, "--ca-url") ?? Prisara.Core.Trust.CaPins.BaseUrl;
        Prisara.Core.Mail.MailClient.BaseUrl = Arg(args, "--mail-directory") ?? Prisara.Core.Mail.MailClient.BaseUrl;
        Prisara.Core.FreeChat.FreeChatClient.BaseUrl = Arg(args, "--chat-url") ?? Prisara.Core.FreeChat.FreeChatClient.BaseUrl;
        Prisara.Core.Games.GameRegistryClient.BaseUrl = Arg(args, "--games-registry") ?? Prisara.Core.Games.GameRegistryClient.BaseUrl;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) CrashLog.Write(App.DataRoot, "appdomain", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            CrashLog.Write(App.DataRoot, "task", e.Exception);
            e.SetObserved();
        };
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace();

    /// <summary>
    /// Takes either "--name value" or "--name=value", case-insensitively, and returns the first
    /// match; a trailing name with no value after it is passed over, so ["--open"] gives null.
    /// </summary>
    static string? Arg(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) return args[i + 1];
            if (args[i].StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return args[i][(name.Length + 1)..];
        }
        return null;
    }

    /// <summary>
    /// Only an exact token counts, so "--demo=1" does not set the flag.
    /// </summary>
    static bool HasFlag(string[] args, string name) => args.Any(arg => string.Equals(arg, name, StringComparison.OrdinalIgnoreCase));
}
