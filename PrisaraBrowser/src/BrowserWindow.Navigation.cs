/*
 * Turns address-bar input into a tab change and redraws the window from the active tab's state.
 * Typed text is sorted into a lane: jttp addresses stay in the tab, http(s) goes to the system
 * browser, and anything else runs a search. A jttp address is checked against the sealed surface,
 * then matched against built-in routes and edit routes, and only then opened through the session.
 * Each outcome overwrites the tab's fields (page, draft, error, built-in, history) and calls
 * RenderAll, which picks one view by a fixed precedence. Lock and unlock wipe and then restore
 * per-tab decrypted state, and the active tab is reopened once keys are held again.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Diagnostics;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Input;
using System.Text.Json;
using Prisara.Core.Crypto;
using Prisara.Core.Documents;
using Prisara.Core.Markup;
using Prisara.Core.Names;
using Prisara.Core.Session;
using Svg.Skia;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    void AcceptOmniboxSuggestion(int index)
    {
        // An index outside the list, such as -1 or Count, is ignored instead of throwing. A chosen
        // suggestion is copied into the address box and then takes the same path as typed input.
        if (index < 0 || index >= _omniboxSuggestionUrls.Count) return;
        _address.Text = _omniboxSuggestionUrls[index];
        _omniboxSuggestions.IsVisible = false;
        NavigateOmnibox();
    }

    void NavigateOmnibox()
    {
        // A null address box counts as empty, so whitespace-only input does nothing.
        var raw = (_address.Text ?? "").Trim();
        if (raw.Length == 0) return;
        NavigationTarget target = InputClassifier.Classify(raw);
        switch (target.Lane)
        {
            case InputLane.Jttp:
                NavigateToActive(target.Url); break;
            case InputLane.OpenWeb:
                OpenExternal(target.Url); break;
            case InputLane.Search:
                _searchBox.Text = raw;
                // ToggleSearch is called only while the overlay is hidden, so an open search panel
                // is not toggled again and just reruns the query.
                if (!_searchOverlay.IsVisible) ToggleSearch();
                RunSearch(raw); break;
            default:
                // Any other lane shows the classifier's reason, or a generic message when it gives
                // none.
                SetStatus(target.Reason ?? "Invalid address."); break;
        }
    }

    void NavigateToActive(string address, bool addHistory = true, bool resetScroll = true)
    {
        // Games are stopped first, even when the navigation below is then blocked or fails.
        StopAllGames(false);
        BrowserTab tab = Active;
        // With no active tab the address goes to NewTab, and this method returns before the
        // sealed-surface check and history handling below.
        if (tab == null) { NewTab(address); return; }   // no tabs → open this in a fresh one
        if (!address.StartsWith("jttp://", StringComparison.OrdinalIgnoreCase))
            address = "jttp://" + address.TrimStart('/');
        // Both checks must pass before any route is tried. A blocked address leaves the tab
        // exactly as it was.
        if (!_sealedSurface.IsSecureScheme("jttp") || !_sealedSurface.AllowsTopLevelNavigation(address))
        { SetStatus("sealed surface blocked navigation outside the secure jttp namespace"); return; }

        // Built-in routes are matched before edit routes and before the session, so they never
        // reach _session.Open.
        if (TryBuiltInRoute(address, out string builtIn, out string builtInCanonical))
        {
            OpenBuiltIn(tab, builtIn, builtInCanonical, addHistory, resetScroll);
            return;
        }

        // The gate is cleared before the edit-route test, so every path below starts without one.
        // RenderAll gives an edit gate top precedence, so a leftover gate would hide whatever
        // opens next.
        tab.EditGate = null;   // any navigation away from an edit route defocuses it
        if (TryEditRoute(address, out string editHost)) { OpenEditRoute(tab, editHost, addHistory); return; }
        try
        {
            PageView page = _session.Open(address, null);
            // The address is rebuilt from page.Site plus "/", so a path typed after the host is
            // kept neither in the address bar nor in history.
            string canonical = "jttp://" + page.Site + "/";
            tab.Page = page; tab.Address = canonical; tab.Title = page.Title;
            tab.Verified = _session.IsNameVerified(page.Site);
            tab.Ownership = _session.OwnershipOf(page.Site);
            // Draft, Game and BuiltIn are nulled so RenderAll's precedence falls through to
            // BuildPage. The hash is the session document's integrity value, or empty when there
            // is no document.
            tab.ContentHash = _session.Document?.Integrity ?? ""; tab.Transport = _session.LastTransport; tab.TransportFingerprint = _session.LastTransportFingerprint; tab.Error = null; tab.Draft = null; tab.Game = null; tab.BuiltIn = null;
            tab.Unlocked.Clear(); tab.Texts.Clear(); ClearImages(tab);
            if (addHistory)
            {
                // Forward entries are cut before adding: with History [A,B,C] at index 0, opening
                // D removes B and C, giving [A,D] at index 1.
                if (tab.HistoryIndex + 1 < tab.History.Count) tab.History.RemoveRange(tab.HistoryIndex + 1, tab.History.Count - tab.HistoryIndex - 1);
                // A page equal to the last entry is not added twice, so opening the same site
                // twice in a row keeps one entry.
                if (tab.History.Count == 0 || tab.History[^1] != canonical) tab.History.Add(canonical);
                tab.HistoryIndex = tab.History.Count - 1;
            }
            _address.Text = canonical;
            SetStatus($"opened {canonical} · {tab.Transport} · package hash verified before parse");
            RefreshCaRevocationsSoon();
            AutoSealIfNeeded(page.Site);
            RenderAll(resetScroll);
        }
        catch (ContentIntegrityException ex)
        {
            // Page is not cleared here, but Error outranks the page in RenderAll, so the error
            // view is shown. The typed address is kept, history is not touched, and RenderAll
            // copies tab.Address into the address bar.
            tab.Error = ex.Message; tab.Title = "content integrity failure"; tab.Address = address; tab.ContentHash = ""; tab.Draft = null; tab.Unlocked.Clear(); tab.Texts.Clear(); ClearImages(tab);
            SetStatus($"ATTACK REPORTED · {ex.Count} mismatch(es) on {ex.Host}");
            RenderAll(resetScroll);
        }
        catch (SiteNotFoundException ex)
        {
            // Gate, don't fail: the name is simply not in the phonebook. Offer to
            // fill in its home page rather than a bare "host not found" — the site
            // comes into existence the moment the owner signs and saves it.
            tab.Page = null; tab.Error = null;
            // The draft replaces the page view, and its IsRss flag picks between a story title and
            // a create title.
            tab.Draft = NewDraft(ex.Host);
            tab.Address = "jttp://" + ex.Host + "/";
            tab.Title = tab.Draft.IsRss ? ("next story · " + ex.Host) : ("create · " + ex.Host);
            tab.ContentHash = ""; tab.Unlocked.Clear(); tab.Texts.Clear(); ClearImages(tab);
            _address.Text = tab.Address;
            SetStatus($"jttp://{ex.Host}/ is not in the phonebook · fill the template to create it");
            RenderAll(resetScroll);
        }
        catch (Exception ex)
        { tab.Error = ex.Message; tab.Title = "could not open " + address; tab.Address = address; tab.ContentHash = ""; tab.Draft = null; tab.Unlocked.Clear(); tab.Texts.Clear(); ClearImages(tab);
            // As with the integrity failure, history is left unchanged and the error view is drawn
            // at the typed address.
            SetStatus("open failed · " + ex.Message); RenderAll(resetScroll); }
    }

    static bool TryBuiltInRoute(string address, out string route, out string canonical)
    {
        // Unparseable input returns false with both outputs empty.
        route = ""; canonical = "";
        if (!JttpUrl.TryParse(address, out JttpUrl parsed, out _)) return false;
        if (!string.Equals(parsed.Host, "secupgrade.com", StringComparison.OrdinalIgnoreCase)) return false;
        // Trailing slashes are trimmed and the comparison ignores case, so "/adnetworking/" and
        // "/ADNETWORKING" both match. A deeper path such as "/adnetworking/x" does not match and
        // goes on to the session.
        string path = parsed.Path.TrimEnd('/');
        if (path.Equals("/adnetworking", StringComparison.OrdinalIgnoreCase))
        {
            route = "overview";
            // The canonical address is rebuilt from the parsed host, giving one stable history
            // entry however the path was typed.
            canonical = "jttp://" + parsed.Host + "/adnetworking";
            return true;
        }
        if (path.Equals("/adnetworking/publisher", StringComparison.OrdinalIgnoreCase))
        {
            route = "publisher";
            canonical = "jttp://" + parsed.Host + "/adnetworking/publisher";
            return true;
        }
        return false;
    }

    void OpenBuiltIn(BrowserTab tab, string route, string canonical, bool addHistory, bool resetScroll)
    {
        // Every other view field is cleared. In RenderAll, EditGate, Draft and Error are then
        // null, so BuildPage runs, sees BuiltIn set, returns BuildAdNetwork and keeps the home ad
        // hidden.
        tab.BuiltIn = route;
        tab.EditGate = null;
        tab.Page = null;
        tab.Draft = null;
        tab.Error = null;
        tab.Game = null;
        tab.Address = canonical;
        // Only "publisher" gets its own title; every other route gets the ad networking title.
        tab.Title = route == "publisher" ? "NCKL publisher" : "ad networking";
        tab.Verified = false;
        tab.Ownership = null;
        tab.ContentHash = "";
        tab.Transport = null;
        tab.TransportFingerprint = null;
        tab.Unlocked.Clear(); tab.Texts.Clear(); ClearImages(tab);
        // The history rules are the same as in NavigateToActive: forward entries are truncated, a
        // repeat of the last entry is skipped, and the index moves to the end.
        if (addHistory)
        {
            if (tab.HistoryIndex + 1 < tab.History.Count) tab.History.RemoveRange(tab.HistoryIndex + 1, tab.History.Count - tab.HistoryIndex - 1);
            if (tab.History.Count == 0 || tab.History[^1] != canonical) tab.History.Add(canonical);
            tab.HistoryIndex = tab.History.Count - 1;
        }
        _address.Text = canonical;
        SetStatus(route == "publisher"
            ? "NCKL publisher · mint a site-bound loader and ad space"
            : "secupgrade.com ad networking · publisher console");
        RenderAll(resetScroll);
    }

    void Back()
    {
        BrowserTab tab = Active; if (tab == null || tab.HistoryIndex <= 0) return;
        // Passing addHistory false leaves the history list alone, so the index is moved here
        // afterwards. From [A,B,C] at index 2, Back opens B and sets the index to 1, and C stays
        // reachable by Forward. The index moves even when that open ends in an error view.
        int i = tab.HistoryIndex - 1; NavigateToActive(tab.History[i], false); tab.HistoryIndex = i;
    }
    void Forward()
    {
        BrowserTab tab = Active; if (tab == null || tab.HistoryIndex >= tab.History.Count - 1) return;
        // Mirrors Back: from [A,B,C] at index 0, Forward opens B and sets the index to 1.
        int i = tab.HistoryIndex + 1; NavigateToActive(tab.History[i], false); tab.HistoryIndex = i;
    }
    void Reload()
    {
        BrowserTab tab = Active;
        if (tab == null) return;
        // A home or built-in page is synthesized, not a .jttp site — it is only
        // re-rendered; navigating is only for real sites.
        if (tab.Page == null) { RenderAll(); return; }
        // Reopening goes through the full navigation path again without adding a history entry.
        NavigateToActive(tab.Address, false);
    }
    void LockSession()
    {
        // Sharing, chat and mail are shut down before the session itself is locked.
        StopSharing();
        CloseChat();
        _mail?.Lock();
        _mailOverlay.IsVisible = false;
        _mailTimer?.Stop();
        _mailTimer = null;
        // This counter is incremented on every lock.
        _profileEpoch++;
        StopAllGames();
        _session.Lock(); _pinBox.Text = ""; _confirmPinBox.Text = ""; _sources.Clear(); _rssNews.Clear();
        _ownerPassBox.Text = ""; _certPassBox.Text = "";
        _homeAdCollapsed = false;
        _newsSignature = "";
        // Each tab keeps its page and address but loses its unlocked state, texts and images, so
        // nothing decrypted stays on screen.
        foreach (BrowserTab tab in _tabs) { tab.Unlocked.Clear(); tab.Texts.Clear(); ClearImages(tab); }
        _searchOverlay.IsVisible = false; _confirmOverlay.IsVisible = false; _lockOverlay.IsVisible = true;
        // Focus is posted to the UI dispatcher, so it runs after this method returns and the
        // overlay is visible.
        Dispatcher.UIThread.Post(() => _pinBox.Focus());
        RefreshNewsView(force: true);
        SetPill(_sessionPill, "LOCKED", Amber, "#241f0d"); SetStatus("locked · master, session, document and blob keys erased"); RenderAll();
    }

    void UnlockSession()
    {
        try
        {
            // A failed unlock throws into the catch below, which keeps the overlay up and selects
            // the PIN so it can be retyped. Nothing after this line runs on failure.
            _session.Unlock(_pinBox.Text ?? "");
            // Loading the PIN-protected encrypted address book is the real PIN
            // gate. Restore the local, encrypted preferences immediately so a
            // successful PIN entry opens the browser rather than leaving the page
            // behind the overlay.
            _homeAdCollapsed = LoadHomeAdPreference();
            LoadSources();
            // RSS sources are refreshed only when at least one was loaded.
            if (_sources.Count > 0) RefreshRssSources();
            _lockOverlay.IsVisible = false;
            _pinBox.Text = "";
            _confirmPinBox.Text = "";
            RefreshProfileGate();
            SetPill(_sessionPill, "UNLOCKED · PFS", Green, "#102118"); SetStatus("session unlocked · keys live in RAM only");
            // The active tab is reopened without a history entry because it was opened, or failed
            // to open, while the keys were absent; opening it again now verifies it with the keys
            // held. A home or game tab has no address to reopen and is redrawn instead.
            if (Active is { Address.Length: > 0 }) NavigateToActive(Active.Address, false);   // re-open + verify now that we hold keys
            else RenderAll();
        }
        catch (Exception ex) { SetStatus("unlock failed · " + ex.Message); _pinBox.SelectAll(); }
    }

    // http(s) rendering is out of step with this project's "own browser" stance,
    // so legacy web pages are never rendered inside Prisara. They are handed, as an
    // explicit user gesture, to the operating system's own browser.
    void OpenExternal(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrEmpty(uri.Host))
        {
            SetStatus("refused to open a non-web address in the system browser");
            return;
        }
        try
        {
            // UseShellExecute true makes the operating system pick its default handler for the
            // URL. AbsoluteUri passes the parsed, normalised form, not the raw text.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            // Prisara's tab stays exactly where it was — untouched.
            SetStatus("handed to the system browser · http(s) never renders inside Prisara");
        }
        catch (Exception ex)
        {
            // No usable handler on this platform — leave the Prisara tab alone.
            SetStatus("could not open system browser · " + ex.Message);
        }
    }

    // ---------------------------------------------------------- rendering
    void RenderAll(bool resetScroll = false, bool navigated = false, bool fresh = false)
    {
        // A navigation or a fresh open always implies a scroll reset.
        resetScroll |= navigated || fresh;
        RenderTabs();
        BrowserTab tab = Active;
        if (tab != null)
        {
            // The address bar and title mirror the active tab on every render, which is how the
            // error paths' addresses reach the bar.
            _address.Text = tab.Address;
            _titleText.Text = tab.Title;
            // Precedence matters here: an edit gate wins over a draft, a draft over an error, and
            // only then is the page itself built. Each open path clears the fields it does not
            // use, so a stale draft or error does not mask a newer page. The home ad shows only
            // when BuildPage draws home.
            _homeAdOverlay.IsVisible = false;
            _pageHost.Child = tab.EditGate != null ? BuildEditGate(tab) : tab.Draft != null ? BuildEditor(tab) : tab.Error != null ? BuildError(tab) : BuildPage(tab);
            // The lock overlay is shown again on every render while the session is locked,
            // whatever view was just built.
            if (!_session.IsUnlocked) _lockOverlay.IsVisible = true;
        }
        if (resetScroll)
        {
            // Scroll the new page back to the top once the dispatcher gets to it.
            Dispatcher.UIThread.Post(() => _contentScroll.Offset = new Vector(0, 0));
        }
    }

    void RenderTabs()
    {
        // The strip is rebuilt from scratch each time, so its chips always match _tabs and
        // _active.
        _tabStrip.Children.Clear();
        for (int i = 0; i < _tabs.Count; i++)
        {
            // A C# for loop has one shared variable, so the handlers capture this per-iteration
            // copy. Capturing i would make every chip act on the index reached after the loop.
            int idx = i;
            BrowserTab tab = _tabs[i]; bool on = i == _active;
            var label = T(tab.Title, 10.5, on ? Text : Muted); label.TextTrimming = TextTrimming.CharacterEllipsis; label.VerticalAlignment = VerticalAlignment.Center; label.MaxWidth = 170;
            var pick = new Button
            {
                Content = label, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 0, 4, 0), Height = 26, HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            pick.Click += (_, _) => ActivateTab(idx);
            // Screen-reader names number tabs from 1 and mark the selected one.
            AutomationProperties.SetName(pick, $"Tab {idx + 1}: {tab.Title}{(on ? ", selected" : "")}");
            var close = new Button
            {
                Content = "×", FontSize = 12, Width = 20, Height = 24, Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = C(Muted), HorizontalContentAlignment = HorizontalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            close.Click += (_, _) => CloseTab(idx);
            AutomationProperties.SetName(close, $"Close tab {idx + 1}: {tab.Title}");
            ToolTip.SetTip(close, "Close tab");

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(pick);
            grid.Children.Add(close);
            // The close button sits in the Auto column, and the pick button fills the star column.
            Grid.SetColumn(close, 1);
            var chip = new Border
            {
                Background = C(on ? Panel2 : Panel),
                BorderThickness = new Thickness(0, 0, 0, on ? 2 : 1),
                BorderBrush = C(on ? Accent : Line),
                CornerRadius = new CornerRadius(5, 5, 0, 0),
                Child = grid, Margin = new Thickness(0, 0, 0, 0)
            };
            _tabStrip.Children.Add(chip);
        }
    }

    Control BuildPage(BrowserTab tab)
    {
        // The built-in home is the only page that carries the host-owned ad
        // overlay; every other page hides and empties it.
        bool home = tab.Page == null && tab.Game == null && tab.BuiltIn == null;
        // The overlay is emptied on every build and refilled only for home, so an earlier ad never
        // lingers.
        _homeAdOverlay.IsVisible = home;
        _homeAdOverlay.IsHitTestVisible = home;
        _homeAdOverlay.Children.Clear();
        if (home)
            _homeAdOverlay.Children.Add(BuildHomeAd());

        // A game wins over a built-in page, a built-in page over home, and a loaded page is drawn
        // last.
        if (tab.Game != null) return BuildGame(tab);
        if (tab.BuiltIn != null) return BuildAdNetwork(tab);
        if (tab.Page == null) return BuildHome(tab);
        PageView page = tab.Page;

        var doc = new StackPanel { Spacing = 12, MaxWidth = 940, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(42, 34, 42, 70) };

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        meta.Children.Add(Pill("jttp://" + page.Site + "/", Accent, "#0b1b2c"));
        meta.Children.Add(Pill(tab.Verified ? "NAME VERIFIED" : "UNVERIFIED NAME",
            tab.Verified ? Green : Amber, tab.Verified ? "#102118" : "#241f0d"));
        if (tab.Ownership?.Verified == true)
        {
            // The prefix test is ordinal and case-sensitive, so only detail text starting exactly
            // with "TEST CA" gets the amber badge.
            bool test = tab.Ownership.VerifiedDetail.StartsWith("TEST CA", StringComparison.Ordinal);
            var badge = test ? Pill("✓ VERIFIED · TEST CA", Amber, "#241f0d")
                             : Pill("✓ VERIFIED OWNER", Green, "#0d2b1a");
            ToolTip.SetTip(badge, test
                ? "Sealed by a throwaway TEST CA. This is not the real Prisara CA."
                : "Ownership of this name is sealed by the Prisara CA and recorded in its transparency log.");
            meta.Children.Add(badge);
        }
        else
            meta.Children.Add(Pill(tab.Ownership?.Owned == true ? "OWNED TITLE" : "NO PAID TITLE",
                tab.Ownership?.Owned == true ? Green : Muted,
                tab.Ownership?.Owned == true ? "#102118" : "#141d27"));
        // A null transport counts as not direct, so the pill reads local mirror.
        bool direct = tab.Transport?.StartsWith("direct", StringComparison.OrdinalIgnoreCase) ?? false;
        meta.Children.Add(Pill(direct ? "DIRECT FROM ORIGIN" : "LOCAL MIRROR", direct ? Green : Muted, direct ? "#102118" : "#141d27"));
        if (page.Site.EndsWith(".rss", StringComparison.OrdinalIgnoreCase)) meta.Children.Add(Pill("FEED STORY", Accent, "#0b1b2c"));
        if (tab.Ownership?.Owned != true)
        {
            // The site is copied into a local for the button's closure.
            string claimSite = page.Site;
            meta.Children.Add(Btn("CLAIM SITE", () => OpenClaim(claimSite), accent: true));
        }
        // EDIT goes through normal navigation to the site's "/edit" address, where TryEditRoute
        // gets the chance to handle it.
        meta.Children.Add(Btn("EDIT", () => NavigateToActive("jttp://" + page.Site + "/edit")));
        doc.Children.Add(meta);

        var titleBlock = T(page.Title, 30, Text, bold: true);
        titleBlock.TextWrapping = TextWrapping.Wrap;
        titleBlock.Margin = new Thickness(0, 10, 0, 0);
        doc.Children.Add(titleBlock);
        // Blank parts are dropped before joining: author "A", empty date and location "X" give "A
        // · X". If all three are blank, no byline is added.
        string byline = string.Join(" · ", new[] { page.Author, page.Published, page.Location }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (byline.Length > 0) doc.Children.Add(T(byline, 11, Muted));
        // The page decoration sets `title` and `headline`; a document with both
        // labels equal would show the same words twice -- once bold, once muted.
        // Treat that as one element.
        if (!string.IsNullOrWhiteSpace(page.Headline) &&
            !string.Equals(page.Headline.Trim(), page.Title.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            var headlineBlock = T(page.Headline, 14.5, Muted);
            headlineBlock.TextWrapping = TextWrapping.Wrap;
            doc.Children.Add(headlineBlock);
        }
        if (page.Site.EndsWith(".rss", StringComparison.OrdinalIgnoreCase))
        {
            var publish = Btn("WRITE NEXT STORY", () => OpenStoryEditor(tab, page.Site), accent: true);
            publish.HorizontalAlignment = HorizontalAlignment.Left;
            publish.Margin = new Thickness(0, 3, 0, 0);
            doc.Children.Add(publish);
        }
        if (page.Tags.Count > 0)
        {
            var tags = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            foreach (string tag in page.Tags) tags.Children.Add(Pill("#" + tag, Muted, "#111b26"));
            doc.Children.Add(tags);
        }

        doc.Children.Add(new Border { Height = 1, Background = C(Line), Margin = new Thickness(0, 8, 0, 8) });
        var blocks = page.Blocks.ToList();
        // A first heading that repeats the title (trimmed, ignoring case) is dropped. A heading
        // with null text compares unequal and stays.
        if (blocks.Count > 0 && blocks[0].Kind == BlockKind.Heading && string.Equals(blocks[0].Text?.Trim(), page.Title.Trim(), StringComparison.OrdinalIgnoreCase))
            blocks.RemoveAt(0);
        foreach (PageBlock block in blocks) AddBlock(doc, tab, block);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 12, 0, 0) };
        var integrity = T("content sha-256 " + Short(tab.ContentHash) + " · verified before parse", 9, Muted, true);
        integrity.TextWrapping = TextWrapping.Wrap;
        footer.Children.Add(integrity);
        // Without a transport the footer says local package, and the fingerprint is appended only
        // when it is non-empty.
        var transport = T((tab.Transport ?? "local package") +
            (string.IsNullOrEmpty(tab.TransportFingerprint) ? "" : " · " + tab.TransportFingerprint), 9, Muted);
        transport.HorizontalAlignment = HorizontalAlignment.Right;
        footer.Children.Add(transport);
        Grid.SetColumn(transport, 1);
        doc.Children.Add(footer);
        return new Border { Child = doc };
    }
}
