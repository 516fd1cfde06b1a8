/*
 * Holds the browser window's startup, background refresh and small UI helpers. Bootstrap either
 * leaves a real profile locked or prepares a demo profile by publishing local site fixtures and an
 * ad page. StartTimers then drives registry news, RSS refresh, the clock and the home ad on the UI
 * thread. RSS work checks _session.IsUnlocked and _profileEpoch after each await so results never
 * land in a profile that was locked or switched meanwhile. The rest covers keyboard shortcuts,
 * screenshot capture, control factories, the sandboxed game player's lifecycle and teardown in
 * OnClosed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Prisara.Core.Crypto;
using Prisara.Core.Markup;
using Prisara.Core.Registry;
using Prisara.Core.Session;
using Prisara.Core.Util;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    /// <summary>
    /// Adds a user-entered feed: fetches it, records the URL as a source if new, merges the cards
    /// into _rssNews and rebuilds _siteNews. Any failure, including HTTP errors from the fetch,
    /// ends up as the status message rather than propagating.
    /// </summary>
    async Task AddRssSourceAsync(string url, Uri uri)
    {
        try
        {
            _newsStatus.Text = $"fetching {uri.Host}…";
            // Captured before the await so the check after the fetch can tell whether the profile
            // changed while the request ran.
            var profileEpoch = _profileEpoch;
            var fetched = await FetchFeedAsync(url, uri);
            // A lock or profile switch during the fetch leaves the feed out of the profile now open.
            if (!_session.IsUnlocked || profileEpoch != _profileEpoch) return;
            // The source list is deduplicated by URL ignoring case, but the fetched cards are
            // merged either way, so re-adding a known feed still refreshes its stories.
            if (!_sources.Any(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase)))
            {
                _sources.Add(new FeedSource { Url = url, Name = uri.Host });
                SaveSources();
            }
            var merged = Prisara.Core.News.NewsFeed.Merge(_rssNews, fetched);
            _rssNews.Clear();
            _rssNews.AddRange(merged);
            _rssUrl.Text = "";
            _newsStatus.Text = $"added {uri.Host} · {fetched.Count} card(s) · RSS is opt-in and IP-visible";
            // _siteNews is rebuilt from scratch as registry items merged with every RSS card, so
            // it never keeps cards from an earlier merge.
            _siteNews.Clear();
            _siteNews.AddRange(Prisara.Core.News.NewsFeed.Merge(Prisara.Core.News.NewsFeed.FromRegistry(Prisara.Core.Registry.LocalRegistry.LoadOrEmpty(_session.Paths)), _rssNews));
            RefreshNewsView(true);
        }
        catch (Exception ex) { _newsStatus.Text = "feed failed · " + ex.Message; }
    }
    /// <summary>
    /// Fetches a feed over HTTP and parses it with the URI host as the source name.
    /// EnsureSuccessStatusCode throws on a non-success status, which the callers catch.
    /// </summary>
    async Task<List<Prisara.Core.News.NewsItem>> FetchFeedAsync(string url, Uri uri)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.UserAgent.ParseAdd("PrisaraBrowser/0.1 news-reader");
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // ContentLength is null when the server sends no length; the client's 2 MB buffer limit
        // then stops the read.
        if (response.Content.Headers.ContentLength > 2 * 1024 * 1024) throw new FormatException("Feed is larger than 2 MB.");
        return Prisara.Core.News.NewsFeed.ParseRss(await response.Content.ReadAsStringAsync(), uri.Host);
    }
    /// <summary>
    /// Resolves a saved source: a non-blank FilePath takes precedence over Url, and only absolute
    /// http or https URLs are fetched.
    /// </summary>
    async Task<List<Prisara.Core.News.NewsItem>> FetchFeedAsync(FeedSource source)
    {
        if (!string.IsNullOrWhiteSpace(source.FilePath))
        {
            var file = new FileInfo(source.FilePath);
            if (!file.Exists) throw new FileNotFoundException("RSS file is unavailable.");
            // Local files are capped by their length on disk before the whole file is read into
            // memory.
            if (file.Length > 2_000_000) throw new FormatException("The feed is larger than 2 MB.");
            return Prisara.Core.News.NewsFeed.ParseRss(await File.ReadAllTextAsync(file.FullName), source.Name);
        }
        if (!Uri.TryCreate(source.Url, UriKind.Absolute, out var uri) || (uri.Scheme is not "https" and not "http")) throw new FormatException("RSS source URL is invalid.");
        return await FetchFeedAsync(source.Url, uri);
    }
    /// <summary>
    /// Refreshes every saved source in turn; runs from the five-minute timer and once at startup.
    /// _rssBusy stops a second run from starting while one is still awaiting fetches.
    /// </summary>
    async void RefreshRssSources()
    {
        if (!_session.IsUnlocked || _rssBusy || _sources.Count == 0) return;
        var profileEpoch = _profileEpoch;
        _rssBusy = true;
        _newsStatus.Text = "refreshing RSS sources";
        // A snapshot, so sources added while fetches are awaited don't change the loop.
        var sources = _sources.ToArray();
        try
        {
            var fetched = new List<Prisara.Core.News.NewsItem>();
            int ok = 0, failed = 0;
            foreach (var source in sources)
            {
                // Rechecked before each source, because each fetch awaits and the session can lock
                // or switch profiles in between.
                if (!_session.IsUnlocked || profileEpoch != _profileEpoch) return;
                // A failing source only raises the failed count; the other sources still load.
                try { fetched.AddRange(await FetchFeedAsync(source)); ok++; } catch (Exception) { failed++; }
            }
            if (!_session.IsUnlocked || profileEpoch != _profileEpoch) return;
            if (fetched.Count > 0)
            {
                var merged = Prisara.Core.News.NewsFeed.Merge(_rssNews, fetched);
                _rssNews.Clear();
                _rssNews.AddRange(merged);
                _siteNews.Clear();
                _siteNews.AddRange(Prisara.Core.News.NewsFeed.Merge(Prisara.Core.News.NewsFeed.FromRegistry(Prisara.Core.Registry.LocalRegistry.LoadOrEmpty(_session.Paths)), _rssNews));
                RefreshNewsView(true);
            }
            // Example: 3 sources, 2 fetched and 1 throwing gives "2/3 RSS source(s) refreshed · 1
            // unavailable". " · no new stories" appears only when nothing was fetched and nothing
            // failed.
            _newsStatus.Text = $"{ok}/{sources.Length} RSS source(s) refreshed" + (failed > 0 ? $" · {failed} unavailable" : "") + (fetched.Count == 0 && failed == 0 ? " · no new stories" : "");
        }
        finally { _rssBusy = false; }
    }
    /// <summary>
    /// Without demo mode, this only shows the locked state and a hint that depends on whether a
    /// profile exists.
    /// </summary>
    void Bootstrap()
    {
        if (!_demoMode)
        {
            SetSessionLocked();
            SetStatus(_session.HasProfile
                ? "local profile found · sign in to unlock"
                : "first run · create a local profile to continue");
            return;
        }
        try
        {
            // Demo mode signs in with the fixed DemoPin, creating the profile on first run.
            if (!_session.HasProfile) _session.CreateProfile(DemoPin);
            var paths = _session.Paths;
            var registry = LocalRegistry.LoadOrEmpty(paths);
            // A demo host counts as missing when it doesn't resolve in the registry or its record
            // has a blank content hash; only those are republished.
            var missing = DemoHosts.Where(h => LocalRegistry.Resolve(registry, h) is not { } record || string.IsNullOrWhiteSpace(record.ContentHash)).ToArray();
            if (missing.Length > 0) PublishFixtures(paths, missing);
            _session.Unlock(DemoPin);
            EnsureAdDemo(paths);
            // Without a screenshot to take, the demo profile is locked again so the user signs in.
            // With a screenshot it stays unlocked so the capture shows content.
            if (_screenshotPath is null)
            {
                _session.Lock();
                SetSessionLocked();
                SetStatus("demo profile ready · sign in with demo key 1234");
            }
            else
            {
                SetPill(_sessionPill, "UNLOCKED · PFS", Green, "#102118");
                SetStatus("demo ready · screen 1 browser · screen 2 news");
            }
        }
        catch (Exception ex)
        {
            SetSessionLocked();
            SetStatus("startup note · " + ex.Message);
        }
    }
    /// <summary>
    /// Publishes the ad demo site once; the early return makes later launches a no-op. Errors go to
    /// the status bar so Bootstrap carries on.
    /// </summary>
    void EnsureAdDemo(DataPaths paths)
    {
        try
        {
            var registry = LocalRegistry.LoadOrEmpty(paths);
            if (LocalRegistry.Resolve(registry, "ad-lab.custom") is not null) return;
            // The loader is minted for this host and the "site.inline" slot, then its snippet is
            // appended to the page HTML below.
            var loader = _session.CreateNicklesPublisher("ad-lab.custom", "site.inline");
            _session.CreateSite(new() { Host = "ad-lab.custom", Headline = "NCKL ad lab", Author = "demo", Html = "<div>\r\n  <h2>NCKL publisher demo</h2>\r\n  <p>This page opted in by pasting a publisher loader into its inline HTML. The loader was minted for ad-lab.custom and site.inline.</p>\r\n  <p>The slot below is native: no script engine, no fetched creative, no impression beacon. Rotate by waiting for the next ten-minute bucket.</p>\r\n</div>\n" + Prisara.Core.Ads.Nickles.Snippet(loader), Tags = ["demo", "ads"] });
        }
        catch (Exception ex) { SetStatus("ad demo note · " + ex.Message); }
    }
    void SetSessionLocked() => SetPill(_sessionPill, "LOCKED", Amber, "#241f0d");
    /// <summary>
    /// Publishes the site folders under the repository's sites directory for the given hosts,
    /// signing with the key unlocked by DemoPin. Does nothing when no repository root is found.
    /// </summary>
    static void PublishFixtures(DataPaths paths, IEnumerable<string> hosts)
    {
        var root = FindRepoRoot();
        if (root is null) return;
        var key = Keystore.Unlock(paths, DemoPin);
        try
        {
            foreach (var host in hosts)
            {
                var fixture = Path.Combine(root, "sites", host);
                // Hosts without a site.kml in their fixture folder are skipped silently.
                if (File.Exists(Path.Combine(fixture, "site.kml")))
                    Prisara.Core.Documents.DocumentStore.Publish(paths, fixture, host, key);
            }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
    }
    static string? FindRepoRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the app directory until a folder contains Prisara.slnx; null when the
        // filesystem root is reached without finding it.
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "Prisara.slnx")))
            directory = directory.Parent;
        return directory?.FullName;
    }
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so every handler here updates controls directly. The
    /// timers are locals and aren't stopped in this file.
    /// </summary>
    void StartTimers()
    {
        var registryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        registryTimer.Tick += (_, _) => RefreshRegistryNews();
        registryTimer.Start();
        var rssTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        rssTimer.Tick += (_, _) => RefreshRssSources();
        rssTimer.Start();
        var clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Invariant culture keeps day and month names the same whatever the system locale.
        clockTimer.Tick += (_, _) => _clock.Text = DateTimeOffset.Now.ToString("HH:mm:ss · ddd d MMM", System.Globalization.CultureInfo.InvariantCulture);
        clockTimer.Start();
        var homeAdTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        homeAdTimer.Tick += (_, _) =>
        {
            // Unix seconds divided by 600 give a ten-minute bucket: for example, second 1,799 is
            // bucket 2 and second 1,800 is bucket 3.
            var bucket = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 600;
            // True only when the active tab shows no page, game or built-in screen; a null Active
            // fails the pattern and counts as not home.
            var home = Active is { Page: null, Game: null, BuiltIn: null };
            if (bucket != _homeAdBucket && home)
            {
                _homeAdOverlay.Children.Clear();
                _homeAdOverlay.Children.Add(BuildHomeAd());
            }
        };
        homeAdTimer.Start();
        // Posting an initial refresh means saved feeds load at startup instead of after the first
        // five-minute tick.
        if (_sources.Count > 0)
            Dispatcher.UIThread.Post(RefreshRssSources);
    }
    /// <summary>
    /// Fires once, 2.5 s after startup, when a screenshot path was given.
    /// </summary>
    void ScheduleScreenshot()
    {
        if (_screenshotPath is null) return;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        timer.Tick += (_, _) =>
        {
            // Stopped first so the tick can't repeat while saving runs.
            timer.Stop();
            try { SaveScreenshot(); }
            finally { if (_exitAfterScreenshot) Close(); }
        };
        timer.Start();
    }
    void SaveScreenshot()
    {
        // A relative path is resolved against the current directory; the parent folder is created
        // if needed and an existing file is overwritten.
        var path = Path.GetFullPath(_screenshotPath!);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Rounded up and clamped to at least one pixel: a width of 1279.4 becomes 1280, and 0
        // becomes 1. At 96 DPI one pixel matches one layout unit.
        var width = Math.Max(1, (int)Math.Ceiling(Bounds.Width));
        var height = Math.Max(1, (int)Math.Ceiling(Bounds.Height));
        using var bitmap = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
        bitmap.Render(this);
        using var stream = File.Create(path);
        bitmap.Save(stream);
        SetStatus("screenshot saved · " + path);
    }
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // While the lock overlay shows, every shortcut is ignored; Escape only returns focus to
        // the PIN box.
        if (_lockOverlay.IsVisible)
        {
            if (e.Key == Key.Escape) { _pinBox.Focus(); e.Handled = true; }
            return;
        }
        // && binds tighter than ||, so this means Ctrl+L or Alt+D.
        if (ctrl && e.Key == Key.L || alt && e.Key == Key.D) { _address.Focus(); _address.SelectAll(); e.Handled = true; return; }
        // The Ctrl+Shift+T and Ctrl+Shift+K checks come before their Ctrl-only forms, which don't
        // test Shift and would otherwise catch them.
        if (ctrl && shift && e.Key == Key.T) { ReopenLastClosedTab(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.T) { NewTab(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.W) { CloseTab(_active); e.Handled = true; return; }
        if (ctrl && shift && e.Key == Key.K) { LockSession(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.K) { ToggleSearch(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.Tab) { SelectRelativeTab(shift ? -1 : 1); e.Handled = true; return; }
        if (ctrl && e.Key == Key.D9) { SelectTab(9); e.Handled = true; return; }
        // Digit keys are consecutive in Key, so subtracting D0 gives the number: Ctrl+3 selects
        // tab 3. Ctrl+9 is handled separately above.
        if (ctrl && e.Key >= Key.D1 && e.Key <= Key.D8) { SelectTab((int)e.Key - (int)Key.D0); e.Handled = true; return; }
        if (e.Key == Key.F6) { CycleKeyboardFocus(); e.Handled = true; return; }
        if (ctrl && e.Key == Key.R || e.Key == Key.F5) { Reload(); e.Handled = true; return; }
        if (alt && e.Key == Key.Left) { Back(); e.Handled = true; return; }
        if (alt && e.Key == Key.Right) { Forward(); e.Handled = true; return; }
        // Escape hides the search and confirm overlays and is marked handled even when neither was
        // open.
        if (e.Key == Key.Escape) { _searchOverlay.IsVisible = false; _confirmOverlay.IsVisible = false; e.Handled = true; }
    }
    /// <summary>
    /// Color.Parse throws on text it can't parse as a colour.
    /// </summary>
    static SolidColorBrush C(string hex) => new(Color.Parse(hex));
    static TextBlock T(string text, double size, string color, bool mono = false, bool bold = false) => new()
    { Text = text, FontSize = size, Foreground = C(color), FontFamily = mono ? Mono : Sans, FontWeight = bold ? FontWeight.Bold : FontWeight.Normal };
    static Border Pill(string text, string color, string background) => new()
    { Background = C(background), BorderBrush = C(color), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 2), Child = T(text, 8.5, color, bold: true) };
    /// <summary>
    /// Recolours an existing pill and replaces its text with a new TextBlock, so the pill keeps its
    /// place in the layout.
    /// </summary>
    static void SetPill(Border pill, string text, string color, string background)
    { pill.Background = C(background); pill.BorderBrush = C(color); pill.Child = T(text, 8.5, color, bold: true); }
    static Border Box(string text, string color, string background, bool mono = false) => new()
    { Background = C(background), BorderBrush = C(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(12, 9), Child = new TextBlock { Text = text, FontFamily = mono ? Mono : Sans, FontSize = 11.5, Foreground = C(color), TextWrapping = TextWrapping.Wrap } };
    /// <summary>
    /// primary implies accent; both select the same blue styling.
    /// </summary>
    static Button Btn(string text, Action action, bool accent = false, bool primary = false)
    {
        accent |= primary;
        var button = new Button { Content = text, FontSize = 10, FontFamily = Mono, Background = C(accent ? "#132b44" : "#151f2b"), Foreground = C(accent ? "#9ecbff" : Text), BorderBrush = C(accent ? "#2f6b9a" : "#2a3a4c"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(9, 3), VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
        button.Click += (_, _) => action();
        return button;
    }
    static Button FlatButton(string text, Action action)
    {
        var button = new Button { Content = text, FontSize = 15, Background = Brushes.Transparent, Foreground = C(Muted), BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
        button.Click += (_, _) => action();
        return button;
    }
    static void StyleInput(TextBox box, string watermark)
    {
        box.Watermark = watermark;
        box.Background = C("#0a1119");
        box.Foreground = C(Text);
        box.BorderBrush = C("#26374a");
        box.BorderThickness = new Thickness(1);
        box.CornerRadius = new CornerRadius(6);
        box.Padding = new Thickness(8, 4);
    }
    static void StyleModeButton(Button button, bool active)
    {
        button.Background = C(active ? "#16324c" : Panel);
        button.Foreground = C(active ? "#9ecbff" : Muted);
        button.BorderBrush = C(active ? "#2f6b9a" : Line);
    }
    void SetStatus(string text) => _statusText.Text = text;
    /// <summary>
    /// Formats a Unix time in local time: "HH:mm" for today, "d MMM HH:mm" for other days, and a
    /// dash for zero or negative values.
    /// </summary>
    static string Stamp(long unix)
    {
        if (unix <= 0) return "—";
        var local = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime();
        return local.Date == DateTimeOffset.Now.Date ? local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : local.ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Null or empty gives a dash; longer than 20 characters keeps the first 20 plus an ellipsis,
    /// so a 25-character hash shows as 20 characters and "…".
    /// </summary>
    static string Short(string? value) => string.IsNullOrEmpty(value) ? "—" : value.Length > 20 ? value[..20] + "…" : value;
    /// <summary>
    /// Games and sharing stop and tab images are cleared before the HTTP client, mail and session
    /// are disposed. The session goes last because the game player was given a reference to it.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        StopAllGames(false);
        StopSharing();
        foreach (var tab in _tabs) ClearImages(tab);
        _http.Dispose();
        _mail?.Dispose();
        _session.Dispose();
        base.OnClosed(e);
    }
    /// <summary>
    /// When the running player belongs to this tab and block id, its live control is detached and
    /// reused, so a re-render keeps the game running. Otherwise a card with a PLAY button is built.
    /// A block without an id is named "game".
    /// </summary>
    Control BuildGame(BrowserTab tab, PageBlock block)
    {
        var name = block.Id ?? "game";
        if (_player is not null && _player.Matches(tab, name))
            return _player.Detach();

        var title = T($"{name} · GAME · {block.Text}", 10.5, Accent, bold: true);
        var note = T($"WebAssembly sandbox · {block.Bytes:N0} bytes · no network, files, clock or host calls · " +
                     "does not start until you press play", 9.5, Muted);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(new StackPanel { Spacing = 2, Children = { title, note } });
        var play = Btn("PLAY", () => StartGame(tab, block), accent: true);
        play.Height = 28;
        grid.Children.Add(play);
        Grid.SetColumn(play, 1);
        return new Border { Background = C("#101a24"), BorderBrush = C("#25415c"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(13), Child = grid };
    }
    /// <summary>
    /// Any running game is stopped first, so at most one player exists. A locked session shows the
    /// lock overlay instead of loading the game.
    /// </summary>
    void StartGame(BrowserTab tab, PageBlock block)
    {
        StopAllGames(false);
        if (!_session.IsUnlocked)
        {
            _lockOverlay.IsVisible = true;
            SetStatus("unlock the profile to play");
            return;
        }
        try
        {
            var host = tab.Page?.Site ?? "";
            var game = _session.LoadGame(block.Id);
            game.Start(Random.Shared.Next());
            _player = new GamePlayer(tab, block, host, game, _session, SetStatus);
            // Re-rendering makes BuildGame find the new player and show it in place of the play
            // card.
            RenderAll(false);
            // Focus is posted so it runs after the render has placed the control. The
            // null-conditional covers the player being stopped before the post runs.
            Dispatcher.UIThread.Post(() => _player?.Focus());
            SetStatus($"{block.Text} running · sandboxed WebAssembly");
        }
        catch (Exception ex) { SetStatus("game refused · " + ex.Message); }
    }
    /// <summary>
    /// rerender is false on close, where no redraw is needed.
    /// </summary>
    void StopAllGames(bool rerender = false)
    {
        if (_player is null) return;
        _player.Dispose();
        _player = null;
        if (rerender) RenderAll(false);
    }
    /// <summary>
    /// Rescans the default game roots under the profile root on every call; nothing is cached.
    /// </summary>
    List<Prisara.Core.Games.GameEntry> LibraryGames() =>
        Prisara.Core.Games.GameLibrary.Scan(Prisara.Core.Games.GameLibrary.DefaultRoots(_session.Paths.Root));
}
