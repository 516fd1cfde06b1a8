using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Prisara.Core.News;
using Prisara.Core.Registry;
using Prisara.Core.Session;
using System.Security.Cryptography;
using System.Text.Json;

namespace Prisara.Browser;

public sealed partial class BrowserWindow
{
    private Control BuildMemoryGame(BrowserTab tab, StackPanel stack)
    {
        var deck = tab.MemoryDeck ??= CreateMemoryDeck();
        tab.MemoryFaceUp ??= new bool[deck.Length];
        tab.MemoryMatched ??= new bool[deck.Length];
        // Each matched pair sets two flags, so the pair count is the flag count halved; 16 cards
        // give 8 pairs.
        var completedPairs = tab.MemoryMatched.Count(matched => matched) / 2;
        var complete = completedPairs == deck.Length / 2;

        stack.Children.Add(T("MEMORY MATCH", 27, Text, bold: true));
        stack.Children.Add(T(complete
            ? $"All pairs found in {tab.MemoryMoves} moves."
            : $"Find all {deck.Length / 2} pairs · {tab.MemoryMoves} move(s) · {completedPairs}/{deck.Length / 2} matched",
            12, complete ? Green : Muted).WithWrap());

        string[] symbols = ["◆", "●", "▲", "■", "★", "♥", "☀", "☂"];
        var board = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("76,76,76,76"),
            RowDefinitions = new RowDefinitions("76,76,76,76"),
            ColumnSpacing = 7,
            RowSpacing = 7,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        for (var index = 0; index < deck.Length; index++)
        {
            var cardIndex = index;
            var visible = tab.MemoryFaceUp[cardIndex] || tab.MemoryMatched[cardIndex];
            var card = new Button
            {
                Content = visible ? symbols[deck[cardIndex]] : "?",
                Width = 76, Height = 76,
                FontSize = visible ? 28 : 22, FontWeight = FontWeight.Bold,
                Background = C(tab.MemoryMatched[cardIndex] ? "#102118" : visible ? "#132b44" : "#111b26"),
                Foreground = C(tab.MemoryMatched[cardIndex] ? Green : visible ? Accent : Muted),
                BorderBrush = C(tab.MemoryMatched[cardIndex] ? Green : Line),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                IsEnabled = !complete && !tab.MemoryResolving && !visible
            };
            card.Click += (_, _) => FlipMemoryCard(tab, cardIndex);
            board.Children.Add(card);
            // The board is 4 by 4, so card 6 lands in row 1, column 2.
            Grid.SetRow(card, index / 4);
            Grid.SetColumn(card, index % 4);
        }
        stack.Children.Add(board);

        var restart = Btn(complete ? "PLAY AGAIN" : "RESTART", () => { ResetMemoryGame(tab); RenderAll(); }, primary: true);
        restart.Height = 32;
        stack.Children.Add(restart);
        return new Border { Child = stack };
    }

    private static int[] CreateMemoryDeck()
    {
        // Builds each value 0 through 7 twice, then shuffles with Fisher–Yates; the values index
        // the eight-entry symbol table below.
        var deck = Enumerable.Range(0, 8).SelectMany(value => new[] { value, value }).ToArray();
        for (var index = deck.Length - 1; index > 0; index--)
        {
            // Next(index + 1) includes the current position, so a card may stay in place, which
            // keeps every ordering equally likely.
            var swapIndex = Random.Shared.Next(index + 1);
            (deck[index], deck[swapIndex]) = (deck[swapIndex], deck[index]);
        }
        return deck;
    }

    private static void ResetMemoryGame(BrowserTab tab)
    {
        tab.MemoryDeck = CreateMemoryDeck();
        tab.MemoryFaceUp = new bool[tab.MemoryDeck.Length];
        tab.MemoryMatched = new bool[tab.MemoryDeck.Length];
        tab.MemoryFirstCard = -1;
        tab.MemoryMoves = 0;
        tab.MemoryResolving = false;
    }

    private void FlipMemoryCard(BrowserTab tab, int index)
    {
        // Repeats the button guards so that a stale click on a card already face up or matched
        // changes nothing.
        if (tab.MemoryDeck is null || tab.MemoryFaceUp is null || tab.MemoryMatched is null
            || tab.MemoryResolving || tab.MemoryMatched[index] || tab.MemoryFaceUp[index]) return;
        tab.MemoryFaceUp[index] = true;
        if (tab.MemoryFirstCard < 0)
        {
            tab.MemoryFirstCard = index;
            RenderAll();
            return;
        }

        var first = tab.MemoryFirstCard;
        // A move counts only on the second card of a pair, so a perfect game of 8 pairs ends at 8
        // moves.
        tab.MemoryMoves++;
        if (tab.MemoryDeck[first] == tab.MemoryDeck[index])
        {
            tab.MemoryMatched[first] = true;
            tab.MemoryMatched[index] = true;
            tab.MemoryFirstCard = -1;
            RenderAll();
            return;
        }

        // A mismatch locks the board until the timer fires, so a third card cannot be flipped
        // while two mismatched cards are still showing.
        tab.MemoryResolving = true;
        RenderAll();
        var faceUp = tab.MemoryFaceUp;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(850) };
        EventHandler? onTick = null;
        // The handler unsubscribes itself and stops the timer, so each mismatch flips its two
        // cards back exactly once.
        onTick = (_, _) =>
        {
            timer.Stop(); timer.Tick -= onTick;
            // A restart during the delay deals a new deck, which this tick leaves alone.
            if (!ReferenceEquals(tab.MemoryFaceUp, faceUp)) return;
            faceUp[first] = false;
            faceUp[index] = false;
            tab.MemoryFirstCard = -1;
            tab.MemoryResolving = false;
            RenderAll();
        };
        timer.Tick += onTick;
        timer.Start();
    }

    private void TicTacToeMove(BrowserTab tab, int index)
    {
        var board = tab.TttBoard ??= new char[9];
        // Ignores taken cells and moves after the game has ended, whether by a win or a full
        // board.
        if (board[index] != '\0' || TicTacToeWinner(board) != '\0' || board.All(c => c != '\0')) return;
        board[index] = 'X';
        if (TicTacToeWinner(board) == 'X') { tab.TttMessage = "You win."; }
        else if (board.All(c => c != '\0')) { tab.TttMessage = "Draw."; }
        else
        {
            // The CPU first completes its own line, then blocks the player's line, then takes the
            // centre, otherwise the first empty cell.
            var reply = FindWinningMove(board, 'O') ?? FindWinningMove(board, 'X')
                ?? (board[4] == '\0' ? 4 : Array.FindIndex(board, c => c == '\0'));
            // FindIndex returns -1 when no cell is empty; the full-board check above means that
            // case is not expected here.
            if (reply >= 0) board[reply] = 'O';
            tab.TttMessage = TicTacToeWinner(board) == 'O' ? "CPU wins." : board.All(c => c != '\0') ? "Draw." : "Your turn.";
        }
        RenderAll();
    }

    private static int? FindWinningMove(char[] board, char mark)
    {
        for (var index = 0; index < board.Length; index++)
        {
            if (board[index] != '\0') continue;
            // The trial mark is always cleared before returning, so the caller's board is left
            // unchanged.
            board[index] = mark;
            var wins = TicTacToeWinner(board) == mark;
            board[index] = '\0';
            if (wins) return index;
        }
        return null;
    }

    private static char TicTacToeWinner(char[] board)
    {
        // Lists the three rows, the three columns and the two diagonals; '\0' means no winner.
        foreach (var line in new[] { new[] { 0, 1, 2 }, new[] { 3, 4, 5 }, new[] { 6, 7, 8 },
            new[] { 0, 3, 6 }, new[] { 1, 4, 7 }, new[] { 2, 5, 8 }, new[] { 0, 4, 8 }, new[] { 2, 4, 6 } })
        {
            var mark = board[line[0]];
            if (mark != '\0' && mark == board[line[1]] && mark == board[line[2]]) return mark;
        }
        return '\0';
    }

    private Control BuildEmpty(string title, string detail)
    {
        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(40, 80, 40, 40) };
        var head = T(title, 22, Text, bold: true);
        head.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(head);
        var body = T(detail, 12, Muted);
        body.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(body);
        return stack;
    }

    private void ToggleSearch()
    {
        _searchOverlay.IsVisible = !_searchOverlay.IsVisible;
        if (_searchOverlay.IsVisible) { _searchBox.Focus(); _searchBox.SelectAll(); }
    }

    private void RunSearch(string query)
    {
        query = (query ?? "").Trim();
        if (query.Length == 0) return;
        try
        {
            var result = _session.Search(query);
            _searchResults.Children.Clear();
            if (result.Results.Count == 0)
            {
                _searchHint.Text = "No active site carries “" + query + "”. Tags are required for search.";
                return;
            }
            _searchHint.Text = $"{result.Results.Count} hit(s) · tag matches rank first · nothing opens until confirmed";
            foreach (var hit in result.Results) _searchResults.Children.Add(SearchHitCard(hit));
        }
        catch (Exception exception) { _searchHint.Text = "search failed · " + exception.Message; }
    }

    // ---------------- explicit-action prompts ----------------

    private void PromptSite(SiteSummary hit)
    {
        // Only one pending action is kept at a time, so opening one prompt clears the other kind.
        _pendingSite = hit; _pendingExternal = null;
        _confirmTitle.Text = "DEVICE CONFIRMATION · OPEN SEALED SITE";
        _confirmOpen.Content = "OPEN ON SCREEN 1";
        _confirmText.Text = $"jttp://{hit.Host}/\n{hit.Title}\n{hit.Headline}\n\n" +
            $"tags      {string.Join(", ", hit.Tags)}\n" +
            $"content   {Short(hit.ContentHash)}\n" +
            $"owner     {(string.IsNullOrEmpty(hit.BadgeId) ? "no paid title" : hit.BadgeId)}\n" +
            $"updated   {Stamp(hit.UpdatedUtc)}\n\n" +
            "Nothing has been opened yet. Confirm to load the package, verify its hash, and render it.";
        _confirmOverlay.IsVisible = true;
    }

    private void PromptExternal(NewsItem item)
    {
        _pendingSite = null; _pendingExternal = item.Link;
        _confirmTitle.Text = "LEAVE THE SEALED LANE?";
        _confirmOpen.Content = "OPEN IN SYSTEM BROWSER";
        _confirmText.Text = $"{item.Title}\n{item.Host}\n\n{item.Link}\n\n" +
            "This is an http(s) link. Prisara will hand it to your system browser. The open web sees your IP and normal browser identity; the sealed session is not involved.";
        _confirmOverlay.IsVisible = true;
    }

    private void ConfirmPending()
    {
        _confirmOverlay.IsVisible = false;
        // Each pending value is cleared before it is acted on, so the same confirmation cannot be
        // carried out twice.
        if (_pendingSite is { } site) { _pendingSite = null; NewTab("jttp://" + site.Host + "/"); return; }
        if (_pendingExternal is { } link) { _pendingExternal = null; OpenExternal(link); }
    }

    // ---------------- news ----------------

    private void LoadSources()
    {
        if (!_session.IsUnlocked) return;
        _sources.Clear();
        var sealedPath = SourcesPath;
        if (File.Exists(sealedPath))
        {
            try
            {
                var protectedBytes = File.ReadAllBytes(sealedPath);
                var plaintext = _session.OpenProfileData("news-sources", protectedBytes);
                List<FeedSource>? loaded;
                // The decrypted JSON is wiped even when deserialization throws.
                try { loaded = JsonSerializer.Deserialize<List<FeedSource>>(plaintext); }
                finally { CryptographicOperations.ZeroMemory(plaintext); }
                // Entries with neither a URL nor a local file path are dropped.
                if (loaded != null)
                    _sources.AddRange(loaded.Where(s => !string.IsNullOrWhiteSpace(s.Url) || !string.IsNullOrWhiteSpace(s.FilePath)));
            }
            catch (Exception ex) { _newsStatus.Text = "could not read sources · " + ex.Message; }
        }
        else if (_session.Paths.ProfileId == "local"
            && File.Exists(LegacySourcesPath))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<List<FeedSource>>(File.ReadAllText(LegacySourcesPath));
                if (loaded != null)
                {
                    _sources.AddRange(loaded.Where(s => !string.IsNullOrWhiteSpace(s.Url)));
                    SaveSources();
                    // SaveSources reports its own errors and does not throw, so the plaintext file
                    // is deleted only once the sealed copy exists.
                    if (File.Exists(SourcesPath)) File.Delete(LegacySourcesPath);
                }
            }
            catch (Exception) { }
        }
        // Inserted at the front only when the file exists and is not already listed, compared
        // case-insensitively, so repeated loads add no duplicate.
        if (File.Exists(SecupgradeRssFile) && !_sources.Any(source =>
                string.Equals(source.FilePath, SecupgradeRssFile, StringComparison.OrdinalIgnoreCase)))
            _sources.Insert(0, new FeedSource { FilePath = SecupgradeRssFile, Name = "dalralio.com" });
    }

    private string SourcesPath => Path.Combine(_session.Paths.ProfileRoot, "private", "news-sources.kpf");
    private string LegacySourcesPath => Path.Combine(_dataRoot, "shared", "news-sources.json");

    private void SaveSources()
    {
        if (!_session.IsUnlocked) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SourcesPath)!);
            var plaintext = JsonSerializer.SerializeToUtf8Bytes(_sources, new JsonSerializerOptions { WriteIndented = true });
            var protectedBytes = _session.ProtectProfileData("news-sources", plaintext);
            // The plaintext is wiped as soon as it has been encrypted, before any file I/O.
            CryptographicOperations.ZeroMemory(plaintext);
            // A uniquely named temp file is written and then moved over the target, so readers see
            // either the old file or the new one and never a partial write.
            var temporary = SourcesPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, protectedBytes);
                File.Move(temporary, SourcesPath, true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(protectedBytes);
                // If the move succeeded the temp file is gone; otherwise this removes the
                // leftover.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        catch (Exception ex) { _newsStatus.Text = "could not save sources · " + ex.Message; }
    }

    private void RefreshRegistryNews()
    {
        var registry = LocalRegistry.LoadOrEmpty(_session.Paths);
        var fromSites = NewsFeed.FromRegistry(registry, 200);
        // First load is "baseline": pre-existing sites are not news, so we seed seen-ids silently.
        var isBaseline = _seenSiteIds.Count == 0;
        // On a later refresh, HashSet.Add returns true only for an id not seen before, so only
        // those ids are marked new; on the baseline pass every id is recorded without being
        // marked.
        foreach (var item in fromSites)
            if (!isBaseline && _seenSiteIds.Add(item.Id)) _newIds.Add(item.Id);
            else _seenSiteIds.Add(item.Id);
        // An id no item has marks the baseline as taken, so a first site published into an
        // empty registry still counts as new.
        _seenSiteIds.Add("");
        _siteNews.Clear(); _siteNews.AddRange(NewsFeed.Merge(fromSites, _rssNews, 200));
        RefreshNewsView();
    }

    private void RefreshNewsView(bool force = false)
    {
        // Saved mode reloads from the store on every call, while stream mode uses the merged list
        // already held.
        var items = _newsModeSaved ? _savedItems.Load() : _siteNews;
        var signature = (_newsModeSaved ? "saved|" : "stream|") + items.Count + "|" +
            string.Join(",", items.Select(i => i.Id + ":" + i.PublishedUtc)) + "|" + _newIds.Count + "|" + _savedItems.Load().Count;
        // The signature folds in every item id and timestamp, the new-id count and the saved
        // count, so a save toggle or a newly seen site forces a rebuild while an identical poll
        // leaves the existing cards untouched.
        if (!force && signature == _newsSignature) return;   // nothing changed: no re-layout
        _newsSignature = signature;
        _newsFeed.Children.Clear();
        _newsCount.Text = _newsModeSaved ? $"{items.Count} saved" : $"{items.Count} items · {_newIds.Count} new";
        _newsHeaderDetail.Text = _newsModeSaved ? "saved reading" : "newest first · no ranking";
        if (items.Count == 0) { _newsFeed.Children.Add(BuildNewsEmpty()); return; }
        foreach (var item in items) _newsFeed.Children.Add(BuildNewsCard(item));
    }

    private Control BuildNewsEmpty() => new Border
    {
        Padding = new Thickness(18, 24),
        Child = new StackPanel
        {
            Spacing = 7,
            Children =
            {
                T(_newsModeSaved ? "SAVED LIST IS EMPTY" : "WAITING FOR THE STREAM", 10.5, Muted, bold: true),
                T(_newsModeSaved
                    ? "Save a card from the stream and it lands here. No read state, no recommendations."
                    : "Publishing to the registry puts a site card here within two seconds. Add an RSS/Atom URL above for the wider wire.",
                    11, Muted).WithWrap()
            }
        }
    };

    private Control BuildNewsCard(NewsItem item)
    {
        var isNew = _newIds.Contains(item.Id);
        var saved = _savedItems.Contains(item.Id);
        var isSiteAddition = item.IsSiteAddition;

        // --- meta row ---
        var meta = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var source = T(item.IsStory ? "STORY · " + item.Source.ToUpperInvariant() : isSiteAddition ? "SITE ADDITION · PINWHEEL" : "RSS · " + item.Source.ToUpperInvariant(), 8.5,
            item.IsStory ? Amber : isSiteAddition ? Green : Accent, bold: true);
        source.TextTrimming = TextTrimming.CharacterEllipsis;
        meta.Children.Add(source);
        var time = T(Stamp(item.PublishedUtc), 8.5, Muted, true);
        time.HorizontalAlignment = HorizontalAlignment.Right;
        meta.Children.Add(time);
        Grid.SetColumn(time, 1);

        var title = T(item.Title, 12.5, Text, bold: true);
        title.TextWrapping = TextWrapping.Wrap;
        var summary = T(item.Summary, 10.5, Muted);
        summary.TextWrapping = TextWrapping.Wrap;
        summary.LineHeight = 15;

        // --- footer: host · visit / save actions ---
        var otherMeta = string.Join(" · ", new[] { item.Author, item.StoryDate, item.Location }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        var footerHost = T((isSiteAddition ? "jttp://" : "") + item.Host + (otherMeta.Length > 0 ? " · " + otherMeta : ""),
            8.5, Muted, true);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var visit = Btn(isSiteAddition ? "OPEN" : "VISIT", () => OpenNewsItem(item), true); visit.Height = 24; visit.FontSize = 9;
        actions.Children.Add(visit);
        var save = Btn(saved ? "SAVED" : "SAVE", () => ToggleSavedItem(item)); save.Height = 24; save.FontSize = 9;
        actions.Children.Add(save);

        var body = new StackPanel { Spacing = 5 };
        body.Children.Add(meta);
        body.Children.Add(title);
        if (!string.IsNullOrWhiteSpace(item.Summary)) body.Children.Add(summary);
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 2, 0, 0) };
        footer.Children.Add(footerHost);
        footer.Children.Add(actions);
        Grid.SetColumn(actions, 1);
        body.Children.Add(footer);

        var card = new Border
        {
            Background = C(isNew ? "#12202a" : Panel2),
            BorderBrush = C(isNew ? "#2d5b6e" : "#1a2838"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 8), Margin = new Thickness(9, 3), Focusable = true,
            Child = body
        };
        // The NEW prefix and amber colour are applied after the card is built, so new items
        // override the source colour.
        if (isNew) { source.Text = "NEW · " + source.Text; source.Foreground = C(Amber); }
        card.PointerEntered += (_, _) => { card.Background = C("#131d29"); card.BorderBrush = C("#2b4258"); };
        // Restores the same colours the card was built with, so new items keep their highlight
        // after hover.
        card.PointerExited += (_, _) => { card.Background = C(isNew ? "#12202a" : Panel2); card.BorderBrush = C(isNew ? "#2d5b6e" : "#1a2838"); };
        card.KeyDown += (_, e) => { if (e.Key is Key.Enter or Key.Return) OpenNewsItem(item); };
        return card;
    }

    /// <summary>A site addition or story opens in a new tab; an RSS item goes to the system browser after a confirmation.</summary>
    private void OpenNewsItem(NewsItem item)
    {
        if (item.IsSiteAddition) NewTab("jttp://" + item.Host + "/");
        else PromptExternal(item);
    }

    private void ToggleSavedItem(NewsItem item)
    {
        if (_savedItems is null || !_session.IsUnlocked) { _lockOverlay.IsVisible = true; return; }
        var saved = _savedItems.Toggle(item);
        RefreshNewsView(force: true);
        SetStatus((saved ? "saved · " : "removed from saved · ") + item.Title);
    }

    private void SetNewsMode(bool saved)
    {
        _newsModeSaved = saved;
        StyleModeButton(_streamButton, !saved); StyleModeButton(_savedButton, saved);
        RefreshNewsView(force: true);
    }

    private void AddRssSource()
    {
        var url = (_rssUrl.Text ?? "").Trim();
        if (url.Length == 0) return;
        // Anything other than an absolute http or https URI is rejected before the source is
        // fetched.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        { _newsStatus.Text = "RSS source must be an http(s) URL"; return; }
        AddRssSourceAsync(url, uri);
    }
}
