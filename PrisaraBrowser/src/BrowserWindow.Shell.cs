/*
 * Builds the window's fixed-size shell (header, browser and news panes, status bar) and runs
 * startup in the constructor. The constructor's order is: session and services, then overlays,
 * then the shell, then Bootstrap, news and timers, then the first tab and any start search, and
 * last the lock state and key handlers. Once the window opens, it is sized to the screen and the
 * lock box gets focus. The edit gate and PresentCertificate share tab.EditGate, the single
 * _ownerPassBox and _gateNote, which carries a failure message into the next gate render. Chat
 * clients reuse one saved signing key and keep server key pins up to date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using Prisara.Core.FreeChat;
using Prisara.Core.Games;
using Prisara.Core.Mail;
using Prisara.Core.News;
using Prisara.Core.Session;
using Prisara.Core.Storage;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    /// <summary>
    /// Builds the card shown when a tab's EditGate holds a claimed host; any _gateNote left by a
    /// failed certificate attempt shows in red under the buttons.
    /// </summary>
    Control BuildEditGate(BrowserTab tab)
    {
        var host = tab.EditGate;
        var card = new StackPanel { Spacing = 12, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(42, 40, 42, 60) };
        card.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7,
            Children = { Pill("jttp://" + host + "/edit", Accent, "#0b1b2c"), Pill("CLAIMED", Amber, "#241f0d") } });
        card.Children.Add(T("This site is owned", 26, Text, false, true));
        card.Children.Add(T("jttp://" + host + "/ has been claimed, so editing it needs the ownership " +
            "certificate the owner downloaded from the BTC shop. Choose that file to continue.", 12, Muted));
        card.Children.Add(T("If you sealed this name with an owner passphrase, enter it first:", 10.5, Muted));
        // The one passphrase box also sits in the claim overlay; a control has one parent at a time.
        (_ownerPassBox.Parent as Panel)?.Children.Remove(_ownerPassBox);
        card.Children.Add(_ownerPassBox);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        actions.Children.Add(Btn("CHOOSE OWNERSHIP CERTIFICATE…", () => PresentCertificate(tab), true));
        actions.Children.Add(Btn("CLAIM THIS SITE", () => OpenClaim(host)));
        // Clearing EditGate before navigating drops the gate, so the tab returns to the site's
        // root page.
        actions.Children.Add(Btn("CANCEL", () => { tab.EditGate = null; NavigateToActive("jttp://" + host + "/"); }));
        card.Children.Add(actions);
        if (_gateNote.Length > 0)
            card.Children.Add(T(_gateNote, 11, Red));
        card.Children.Add(T("The certificate is the shop's signed statement for this name. It is checked " +
            "against the shop key this device pinned, kept encrypted in your profile once accepted, and " +
            "stops working when the claim expires.", 9, Muted, true, false));
        return new Border { Child = card };
    }

    /// <summary>
    /// Only when the import succeeds and any required passphrase proves out is the gate cleared and
    /// the editor opened; each failure path re-renders with the gate still set.
    /// </summary>
    async Task PresentCertificate(BrowserTab tab)
    {
        // Import first, then check the passphrase against the imported record.
        var host = tab.EditGate;
        // A failed import leaves EditGate set, so the re-render shows the gate again for another
        // try.
        if (!await ImportCertificate(host, false))
        {
            RenderAll();
            return;
        }
        if (_session.NeedsOwnerPassphrase(host))
        {
            try
            {
                // A null box text is passed as an empty passphrase rather than null.
                _session.ProveOwner(host, _ownerPassBox.Text ?? "");
            }
            catch (Exception exc)
            {
                // The exception text is kept so the gate can show it; a later click imports again
                // and retries the passphrase.
                _gateNote = exc.Message + " The certificate is imported, but this name is locked to its " +
                            "owner's passphrase.";
                RenderAll();
                return;
            }
        }
        // The gate is cleared only after the checks pass, just before the editor opens for that
        // host.
        tab.EditGate = null;
        OpenStoryEditor(tab, host);
        SetStatus("certificate accepted · editing jttp://" + host + "/");
        AutoSealIfNeeded(host);
    }

    // Pinwheel chat

    byte[] MakeChatSigningKey()
    {
        // Each call makes and saves a new signing key; the caller's ??= keeps it to one per
        // profile, so it only runs when _chatSigningKey is still null.
        var fresh = FreeChatClient.NewSigningKey();
        SaveChatPrefs(fresh);
        return fresh;
    }

    /// <summary>
    /// Each call builds a client from the current pins and the profile's one signing key; the
    /// callback replaces the pin map with a case-insensitive copy and saves it.
    /// </summary>
    FreeChatClient NewChatClient() => FreeChatClient.ForProfile(_chatKeyPins,
        _chatSigningKey ??= MakeChatSigningKey(), pins =>
    {
        // The server's keys are pinned once learned.
        _chatKeyPins = pins.ToDictionary(keyValue => keyValue.Key, keyValue => keyValue.Value,
            StringComparer.OrdinalIgnoreCase);
        SaveChatPrefs();
    });

    // Request plumbing

    BrowserTab? Active => _active >= 0 && _active < _tabs.Count ? _tabs[_active] : null;

    public BrowserWindow(string dataRoot, string startUrl, string? screenshotPath = null,
        bool exitAfterScreenshot = false, bool demoMode = false)
    {
        _dataRoot = Path.GetFullPath(dataRoot);
        _screenshotPath = screenshotPath;
        _exitAfterScreenshot = exitAfterScreenshot;
        _demoMode = demoMode;
        Title = "Prisara Browser — screen 1";
        Width = DesignWidth;
        Height = DesignHeight;
        MinWidth = 800;
        MinHeight = 500;
        Background = C(Bg);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Demo mode skips stored profiles, so the "local" id is used; otherwise the first listed
        // profile is used, or "local" when the list is empty.
        IReadOnlyList<string> profiles = _demoMode ? Array.Empty<string>() : ProfileCatalog.List(_dataRoot);
        _selectedProfileId = profiles.FirstOrDefault() ?? "local";
        _session = new BrowserSession(_dataRoot, _selectedProfileId);
        _mail = new MailService(_session.Paths, null);
        _savedItems = new SavedItemsStore(_dataRoot, _session);
        _sessionPill = Pill("LOCKED", Amber, "#241f0d");
        _confirmOpen = Btn("OPEN", ConfirmPending, true);
        _streamButton = Btn("STREAM", () => SetNewsMode(false));
        _savedButton = Btn("SAVED", () => SetNewsMode(true));
        // Horizontal scrolling is disabled so page content is laid out to the available width.
        _contentScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        _pageHost.Focusable = true;
        _newsFeed.Focusable = true;
        _searchOverlay = BuildSearchOverlay();
        _confirmOverlay = BuildConfirmOverlay();
        _shieldOverlay = BuildShieldOverlay();
        _claimOverlay = BuildClaimOverlay();
        _gameOverlay = BuildGameOverlay();
        _lockOverlay = BuildLockOverlay();
        _chatOverlay = BuildChatOverlay();
        _mailOverlay = BuildMailOverlay();

        // The shell always lays out at design size; the DownOnly Viewbox shrinks it uniformly to
        // fit a smaller window but never enlarges it.
        var shell = BuildShell();
        shell.Width = DesignWidth;
        shell.Height = DesignHeight;
        Content = new Viewbox { Child = shell, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };

        Bootstrap();
        RefreshRegistryNews();
        StartTimers();

        // An empty start URL opens a blank tab. A "game:" prefix opens a blank tab and then looks
        // up the game by trimmed, lower-cased id, so "game: Chess " looks for "chess". Any other
        // value opens as an address.
        if (string.IsNullOrWhiteSpace(startUrl))
            NewTab();
        else if (startUrl.StartsWith("game:", StringComparison.OrdinalIgnoreCase))
        {
            NewTab();
            var wanted = startUrl[5..].Trim().ToLowerInvariant();
            var tab = Active;
            var entry = tab == null ? null : LibraryGames().FirstOrDefault(g => g.Id == wanted);
            if (tab != null && entry != null)
                OpenLibraryGame(tab, entry);
            else
                SetStatus("no game called \"" + wanted + "\" in the games folder");
        }
        else
            NewTab(startUrl);

        // The start search runs only when the active tab has neither a page nor a game loaded.
        if (!string.IsNullOrWhiteSpace(App.StartSearch))
        {
            var first = Active;
            if (first != null && first.Page == null && first.Game == null)
                RunHomeSearch(first, App.StartSearch);
        }

        // The lock overlay stays visible while the session is locked.
        _lockOverlay.IsVisible = !_session.IsUnlocked;
        RefreshProfileGate();
        KeyDown += OnKeyDown;
        // Focus navigation takes Tab before KeyDown handlers run, so Ctrl+Tab is passed on while the
        // event tunnels down; every other key still reaches OnKeyDown after the focused control.
        AddHandler(KeyDownEvent, (object? s, KeyEventArgs e) => { if (e.Key == Key.Tab && e.KeyModifiers.HasFlag(KeyModifiers.Control)) OnKeyDown(s, e); }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Sizing waits for Opened, because the window's screen is looked up here.
        Opened += (_, _) =>
        {
            FitToScreen();
            if (_lockOverlay.IsVisible)
            {
                if (_profileCreateMode)
                    _profileNameBox.Focus();
                else
                    _pinBox.Focus();
            }
            ScheduleScreenshot();
        };
    }

    /// <summary>
    /// Converts the working area from pixels to layout units, sizes the window to 96% of the width
    /// and 92% of the height within the minimum and design limits, and centres it. Example: a
    /// 1920×1040 area at scaling 2 gives 960×520 units. If the design size is larger, the width is
    /// 921.6 and the height is max(500, 478.4) = 500.
    /// </summary>
    void FitToScreen()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen == null)
            return;
        // A scaling of zero or less is treated as 1 so the divisions below stay valid.
        var scale = screen.Scaling <= 0 ? 1.0 : screen.Scaling;
        var area = screen.WorkingArea;
        var width = area.Width / scale;
        var height = area.Height / scale;
        if (width <= 0 || height <= 0)
            return;
        Width = Math.Min(DesignWidth, Math.Max(MinWidth, width * 0.96));
        Height = Math.Min(DesignHeight, Math.Max(MinHeight, height * 0.92));
        // Position is in pixels, so the size is multiplied back by scaling. Continuing the
        // example, X = (1920 − 1843.2) / 2 = 38. Math.Max keeps the window from starting left of
        // or above the area when it is larger.
        Position = new PixelPoint(area.X + Math.Max(0, (int)((area.Width - Width * scale) / 2)),
            area.Y + Math.Max(0, (int)((area.Height - Height * scale) / 2)));
    }

    Control BuildShell()
    {
        // The header row is 52 units and the status bar 26; the main area takes the rest.
        var shell = new Grid { RowDefinitions = new RowDefinitions("52,*,26") };
        var header = BuildHeader();
        shell.Children.Add(header);
        shell.Children.Add(BuildMain());
        // Children[1] is the main grid added on the line before.
        Grid.SetRow(shell.Children[1], 1);
        var status = BuildStatusBar();
        shell.Children.Add(status);
        Grid.SetRow(status, 2);
        return shell;
    }

    Control BuildHeader()
    {
        var brand = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(T("PRISARA", 20, Text, false, true));
        brand.Children.Add(T("SCREEN 1 · SEALED BROWSER · KML", 8.5, Muted, false, true));

        _titleText.Text = "starting…";
        _titleText.FontSize = 12.5;
        _titleText.Foreground = C(Muted);
        _titleText.VerticalAlignment = VerticalAlignment.Center;
        _titleText.Margin = new Thickness(18, 0);
        _titleText.MaxWidth = 640;

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        _clock.FontFamily = Mono;
        _clock.FontSize = 10.5;
        _clock.Foreground = C(Muted);
        _clock.VerticalAlignment = VerticalAlignment.Center;
        // The invariant culture keeps day and month names fixed, whatever the system locale.
        _clock.Text = DateTimeOffset.Now.ToString("HH:mm:ss · ddd d MMM", CultureInfo.InvariantCulture);

        var shield = Btn("SHIELD", OpenShield);
        shield.Height = 28;
        AutomationProperties.SetName(shield, "Registry trust and owner keys");
        var lockButton = Btn("LOCK", LockSession);
        lockButton.Height = 28;
        var chat = Btn("CHAT", OpenChat);
        chat.Height = 28;
        AutomationProperties.SetName(chat, "Pinwheel encrypted chat room");
        var mail = Btn("MAIL", OpenMail);
        mail.Height = 28;
        AutomationProperties.SetName(mail, "PrisaraMail direct sealed mail");

        right.Children.Add(_sessionPill);
        right.Children.Add(mail);
        right.Children.Add(chat);
        right.Children.Add(shield);
        right.Children.Add(lockButton);
        right.Children.Add(_clock);

        // The brand and the right-hand buttons size to their content, and the title takes the
        // middle space.
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(16, 0) };
        bar.Children.Add(brand);
        bar.Children.Add(_titleText);
        Grid.SetColumn(_titleText, 1);
        bar.Children.Add(right);
        Grid.SetColumn(right, 2);
        return new Border { Background = C(Panel), BorderBrush = C(Line), BorderThickness = new Thickness(0, 0, 0, 1),
            Child = bar };
    }

    Control BuildMain()
    {
        // The browser pane fills the space left beside a 1-unit divider and a fixed 400-unit news
        // pane.
        var main = new Grid { ColumnDefinitions = new ColumnDefinitions("*,1,400") };
        var browser = BuildBrowserPane();
        main.Children.Add(browser);
        var divider = new Border { Background = C(Line) };
        main.Children.Add(divider);
        Grid.SetColumn(divider, 1);
        var news = BuildNewsPane();
        main.Children.Add(news);
        Grid.SetColumn(news, 2);
        return main;
    }
}
