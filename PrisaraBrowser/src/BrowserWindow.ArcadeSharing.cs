using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Prisara.Core.Games;
using Prisara.Core.Markup;
using Prisara.Core.Session;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    Control LibraryCard(GameEntry game)
    {
        bool broken = game.Error != null;
        var col = new StackPanel { Spacing = 3 };
        col.Children.Add(T(game.Title, 13, Text, bold: true));
        col.Children.Add(T(broken ? (game.Error ?? "") : game.Tagline, 9.5, broken ? Red : Muted).WithWrap());
        // Dividing by 1024 truncates and the floor of 1 keeps tiny games from showing 0 KB; 300
        // bytes shows 1 KB, 5000 shows 4 KB.
        col.Children.Add(T(broken ? "CANNOT RUN" : $"PLAYABLE · wasm sandbox · {Math.Max(1, game.Bytes / 1024)} KB",
                            8.5, broken ? Red : game.Accent, true));
        // Bytes from someone else say WHO they came from. The registry is
        // claims, and a row that does not show that is asking to be trusted.
        bool published = _sharing != null && game.Card != null && game.Card.PublisherId == (_myPublisherId ??= _sharing.MyPublisherId());
        col.Children.Add(T("@" + game.Author + (published ? "  ·  yours, shared" : game.Card != null ? "  ·  shared" : ""),
                           8.5, published ? game.Accent : Muted, true));
        // You share what you made or what you have agreed to redistribute;
        // that is not something a browser gets to decide for you.
        if (published)
        {
            col.Children.Add(StopSharingButton(game));
        }
        else if (PublishButton(game) is { } publish)
        {
            col.Children.Add(publish);
        }

        var tile = new Border
        {
            Width = 188, Height = 110,
            Margin = new Thickness(0, 0, 8, 8),
            Background = C("#111b26"),
            BorderBrush = C(broken ? Red : game.Accent), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
            Cursor = broken ? Cursor.Default : new Cursor(StandardCursorType.Hand),
            Child = col,
        };
        tile.PointerPressed += (_, _) =>
        {
            if (Active is not { } t) return;
            if (broken) { SetStatus(game.Title + " · " + game.Error); return; }
            OpenLibraryGame(t, game);
        };
        ToolTip.SetTip(tile, "games/" + game.Id + "/  ·  " + game.WasmPath);
        return tile;
    }

    void OpenLibraryGame(BrowserTab tab, GameEntry game)
    {
        // Stopped before the lock check so a locked profile never leaves a previous game running
        // behind the overlay.
        StopAllGames();
        if (!_session.IsUnlocked) { _lockOverlay.IsVisible = true; SetStatus("unlock the profile to play"); return; }
        tab.Game = LibraryPrefix + game.Id;
        tab.EditGate = null;
        tab.Page = null;
        tab.Draft = null;
        tab.Error = null;
        tab.BuiltIn = null;
        tab.Address = "";
        tab.Title = "arcade · " + game.Title;
        // The per-tab unlock, text and image state belongs to the page being left, so it is
        // cleared before the game takes over the tab.
        tab.Unlocked.Clear();
        tab.Texts.Clear();
        ClearImages(tab);
        StartLibraryGame(tab, game);
    }

    void StartLibraryGame(BrowserTab tab, GameEntry game)
    {
        // Only one running at a time: starting a second one while the first
        // is still reachable would mean two drawing into the same window
        // and a Stop that only stopped one of them.
        StopAllGames();
        try
        {
            var wasm = _session.LoadLibraryGame(game);
            // The seed comes from Random.Shared, so each start, including a PLAY after BACK TO
            // HOME, gets a fresh one; nothing here stores it to replay a run.
            wasm.Start(Random.Shared.Next());
            // The card path hands the player a block shaped like a page's wasm block, so one
            // GamePlayer serves both. Bytes is narrowed to int, so a size past int.MaxValue would
            // wrap rather than fail here.
            var pseudo = new PageBlock { Kind = BlockKind.Game, Id = game.Id, Text = game.Title, Bytes = (int)game.Bytes };
            _player = new GamePlayer(tab, pseudo, "games", wasm, _session, SetStatus);
            SetStatus(game.Title + " running · sandboxed WebAssembly · from the games folder");
        }
        catch (Exception e)
        {
            SetStatus("game refused · " + e.Message);
        }
        // Rendering runs after both success and refusal, so a failed start still shows the game
        // page with its PLAY button and the status line carries the reason.
        RenderAll(navigated: true);
        // Posted rather than called so focus is asked for after the render above has put the
        // player into the tree.
        Dispatcher.UIThread.Post(() => _player?.Focus());
    }

    Control BuildLibraryGame(BrowserTab tab)
    {
        // Tab.Game is set with LibraryPrefix in OpenLibraryGame, so stripping it yields the game
        // id; a Game value without that prefix would throw here.
        string id = tab.Game![LibraryPrefix.Length..];
        var game = LibraryGames().FirstOrDefault(g => g.Id == id);

        var col = new StackPanel { Spacing = 12, MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(42, 30, 42, 60) };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        top.Children.Add(Pill("ARCADE · WEBASSEMBLY SANDBOX", Accent, "#0b1b2c"));
        top.Children.Add(Pill("NO NETWORK · NO FILES · NO CLOCK", Green, "#102118"));
        col.Children.Add(top);
        var back = Btn("BACK TO HOME", () => OpenHome(tab), false);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        col.Children.Add(back);

        // The game can vanish between opening the tab and a later render, for example after the
        // folder is rescanned, so this branch is reachable and must not touch game.
        if (game is null)
        {
            col.Children.Add(T("This game is no longer in the games folder.", 12, Amber).WithWrap());
            return new Border { Child = col };
        }

        col.Children.Add(T(game.Title.ToUpperInvariant(), 27, Text, bold: true));
        col.Children.Add(T(game.Tagline + "  ·  @" + game.Author, 11, Muted).WithWrap());

        // Matches keeps a player running in another tab or for another game from being moved into
        // this page; Detach lets the same running control be re-parented on each render.
        if (_player is { } p && p.Matches(tab, game.Id))
        {
            col.Children.Add(p.Detach());
        }
        else
        {
            var play = Btn("PLAY", () => StartLibraryGame(tab, game), primary: true);
            play.HorizontalAlignment = HorizontalAlignment.Left;
            play.Height = 32;
            col.Children.Add(play);
        }
        return new Border { Child = col };
    }

    // ---------------- sharing: the whole way back out -------------------

    Grid BuildGameOverlay()
    {
        var sheet = new Border
        {
            Background = C(Panel2), BorderBrush = C("#3a5570"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(18),
            Width = 620, MaxHeight = 660, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new ScrollViewer { Content = _gameBody },
        };
        var grid = new Grid { IsVisible = false };
        grid.Children.Add(new Border { Background = C("#aa000000") });
        grid.Children.Add(sheet);
        return grid;
    }

    string ArcadePrefsPath => Path.Combine(_session.Paths.ProfileRoot, "private", "arcade-prefs.kpf");

    void SaveArcadePrefs()
    {
        // One bit of preference that you may want back across restarts,
        // and the profile already being unlocked means sealing it costs
        // nothing. It is not secret; it just has no reason to be readable.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ArcadePrefsPath)!);
            byte[] body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { share = _shareGames });
            // The body is sealed under the "arcade-prefs" label, so reading it back needs the same
            // label and an unlocked profile.
            File.WriteAllBytes(ArcadePrefsPath, _session.ProtectProfileData("arcade-prefs", body));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The profile's game sharing, made on first use while unlocked together with its registry
    /// client; the saved SHARING preference is read then and seeding resumes. Null while locked.
    /// </summary>
    GameSharing? EnsureSharing()
    {
        if (!_session.IsUnlocked) return null;
        if (_sharing is not null) return _sharing;
        _gameRegistry = new GameRegistryClient();
        _sharing = new GameSharing(_session, _gameRegistry);
        _shareGames = LoadArcadePrefs();
        if (_shareGames) StartServing();
        return _sharing;
    }

    bool LoadArcadePrefs()
    {
        try
        {
            if (!File.Exists(ArcadePrefsPath)) return false;
            byte[] body = _session.OpenProfileData("arcade-prefs", File.ReadAllBytes(ArcadePrefsPath));
            return System.Text.Json.Nodes.JsonNode.Parse(body)?["share"]?.GetValue<bool>() == true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or InvalidOperationException) { return false; }
    }

    void StartServing()
    {
        if (_sharing is null) return;
        // LibraryGames is passed as a method, not a list, so the server sees the folder as it is
        // at each request.
        if (!_sharing.StartSeeding(LibraryGames))
        {
            SetStatus("could not start sharing games (no free port)");
            return;
        }
        Announce();
        // The old timer is stopped first so repeated toggles never leave two timers announcing.
        _announceTimer?.Stop();
        // Announcements repeat every six hours while sharing stays on; ToggleSharing stops the
        // timer when sharing is turned off.
        _announceTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _announceTimer.Tick += (_, _) => Announce();
        _announceTimer.Start();
    }

    void Announce()
    {
        // Copied to a local so the background task keeps the object it started with even if
        // StopSharing nulls the field meanwhile.
        var sharing = _sharing;
        if (sharing is null) return;
        _ = Task.Run(async () =>
        {
            try { await sharing.AnnounceAllAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is GameRegistryException or HttpRequestException or TaskCanceledException)
            {
                // Announcing is how other computers find this one; the
                // users who already know this computer can still reach it.
            }
        });
    }

    void StopSharing()
    {
        // Cancelling the download first keeps it from writing into a session whose sharing is
        // being torn down.
        _downloadCts?.Cancel();
        _announceTimer?.Stop();
        _announceTimer = null;
        _gameOverlay.IsVisible = false;
        _wizard = null;
        _myPublisherId = null;
        _sharing?.Dispose();
        _sharing = null;
        _gameRegistry?.Dispose();
        _gameRegistry = null;
        _remoteGames = new();
        // MinValue makes the next RefreshArcadeSoon run at once instead of waiting out the two
        // minutes.
        _lastArcadeRefresh = DateTime.MinValue;
    }

    void RefreshArcadeSoon(bool force = false)
    {
        var sharing = EnsureSharing();
        if (sharing is null || _arcadeRefreshing) return;
        if (!force && DateTime.UtcNow - _lastArcadeRefresh < TimeSpan.FromMinutes(2)) return;

        // Throttled and off the UI thread: every render would otherwise
        // cost a network round trip.
        _arcadeRefreshing = true;
        // Stamped before the request, not after, so a failing directory is still retried only
        // every two minutes instead of on each render.
        _lastArcadeRefresh = DateTime.UtcNow;
        // Captured now and compared on the UI thread later; reading it from the worker would see
        // whatever profile is current when the reply lands.
        int epoch = _profileEpoch;
        _ = Task.Run(async () =>
        {
            string? note = null;
            try { await sharing.RefreshAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is GameRegistryException or HttpRequestException or TaskCanceledException)
            {
                note = "game directory unreachable · showing what is already known";
            }
            Dispatcher.UIThread.Post(() =>
            {
                _arcadeRefreshing = false;
                // A result that arrives after the profile changed is
                // somebody else's library and somebody else's sharing list.
                if (epoch != _profileEpoch || !ReferenceEquals(sharing, _sharing)) return;
                // Only the digests are kept, so the redraw below fires when the list changes in
                // content or order, not when the same cards come back as new objects.
                var before = _remoteGames.Select(g => g.Card.Sha256).ToList();
                // Games already in the local library are filtered out here, so a card appears only
                // for what this computer lacks or holds an older copy of.
                _remoteGames = sharing.Missing(LibraryGames());
                if (note is not null) SetStatus(note);
                if (!before.SequenceEqual(_remoteGames.Select(g => g.Card.Sha256)) &&
                    Active is { Page: null, Game: null, BuiltIn: null })
                {
                    RenderAll(navigated: false);
                }
            });
        });
    }

    Control SharingBar()
    {
        var sharing = EnsureSharing();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Seeding is reported only when both the preference and the live server agree, so a failed
        // start reads as "could not start".
        bool seeding = _shareGames && (sharing?.IsSeeding ?? false);
        row.Children.Add(Btn("ADD A GAME…", OpenWizard, primary: true));
        row.Children.Add(Btn(_shareGames ? "SHARING: ON" : "SHARING: OFF", ToggleSharing, primary: _shareGames));
        row.Children.Add(T(_shareGames
                ? (seeding ? "this computer hands the games it has to people who click them" : "sharing is on but could not start")
                : "this computer does not hand games to anyone",
                           9, Muted, true));
        ToolTip.SetTip(row, "When on, this computer answers requests for the games it holds over an " +
            "encrypted connection pinned to its own key, and tells the registry it can. " +
            "It listens on one port, and only ever serves game files. Turn it off and it stops.");
        return row;
    }

    void ToggleSharing()
    {
        if (!_session.IsUnlocked) { _lockOverlay.IsVisible = true; return; }
        var sharing = EnsureSharing();
        _shareGames = !_shareGames;
        if (_shareGames) StartServing();
        else { sharing?.StopSeeding(); _announceTimer?.Stop(); }
        SaveArcadePrefs();
        SetStatus(_shareGames ? "sharing games from this computer" : "no longer sharing games from this computer");
        RenderAll(navigated: false);
    }

    Control RemoteCard(RemoteGame remote)
    {
        var card = remote.Card;
        var col = new StackPanel { Spacing = 3 };
        col.Children.Add(T(card.Title, 13, Text, bold: true));
        col.Children.Add(T(card.Tagline.Length > 0 ? card.Tagline : "a WebAssembly game", 9.5, Muted).WithWrap());
        string verb = remote.IsUpdate ? "UPDATE" : "DOWNLOAD";
        // Same rounding as local cards: sizes under 1024 bytes show 1 KB.
        string cost = $"{verb} · {Math.Max(1, card.Size / 1024)} KB · {(card.Sources == 1 ? "1 source" : card.Sources + " sources")}";
        col.Children.Add(T(cost, 8.5, card.Accent, true));
        col.Children.Add(T("@" + card.Author, 8.5, Muted, true));

        var tile = new Border
        {
            Width = 188, Height = 110,
            Margin = new Thickness(0, 0, 8, 8),
            // Deliberately dimmer than a local game: it is not here yet,
            // and nothing about it should suggest otherwise.
            Background = C("#0d1620"),
            BorderBrush = C(card.Accent), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
            Opacity = 0.82, Cursor = new Cursor(StandardCursorType.Hand),
            Child = col,
        };
        tile.PointerPressed += (_, _) => OpenGameDownload(remote);
        ToolTip.SetTip(tile, "Not on this computer yet. Click to download it from whoever has it.");
        return tile;
    }

    /// <summary>
    /// One button, shown only for a game that runs, is not shared yet,
    /// and sits in the games folder. For anything else the answer is no
    /// button at all.
    /// </summary>
    Control? PublishButton(GameEntry game)
    {
        if (_sharing is null || game.Error != null || game.Card != null) return null;
        // The compare ignores case.
        if (!Path.GetFullPath(game.Folder).StartsWith(Path.GetFullPath(_sharing.GamesRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
        var button = Btn("SHARE THIS GAME", () => _ = PublishLibraryGameAsync(game), primary: true);
        button.FontSize = 7.5;
        button.Padding = new Thickness(6, 1);
        button.Height = 20;
        ToolTip.SetTip(button, "Publish this game's card to the registry so other computers can download it from yours.");
        return button;
    }

    /// <summary>
    /// The other end of the same action. Only ever offered on a game
    /// that was shared, so the answer for the rest is no button at all,
    /// not a button that refuses.
    /// </summary>
    Control StopSharingButton(GameEntry game)
    {
        var button = Btn("STOP SHARING", () => _ = UnpublishLibraryGameAsync(game), primary: false);
        button.FontSize = 7.5;
        button.Padding = new Thickness(6, 1);
        button.Height = 20;
        ToolTip.SetTip(button, "Remove this game's card from the registry so nobody new can download it. It stays on this computer, and on any computer that already has it.");
        return button;
    }

    async Task UnpublishLibraryGameAsync(GameEntry game)
    {
        var sharing = EnsureSharing();
        if (sharing is null) { _lockOverlay.IsVisible = true; return; }
        try
        {
            // ConfigureAwait(true) returns to the UI thread, which SetStatus and RenderAll below
            // need.
            await sharing.UnpublishAsync(game).ConfigureAwait(true);
            SetStatus(game.Title + " is no longer shared; it stays on this computer");
            RenderAll(navigated: false);
        }
        catch (Exception e) when (e is GameRegistryException or GameCardException or HttpRequestException or TaskCanceledException)
        {
            SetStatus("could not stop sharing · " + e.Message);
        }
    }

    async Task PublishLibraryGameAsync(GameEntry game)
    {
        var sharing = EnsureSharing();
        if (sharing is null) { _lockOverlay.IsVisible = true; return; }
        SetStatus("publishing " + game.Title + " …");
        try
        {
            var card = await sharing.PublishAsync(game).ConfigureAwait(true);
            SetStatus($"{game.Title} is in the registry (version {card.Version}); other computers can now download it from this one");
            // The Arcade now lists it under its own key rather than as
            // someone else's download, so the cache it was measured
            // against has to be told, and the listing redrawn.
            RefreshArcadeSoon(force: true);
            RenderAll(navigated: false);
        }
        catch (Exception e) when (e is GameRegistryException or GameCardException or GameRejectedException or HttpRequestException or TaskCanceledException)
        {
            SetStatus("could not publish · " + e.Message);
        }
    }

    void OpenGameDownload(RemoteGame remote)
    {
        // Getting code off the network is the same question as running a
        // page from it, and the answer is the same: no while it is locked.
        if (!_session.IsUnlocked)
        {
            _lockOverlay.IsVisible = true;
            SetStatus("unlock the profile to download games");
            return;
        }
        // The log is cleared before the sheet is built so it never shows lines from a previous
        // download.
        _gameLog.Clear();
        RebuildGameSheet(remote, downloading: false);
        _gameOverlay.IsVisible = true;
    }
}
