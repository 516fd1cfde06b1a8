/*
 * Builds the browser's home-page parts: a collapsible NCKL ad bar, an arcade pane of library,
 * shared and built-in games, a tag search pane, and the ad-network page with its
 * overview/publisher switch. The ad bar's collapsed state is stored per profile through the
 * session's protect/open calls. Loading falls back to expanded and moves a plain-text legacy value
 * into the encrypted store only for the "local" profile. Search and collapse change tab or window
 * state first and then replace `_pageHost.Child` with a fresh `BuildPage` result. Search then
 * queues focus back to the newly built search box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Prisara.Core.Ads;
using Prisara.Core.Registry;
using System.Security.Cryptography;
using System.Text;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    /// <summary>
    /// Lays out a three-column grid: the badge (Auto), the wrapping headline and support copy (*),
    /// and a meta strip (Auto) with the bucket, a short signature prefix and the collapse button.
    /// </summary>
    private Control BuildHomeAdBar(NicklesSlot slot)
    {
        var creative = slot.Creative;
        var badge = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        badge.Children.Add(Pill("AD", "#0b0b0b", Amber));
        badge.Children.Add(T("NCKL", 8.5, Muted, mono: true));

        var copy = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var headline = T(creative.Headline, 13, Text, bold: true);
        headline.TextWrapping = TextWrapping.Wrap;
        copy.Children.Add(headline);
        var support = T(creative.Support, 9.5, Muted);
        support.TextWrapping = TextWrapping.Wrap;
        copy.Children.Add(support);

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        meta.Children.Add(T("bucket " + slot.Bucket, 7.5, Muted, mono: true));
        // Math.Min keeps the range slice in bounds, so a 5-character signature is shown whole and
        // a 40-character one is cut to its first 8.
        meta.Children.Add(T("publisher " + slot.Signature[..Math.Min(8, slot.Signature.Length)], 7.5, Muted, mono: true));
        // Collapsing goes through SetHomeAdCollapsed, which saves the choice and rebuilds the home
        // view.
        var x = Btn("×", () => SetHomeAdCollapsed(true));
        x.Width = 22; x.Height = 22; x.FontSize = 11;
        ToolTip.SetTip(x, "Collapse this ad slot");
        meta.Children.Add(x);
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        layout.Children.Add(badge);
        layout.Children.Add(copy);
        Grid.SetColumn(copy, 1);
        layout.Children.Add(meta);
        Grid.SetColumn(meta, 2);
        var bar = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#0b1219")),
            BorderBrush = new SolidColorBrush(Color.Parse(creative.Accent)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = true,
            Child = layout
        };
        ToolTip.SetTip(bar, creative.Dest);
        // Clicks that start on the collapse button are skipped here, so pressing × collapses the
        // slot without also prompting for the ad.
        bar.PointerPressed += (_, e) =>
        {
            if (e.Source is Button) return;
            PromptAd(creative);
        };
        // Enter on the focused bar opens the same prompt as a click. Handled is set so the key
        // goes no further, and Enter coming from the button is left to the button.
        bar.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || e.Source is Button) return;
            e.Handled = true;
            PromptAd(creative);
        };
        return bar;
    }

    /// <summary>
    /// The current preference lives encrypted under the profile's private folder, while the legacy
    /// value sits as plain text under the shared data root.
    /// </summary>
    private string HomeAdPreferencePath =>
        Path.Combine(_session.Paths.ProfileRoot, "private", "home-ad-pref.kpf");
    private string LegacyHomeAdPreferencePath =>
        Path.Combine(_dataRoot, "shared", "nckl-home-slot.txt");

    /// <summary>
    /// Returns true only when the stored value decodes to exactly "collapsed". A locked session, a
    /// missing file or any exception gives false, which means expanded.
    /// </summary>
    private bool LoadHomeAdPreference()
    {
        try
        {
            if (!_session.IsUnlocked) return false;
            var encryptedPath = HomeAdPreferencePath;
            if (File.Exists(encryptedPath))
            {
                // The decrypted bytes are zeroed in finally once the comparison is done, even if
                // decoding throws.
                var bytes = _session.OpenProfileData("home-ad-pref", File.ReadAllBytes(encryptedPath));
                try { return Encoding.UTF8.GetString(bytes) == "collapsed"; }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }

            // Migrate only this profile's legacy local preference. Never let one
            // profile's state influence another profile's session.
            if (_session.Paths.ProfileId != "local" || !File.Exists(LegacyHomeAdPreferencePath)) return false;
            // The legacy text is trimmed, so "collapsed" followed by a newline still counts. It is
            // re-saved encrypted before the delete, so if the save throws, the catch returns false
            // and the legacy file remains for the next load.
            var legacy = File.ReadAllText(LegacyHomeAdPreferencePath).Trim();
            SaveHomeAdPreference(legacy == "collapsed");
            File.Delete(LegacyHomeAdPreferencePath);
            return legacy == "collapsed";
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The in-memory flag is set before saving, so the UI follows the user's choice even when the
    /// save fails. IO and access errors show up only in the status line, while other exceptions
    /// propagate to the caller.
    /// </summary>
    private void SetHomeAdCollapsed(bool collapsed)
    {
        _homeAdCollapsed = collapsed;
        try { SaveHomeAdPreference(collapsed); }
        catch (IOException ex) { SetStatus("home ad preference could not be saved · " + ex.Message); }
        catch (UnauthorizedAccessException ex) { SetStatus("home ad preference could not be saved · " + ex.Message); }
        var activeTab = Active;
        // Rebuilds only when the active tab shows neither a page nor a game, which is the home
        // view. A null Active fails the property pattern, so nothing is rebuilt.
        if (activeTab is { Page: null, Game: null }) _pageHost.Child = BuildPage(activeTab);
    }

    /// <summary>
    /// Does nothing while the session is locked. The plaintext is zeroed right after encryption and
    /// the ciphertext in finally. The file is written to a temp name and then moved over the
    /// target, so the target holds either the old or the new content.
    /// </summary>
    private void SaveHomeAdPreference(bool collapsed)
    {
        if (!_session.IsUnlocked) return;
        var path = HomeAdPreferencePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var value = Encoding.UTF8.GetBytes(collapsed ? "collapsed" : "expanded");
        var encrypted = _session.ProtectProfileData("home-ad-pref", value);
        CryptographicOperations.ZeroMemory(value);
        // A "N"-format GUID adds 32 hex digits, so two saves never share a temp file. If the write
        // or move fails, finally deletes the leftover temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, encrypted);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encrypted);
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static Control HomePane(Control child) => new Border
    {
        Background = new SolidColorBrush(Color.Parse("#0b1219")),
        BorderBrush = new SolidColorBrush(Color.Parse(Line)),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(16),
        Child = child
    };

    /// <summary>
    /// The count adds library, remote and built-in games; for example 3 + 2 + 4 shows "9 games".
    /// _remoteGames is recomputed only while unlocked and falls back to empty when _sharing is
    /// null. Otherwise the previous list is kept and still counted and shown.
    /// </summary>
    private Control BuildArcadePane()
    {
        var s = new StackPanel { Spacing = 9 };
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        titleRow.Children.Add(T("ARCADE", 12, Accent, mono: true, bold: true));
        var allGames = LibraryGames();
        if (_session.IsUnlocked)
        {
            EnsureSharing();
            _remoteGames = _sharing?.Missing(allGames) ?? [];
            RefreshArcadeSoon(false);
        }
        var count = T($"{allGames.Count + _remoteGames.Count + HomeGames.Length} games", 9, Muted, mono: true);
        count.HorizontalAlignment = HorizontalAlignment.Right;
        titleRow.Children.Add(count);
        Grid.SetColumn(count, 1);
        s.Children.Add(titleRow);

        s.Children.Add(T("THE GAMES ARRAY", 20, Text, bold: true));
        s.Children.Add(T("Every game in the games folder is listed here and runs in its own sandbox: no network, no files, no clock. Drop a folder into games/ to add one.", 10, Muted).WithWrap());

        if (_session.IsUnlocked) s.Children.Add(SharingBar());

        // Each slot is 196×118, which a 188×110 card with its 8-pixel right and bottom margin
        // fills exactly.
        var grid = new WrapPanel { Orientation = Orientation.Horizontal, ItemWidth = 196, ItemHeight = 118 };
        foreach (var entry in allGames) grid.Children.Add(LibraryCard(entry));
        foreach (var remote in _remoteGames) grid.Children.Add(RemoteCard(remote));
        foreach (var game in HomeGames) grid.Children.Add(GameCard(game));
        s.Children.Add(grid);

        var open = Btn("OPEN FEATURED · " + HomeUrl, () => NewTab(HomeUrl));
        open.HorizontalAlignment = HorizontalAlignment.Left;
        open.Height = 30; open.FontSize = 9.5;
        s.Children.Add(open);
        return s;
    }

    private Control GameCard(HomeGame game)
    {
        var inner = new StackPanel { Spacing = 3 };
        inner.Children.Add(T(game.Title, 13, Text, bold: true));
        inner.Children.Add(T(game.Tagline, 9.5, Muted).WithWrap());
        inner.Children.Add(T(game.Meta, 8.5, game.Accent, mono: true));
        inner.Children.Add(T("@" + game.Author, 8.5, Muted, mono: true));
        var card = new Border
        {
            Width = 188, Height = 110, Margin = new Thickness(0, 0, 8, 8),
            Background = new SolidColorBrush(Color.Parse("#111b26")),
            BorderBrush = new SolidColorBrush(Color.Parse(game.Accent)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = inner
        };
        // Playable games open in the active tab, and the others only post a status line. Nothing
        // happens when there is no active tab.
        card.PointerPressed += (_, _) =>
        {
            var tab = Active;
            if (tab is null) return;
            if (game.Playable) { OpenGame(tab, game.Id); return; }
            SetStatus(game.Title + " · queued for the sandboxed wasm-1 arcade runtime");
        };
        return card;
    }

    private Control BuildHomeSearchPane(BrowserTab tab)
    {
        var pane = new StackPanel { Spacing = 9 };
        pane.Children.Add(T("LEGENDDX", 12, Accent, mono: true, bold: true));
        pane.Children.Add(T("PFS TAG SEARCH", 20, Text, bold: true));
        pane.Children.Add(T("Send tags for perusal. A fresh P-256 ECDH session seals the query and the result list; the registry sees neither.", 10, Muted).WithWrap());

        // The box is kept in _homeSearchBox so focus calls queued after a rebuild reach the newly
        // created box rather than the discarded one.
        var search = Input(tab.HomeQuery, "tags · e.g. svg, news, demo");
        _homeSearchBox = search;
        search.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            RunHomeSearch(tab, search.Text ?? "");
        };
        var go = Btn("SEARCH", () => RunHomeSearch(tab, search.Text ?? ""), primary: true);
        go.Height = 32;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.ColumnSpacing = 6;
        row.Children.Add(search);
        row.Children.Add(go);
        Grid.SetColumn(go, 1);
        pane.Children.Add(row);

        var quick = new WrapPanel { Orientation = Orientation.Horizontal };
        // Quick tags search with the tag itself, ignoring the box text. RunHomeSearch stores it as
        // HomeQuery, so the rebuilt box shows it.
        foreach (var tag in new[] { "svg", "news", "sealed", "demo" })
        {
            var b = Btn("#" + tag, () => RunHomeSearch(tab, tag));
            b.Height = 24; b.FontSize = 9;
            b.Margin = new Thickness(0, 0, 5, 5);
            quick.Children.Add(b);
        }
        pane.Children.Add(quick);

        var hint = T(tab.HomeHint, 9, Muted, true);
        hint.TextWrapping = TextWrapping.Wrap;
        pane.Children.Add(hint);

        var list = new StackPanel { Spacing = 6 };
        foreach (var hit in tab.HomeResults) list.Children.Add(SearchHitCard(hit));
        pane.Children.Add(list);
        return pane;
    }

    /// <summary>
    /// Old results are cleared before any lookup, so a failed search leaves an empty list with the
    /// error in the hint. An empty or whitespace query resets the hint and skips the lookup
    /// altogether.
    /// </summary>
    private void RunHomeSearch(BrowserTab tab, string query)
    {
        query = (query ?? "").Trim();
        tab.HomeQuery = query;
        tab.HomeResults.Clear();
        if (query.Length == 0)
        {
            tab.HomeHint = DefaultHomeHint;
            _pageHost.Child = BuildPage(tab);
            Dispatcher.UIThread.Post(() => _homeSearchBox?.Focus());
            return;
        }
        try
        {
            // Any exception from the lookup is caught below and turned into hint and status text,
            // so the page is still rebuilt afterwards.
            var result = _session.Search(query);
            tab.HomeResults.AddRange(result.Results);
            // Zero hits explains that tags are required. Otherwise the hint shows the count, for
            // example "3 hit(s)".
            tab.HomeHint = result.Results.Count == 0
                ? "No active site carries “" + query + "”. Tags are required for search."
                : $"{result.Results.Count} hit(s) · tag matches rank first · nothing opens until confirmed";
            SetStatus($"PFS tag lookup · “{query}” · {result.Results.Count} hit(s)");
        }
        catch (Exception ex)
        {
            tab.HomeHint = "search failed · " + ex.Message;
            SetStatus("PFS tag lookup failed · " + ex.Message);
        }
        _pageHost.Child = BuildPage(tab);
        // Posting queues the focus call until after the current work, so it runs after the rebuild
        // and selects the query text in the new box, ready to be retyped.
        Dispatcher.UIThread.Post(() => { _homeSearchBox?.Focus(); _homeSearchBox?.SelectAll(); });
    }

    private Control SearchHitCard(SiteSummary hit)
    {
        var card = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#111b26")),
            BorderBrush = new SolidColorBrush(Color.Parse(Line)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10)
        };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var meta = new StackPanel { Spacing = 2 };
        meta.Children.Add(T("jttp://" + hit.Host + "/ · " + hit.Title, 11, Text, bold: true));
        meta.Children.Add(T(hit.Headline, 10, Muted).WithWrap());
        meta.Children.Add(T("updated " + Stamp(hit.UpdatedUtc), 8.5, Muted, mono: true));
        meta.Children.Add(T("tags: " + string.Join(" · ", hit.Tags), 9, Accent, mono: true));
        grid.Children.Add(meta);
        // OPEN goes through PromptSite rather than navigating directly, which matches the hint's
        // rule that nothing opens until confirmed.
        var open = Btn("OPEN", () => PromptSite(hit), primary: true);
        open.Height = 27;
        grid.Children.Add(open);
        Grid.SetColumn(open, 1);
        card.Child = grid;
        return card;
    }

    /// <summary>
    /// The tab's BuiltIn value picks both the highlighted button and the body: "publisher" shows
    /// the publisher console, and any other value shows the overview. Each button navigates the
    /// active tab to its page URL, which is presumably how BuiltIn gets set for the next build.
    /// </summary>
    private Control BuildAdNetwork(BrowserTab tab)
    {
        var s = new StackPanel { Spacing = 12, MaxWidth = 1040, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(40, 28, 40, 60) };
        var pills = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        pills.Children.Add(Pill("ADNET.EXAMPLE", Accent, "#0b1b2c"));
        pills.Children.Add(Pill("NCKL", "#0b0b0b", Amber));
        pills.Children.Add(Pill("NO TRACKING", Green, "#102118"));
        s.Children.Add(pills);
        s.Children.Add(T("AD NETWORKING", 28, Text, bold: true));
        s.Children.Add(T("A webmaster can opt a sealed site into NCKL. Mint a site-bound loader, paste its snippet into an ad-space div, and publish. One labelled slot; no bids, cookies, or beacons.", 11.5, Muted).WithWrap());

        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var over = Btn("OVERVIEW", () => NavigateToActive(AdNetworkUrl, true, true), tab.BuiltIn == "overview");
        over.Height = 30; tabs.Children.Add(over);
        var pub = Btn("PUBLISHER", () => NavigateToActive(AdPublisherUrl, true, true), tab.BuiltIn == "publisher");
        pub.Height = 30; tabs.Children.Add(pub);
        s.Children.Add(tabs);

        s.Children.Add(tab.BuiltIn == "publisher" ? BuildPublisherConsole(tab) : BuildAdNetworkOverview());
        return new Border { Child = s };
    }
}
