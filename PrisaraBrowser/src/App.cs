/*
 * Sets up an Avalonia app with the Fluent theme in dark mode. Once the framework is initialized,
 * it logs unhandled UI-thread exceptions and opens a BrowserWindow built from static startup
 * settings.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;

namespace Prisara.Browser;

public sealed class App : Application
{
    /// <summary>
    /// These static settings are read in OnFrameworkInitializationCompleted, so they must be
    /// assigned before the app starts.
    /// </summary>
    internal static string DataRoot { get; set; } = ".";
    internal static string StartUrl { get; set; } = "";
    internal static string? ScreenshotPath { get; set; }
    internal static bool ExitAfterScreenshot { get; set; }
    internal static bool DemoMode { get; set; }
    internal static string? StartSearch { get; set; }

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Last line of defence before the GTK/X11 main loop tears the
        // process down silently (see CrashLog).
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            CrashLog.Write(DataRoot, "ui", e.Exception);
            // Marking the exception handled keeps the dispatcher running once it has been logged.
            e.Handled = true;
        };

        // Only a classic desktop lifetime gets a main window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new BrowserWindow(DataRoot, StartUrl, ScreenshotPath, ExitAfterScreenshot, DemoMode);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
