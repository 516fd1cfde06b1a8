using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Prisara.Browser;

[assembly: AvaloniaTestApplication(typeof(Prisara.Tests.UiApp))]

namespace Prisara.Tests;

public static class UiApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>Drives the real window the way a person does: find what is on screen, type, click.</summary>
static class Ui
{
    public static BrowserWindow Open(string dataRoot, string startUrl = "")
    {
        var window = new BrowserWindow(dataRoot, startUrl);
        window.Show();
        // Runs queued dispatcher work so the window's state is settled before the first lookup.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Only effectively visible controls count, so a hidden control with the same text or watermark
    /// never matches; First throws when nothing on screen does.
    /// </summary>
    static IEnumerable<T> Shown<T>(Window window) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);

    public static Button Button(this Window window, string text) =>
        Shown<Button>(window).First(b => b.Content as string == text);

    public static void Click(this Window window, string text)
    {
        window.Button(text).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    public static TextBox Box(this Window window, string watermark) =>
        Shown<TextBox>(window).First(b => b.Watermark == watermark);

    public static void Type(this Window window, string watermark, string text)
    {
        window.Box(watermark).Text = text;
        Dispatcher.UIThread.RunJobs();
    }

    public static void Enter(this Window window, string watermark)
    {
        window.Box(watermark).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Dispatcher.UIThread.RunJobs();
    }

    public static IEnumerable<string> Texts(this Window window) =>
        Shown<TextBlock>(window).Select(t => t.Text ?? "").Where(t => t.Length > 0);

    public static bool Shows(this Window window, string text) => window.Texts().Any(t => t.Contains(text, StringComparison.Ordinal));

    /// <summary>Pumps the UI thread until <paramref name="text"/> shows, for work that awaits I/O.</summary>
    public static bool WaitFor(this Window window, string text, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // Pumps jobs only after a sleep, so work finished off the UI thread gets its continuation
        // run; returns false at the deadline instead of throwing, leaving the assert to the
        // caller.
        while (!window.Shows(text))
        {
            if (DateTime.UtcNow > until) return false;
            Thread.Sleep(20);
            Dispatcher.UIThread.RunJobs();
        }
        return true;
    }

    public static void Press(this Window window, Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Raised on the window itself, so window-level key handlers see it whatever has focus.
        window.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers });
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Creates a profile on the first-run gate and signs in to it.</summary>
    public static void CreateProfileAndSignIn(this Window window, string name, string key)
    {
        window.Type("new profile name", name);
        window.Type("user key", key);
        window.Type("confirm user key (8+ characters)", key);
        window.Click("CREATE PROFILE");
        // The key is typed again after creation so sign-in does not rely on the box keeping its
        // earlier text.
        window.Type("user key", key);
        window.Click("SIGN IN");
    }
}
