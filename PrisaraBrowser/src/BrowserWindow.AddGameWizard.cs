/*
 * Runs the "add a game" wizard: the user picks a compiled .wasm file, the file is inspected on a
 * worker thread, the card text is collected and checked, and then the game is added to the games
 * folder and can also be published. All progress lives on the `_wizard` object. Each step builder
 * appends controls to `_gameBody`, and every user action changes the wizard and then calls
 * `RebuildWizard` to redraw it. Steps are numbered: 1 is the details step, 2 is the share step, 3
 * is the working step and 4 is the done step; BACK from the details step sets step 0. The file
 * also holds the window's palette, fonts, the built-in demo games and the per-tab state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Prisara.Core.Ads;
using Prisara.Core.Documents;
using Prisara.Core.Games;
using Prisara.Core.Markup;
using Prisara.Core.Session;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    // Palette.
    private static readonly string Bg = "#070b10", Panel = "#0c1219", Panel2 = "#101a24", Line = "#203044", Text = "#dbe7f3", Muted = "#8194aa";

    /// <summary>
    /// Each family is a fallback list, so the first font installed on the machine is the one used.
    /// </summary>
    private static readonly FontFamily Mono = new("Consolas, Menlo, monospace");
    private static readonly FontFamily Sans = new("Segoe UI, Inter, Arial, sans-serif");

    // --- ADD A GAME -------------------------------------------------------

    private async Task ChooseGameFileAsync()
    {
        // Captures the current sheet so that, after the awaits below, the code can tell whether
        // the wizard was closed or replaced meanwhile.
        var w = _wizard;
        if (w is null) return;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose your compiled game",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("WebAssembly game") { Patterns = new[] { "*.wasm" } } },
            });
            // A cancelled picker returns an empty list and leaves the wizard untouched.
            if (files.Count == 0) return;
            w.Problem = null;
            byte[] wasm;
            await using (var stream = await files[0].OpenReadAsync())
            {
                // Reading stops one byte past the allowed size, so a huge file is never fully
                // loaded, yet an oversize file still yields more than MaxGameBytes bytes.
                const int cap = Prisara.Core.Games.GameCard.MaxGameBytes + 1;
                using var buffer = new MemoryStream(65536);
                var chunk = new byte[16384];
                int n;
                while ((n = await stream.ReadAsync(chunk, 0, chunk.Length)) > 0)
                {
                    buffer.Write(chunk, 0, n);
                    // The check runs after each 16 KB write, so the array can exceed `cap` by up
                    // to one chunk.
                    if (buffer.Length > cap) break;      // enough to prove it is too big; stop reading
                }
                wasm = buffer.ToArray();
            }
            w.FileName = files[0].Name;
            w.Wasm = wasm;
            // Clearing the previous inspection and setting Busy before the rebuild shows a working
            // state in place of stale results from an earlier file.
            w.Look = null;
            w.Busy = true;
            RebuildWizard();

            // Inspect on a worker thread.
            var look = await Task.Run(() => GameImport.Inspect(wasm));
            // If the user closed the wizard or started a new one during inspection, the result is
            // dropped instead of being written into a sheet that is no longer shown.
            if (!ReferenceEquals(_wizard, w)) return;    // the sheet moved on; do not write into it
            w.Busy = false;
            w.Look = look;
            // Offer the file name, tidied, as a title to start from.
            if (look.Ok && w.Title.Length == 0)
            {
                // A title is only suggested when inspection succeeded and the user has typed none.
                // For example, if SuggestId returns "space-rocks", the dashes become spaces and
                // each word is capitalised, giving "Space Rocks". Empty words from doubled spaces
                // are left as they are so that `x[0]` is never read on them.
                var guess = GameImport.SuggestId(Path.GetFileNameWithoutExtension(w.FileName)).Replace('-', ' ');
                w.Title = guess.Length == 0 ? "" : string.Join(' ', guess.Split(' ')
                    .Select(x => x.Length == 0 ? x : char.ToUpperInvariant(x[0]) + x[1..]));
            }
            RebuildWizard();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only read and permission failures are caught here; they become the message shown on
            // the sheet, and Busy is cleared so the wizard is usable again.
            w.Problem = "Could not read that file: " + ex.Message;
            w.Busy = false;
            RebuildWizard();
        }
    }

    /// <summary>
    /// Builds the details step: text boxes for title, tagline and author, a colour picker, a live
    /// preview of the folder the game will be stored in, and the navigation buttons.
    /// </summary>
    private void BuildStepDetails(Wizard w)
    {
        _gameBody.Children.Add(T("Describe it", 20, Text, false, true));
        _gameBody.Children.Add(T("This is what people see on the card in the arcade.", 10.5, Muted));

        var title = Input(w.Title, "title · up to 40 characters");
        var tagline = Input(w.Tagline, "one line about it · up to 90 characters (optional)");
        var author = Input(w.Author, "your name · up to 24 characters");
        var folder = T("", 9, Muted, true);
        var note = T("", 9.5, Amber);
        // Every keystroke is copied into the wizard, so the text survives any later rebuild.
        // Editing the title or the author also refreshes the folder preview.
        title.TextChanged += (_, _) => { w.Title = title.Text ?? ""; UpdateFolder(); };
        tagline.TextChanged += (_, _) => w.Tagline = tagline.Text ?? "";
        author.TextChanged += (_, _) => { w.Author = author.Text ?? ""; UpdateFolder(); };
        _gameBody.Children.Add(Field("TITLE", title));
        _gameBody.Children.Add(Field("TAGLINE", tagline));
        _gameBody.Children.Add(Field("AUTHOR", author));

        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        AddSwatches();
        _gameBody.Children.Add(Field("COLOUR", swatches));

        _gameBody.Children.Add(folder);
        _gameBody.Children.Add(note);
        // Fills the folder preview and duplicate note once for the values that are already present
        // when the step opens.
        UpdateFolder();
        if (w.Problem != null) _gameBody.Children.Add(T(w.Problem, 10.5, Red).WithWrap());

        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(0, 4, 0, 0) };
        nav.Children.Add(Btn("BACK", () => { w.Step = 0; RebuildWizard(); }));
        nav.Children.Add(Btn("NEXT", () => NextFromDetails(), primary: true));
        nav.Children.Add(Btn("CANCEL", CloseWizard));
        _gameBody.Children.Add(nav);
        // The explicit return separates the step's body from the local helper functions below it.
        return;

        void UpdateFolder()
        {
            // Derives the folder name from the title in the same way that NextFromDetails and
            // FinishWizardAsync do, so the preview matches where the game is actually stored.
            var id = GameImport.SuggestId(w.Title);
            // An empty id means the title has nothing usable for a folder name, so the
            // note asks for letters or numbers instead of naming a path.
            if (id.Length == 0)
            {
                folder.Text = "the name is left out (it has nothing for a file name)";
                note.Text = "Give it a title that uses some letters or numbers.";
            }
            else
            {
                folder.Text = $"stored as  games/{id}/";
                // Looks for an existing game with this id under the session's root and only warns
                // here; nothing is blocked. `_session` must already be set when this step is
                // shown.
                note.Text = GameLibrary.FindById(id, _session!.Paths.Root) != null ? $"You already have a game like that; adding this will replace {w.Title.Trim()} if it is yours." : "";
            }
        }

        void AddSwatches()
        {
            swatches.Children.Clear();
            // These are the same eight colours as SwatchColors.
            foreach (var c in new[] { "#7be0ff", "#ff7a64", "#f2cc60", "#7ee787", "#d2a8ff", "#ffa657", "#79c0ff", "#ff9bce" })
            {
                // The comparison ignores case, so an accent stored as "#7BE0FF" still marks its
                // swatch as chosen.
                var chosen = string.Equals(c, w.Accent, StringComparison.OrdinalIgnoreCase);
                var sw = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                    Background = C(c),
                    BorderBrush = C(chosen ? Bg : "#3a4d63"), BorderThickness = new Thickness(chosen ? 2 : 1),
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                ToolTip.SetTip(sw, c);
                // A click records the colour and redraws only the swatch row, so the text boxes
                // and the caret are left alone.
                sw.PointerPressed += (_, _) => { w.Accent = c; AddSwatches(); };
                swatches.Children.Add(sw);
            }
        }
    }

    /// <summary>Checks the card's text as GameImport will, then moves on to the share step or shows why not.</summary>
    private void NextFromDetails()
    {
        var w = _wizard;
        if (w is null) return;
        try
        {
            // CheckText throws GameCardException when the text is not acceptable. The step only
            // advances when it passes; otherwise the message becomes Problem and the details step
            // is redrawn with the error shown.
            GameImport.CheckText(GameImport.SuggestId(w.Title), w.Title, w.Tagline, w.Author, w.Accent);
            w.Step = 2;
            w.Problem = null;
        }
        catch (GameCardException e) { w.Problem = e.Message; }
        RebuildWizard();
    }

    private void BuildStepShare(Wizard w)
    {
        _gameBody.Children.Add(T("Add it to the arcade", 20, Text, false, true));
        var card = new StackPanel { Spacing = 3 };
        card.Children.Add(T(w.Title, 14, Text, false, true));
        card.Children.Add(T(w.Tagline.Length == 0 ? "a WebAssembly game" : w.Tagline, 10, Muted).WithWrap());
        // Size in whole KB, never shown below 1: a 700-byte file gives 0, which is shown as 1 KB;
        // a 5000-byte file gives 4 KB. With no inspection result the size counts as 0 bytes.
        card.Children.Add(T($"@{w.Author}  ·  {Math.Max(1, (w.Look?.Bytes ?? 0) / 1024)} KB", 9, w.Accent, true));
        _gameBody.Children.Add(new Border
        {
            Padding = new Thickness(12), CornerRadius = new CornerRadius(8), Background = C("#111b26"),
            BorderBrush = C(w.Accent), BorderThickness = new Thickness(1), Child = card,
        });

        var share = new CheckBox { Content = "Share it with everyone", IsChecked = w.Share, FontSize = 12 };
        // The toggle triggers a full rebuild because both the explanatory text and the label of
        // the main button depend on Share.
        share.IsCheckedChanged += (_, _) => { w.Share = share.IsChecked == true; RebuildWizard(); };
        _gameBody.Children.Add(share);

        if (w.Share)
        {
            // The publisher id is fetched once and cached; the fetch is tried again only while the
            // cached value is still null.
            _myPublisherId ??= _sharing?.MyPublisherId();
            // Shows at most the first eight characters of the id, or "?" when none is known.
            _gameBody.Children.Add(T("It is yours. The game is signed with your publisher key (" + (_myPublisherId ?? "?")[..Math.Min(8, (_myPublisherId ?? "?").Length)] + "), so only you can update it or take it down, and everyone who downloads it can see that it came from you and has not been changed. Other computers show it in their arcade and download it from your computer while the browser is open, or from anyone who already has it. Nothing is sent until you press the button.", 10, Muted).WithWrap());
            // The game can still be added and shared while sharing is off; this only warns that
            // this computer will not serve it.
            if (!_shareGames) _gameBody.Children.Add(T("Sharing is switched off on this computer, so people could only get it from computers that already have it. Switch SHARING on in the arcade after adding it.", 10, Amber).WithWrap());
        }
        else
        {
            _gameBody.Children.Add(T("It will only be on this computer. You can share it later from its card in the arcade.", 10, Muted).WithWrap());
        }

        if (w.Problem != null) _gameBody.Children.Add(T(w.Problem, 10.5, Red).WithWrap());

        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(0, 4, 0, 0) };
        nav.Children.Add(Btn("BACK", () => { w.Step = 1; RebuildWizard(); }));
        nav.Children.Add(Btn(w.Share ? "ADD AND SHARE" : "ADD TO MY ARCADE", () => FinishWizardAsync(), primary: true));
        nav.Children.Add(Btn("CANCEL", CloseWizard));
        _gameBody.Children.Add(nav);
    }

    private async Task FinishWizardAsync()
    {
        var w = _wizard;
        var sharing = _sharing;
        // Without a sheet, a sharing service or loaded bytes there is nothing to add, so the
        // method does nothing.
        if (w is null || sharing is null || w.Wasm is null) return;
        // Moves to the working step and clears the log and both problem messages from any earlier
        // attempt.
        w.Step = 3;
        w.Log.Clear();
        w.Problem = null;
        w.ShareProblem = null;
        RebuildWizard();

        var id = GameImport.SuggestId(w.Title);
        try
        {
            // Each log line is followed by a rebuild, so the user sees what is happening before
            // the slower awaited work starts.
            w.Log.Add("Adding it to your games folder …"); RebuildWizard();
            // Adding runs on a worker thread with the trimmed text. The id is the same one that
            // was checked on the details step.
            var entry = await Task.Run(() => GameImport.Add(sharing.GamesRoot, id, w.Wasm!, w.Title.Trim(), w.Tagline.Trim(), w.Author.Trim(), w.Accent));
            w.Result = entry;
            // Remembers the author for later use.
            _lastAuthor = w.Author.Trim();

            if (w.Share)
            {
                w.Log.Add("Signing it with your key and publishing it …"); RebuildWizard();
                // Publishing has its own try, so a publishing failure still leaves the game added.
                // The error goes to ShareProblem and the done step reports it.
                try
                {
                    var card = await sharing.PublishAsync(entry);
                    w.SharedAs = $"{card.PublisherShort}/{card.Id} · version {card.Version}";
                    // The entry the card refers to is the one in the library; point to it so Play works.
                    w.Result = GameLibrary.Scan(GameLibrary.DefaultRoots(_session!.Paths.Root)).FirstOrDefault(g => g.Id == id) ?? entry;
                }
                catch (Exception ex) when (ex is GameRegistryException or GameCardException or HttpRequestException or TaskCanceledException)
                {
                    w.ShareProblem = ex.Message;
                }
            }

            // Goes to the done step and refreshes the arcade and the page, so the new game appears
            // straight away.
            w.Step = 4;
            RefreshArcadeSoon(force: true);
            RenderAll();
            RebuildWizard();
        }
        catch (Exception ex) when (ex is GameCardException or GameRejectedException or IOException or UnauthorizedAccessException)
        {
            // An add failure returns to the share step with the reason, where the user can go back
            // or try again.
            w.Step = 2;
            w.Problem = ex.Message;
            RebuildWizard();
        }
    }

    private void BuildStepWorking(Wizard w)
    {
        _gameBody.Children.Add(T("Working …", 20, Text, false, true));
        // Lists the progress lines written by FinishWizardAsync, oldest first.
        foreach (var line in w.Log) _gameBody.Children.Add(T(line, 10.5, Muted));
    }

    private void BuildStepDone(Wizard w)
    {
        _gameBody.Children.Add(T(w.Title + " is in your arcade", 20, Green, false, true));
        // There are three outcomes: the game was published; sharing was asked for but failed; or
        // the game was kept on this computer only.
        if (w.SharedAs != null)
        {
            _gameBody.Children.Add(T("✓ Shared. Every computer running Prisara can now see it and download it from yours (while the browser is open) or from anyone who has already downloaded it.", 10.5, Text).WithWrap());
            _gameBody.Children.Add(T("your game id: " + w.SharedAs, 9.5, Muted, true));
            _gameBody.Children.Add(T("To update it later, run ADD A GAME again with the new file and the same title; its version goes up. To take it down, use STOP SHARING on its card.", 10, Muted).WithWrap());
        }
        else if (w.Share && w.ShareProblem != null)
        {
            _gameBody.Children.Add(T("It is on this computer, but could not be shared yet: " + w.ShareProblem, 10.5, Amber).WithWrap());
            _gameBody.Children.Add(T("Press SHARE THIS GAME on its card to try again.", 10, Muted));
        }
        else
        {
            _gameBody.Children.Add(T("It is on this computer only. Press SHARE THIS GAME on its card whenever you want to publish it.", 10.5, Muted).WithWrap());
        }
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(0, 4, 0, 0) };
        // PLAY IT is offered only when a library entry exists. It closes the wizard first and then
        // opens the game in the active tab, if there is one.
        if (w.Result is { } done) nav.Children.Add(Btn("PLAY IT", () => { CloseWizard(); if (Active is { } tab) OpenLibraryGame(tab, done); }, primary: true));
        // Starts a new sheet. An inspection still running for the old sheet is then ignored by the
        // reference check in ChooseGameFileAsync.
        nav.Children.Add(Btn("ADD ANOTHER", OpenWizard));
        nav.Children.Add(Btn("CLOSE", CloseWizard));
        _gameBody.Children.Add(nav);
    }

    private static readonly string[] DemoHosts = { "explainer-demo.example", "mesh-lab.custom", "stego-lab.custom", "nickles-testnet.custom", "svg-lab.custom", "sealed-lab.custom", "game-lab.custom", "caverns.custom", "coin-store.example" };

    private void NewsModeOff() => SetNewsMode(false);
    private void NewsModeOn() => SetNewsMode(true);

    /// <summary>
    /// Runs after the screen changes: it fits the window to the screen again, restores keyboard
    /// focus and schedules a screenshot.
    /// </summary>
    private void OnScreenChanged(object? sender, EventArgs e)
    {
        FitToScreen();
        // After each relayout, put the caret where the user will type.
        if (_lockOverlay.IsVisible)
        {
            // While the lock overlay is visible, focus goes to the profile name box when a profile
            // is being created, and to the PIN box otherwise.
            if (_profileCreateMode) _profileNameBox.Focus();
            else _pinBox.Focus();
        }
        ScheduleScreenshot();
    }

    /// <summary>
    /// Every property is nullable, so a value that was never set stays null.
    /// </summary>
    private sealed class ChatPrefs
    {
        public string? Username { get; set; }
        public string? Pin { get; set; }
        public List<string>? Blocked { get; set; }
        public Dictionary<string, string>? KeyPins { get; set; }
        public string? SigningKey { get; set; }
    }

    /// <summary>
    /// Playable marks whether the demo can be started from the arcade.
    /// </summary>
    private sealed record HomeGame(string Id, string Title, string Tagline, string Author, string Meta, string Accent, bool Playable);

    // The arcade's built-in demo games.
    private static readonly HomeGame[] HomeGames =
    {
        new("tic-tac-toe", "TIC-TAC-TOE", "three in a row", "you", "PLAYABLE · native demo", "#78c8c8", true),
        new("memory", "MEMORY", "match the pairs", "arcade", "PLAYABLE · OFFLINE", "#ff7a64", true),
    };

    /// <summary>
    /// The same colour order is used by the swatch row on the details step.
    /// </summary>
    private static readonly string[] SwatchColors = { "#7be0ff", "#ff7a64", "#f2cc60", "#7ee787", "#d2a8ff", "#ffa657", "#79c0ff", "#ff9bce" };

    private sealed partial class BrowserTab
    {
        /// <summary>
        /// Marked non-null with `null!`, so it must be assigned right after the tab is created.
        /// </summary>
        public PageView Page { get; set; } = null!;
        public bool Verified { get; set; }
        public OwnershipStatus? Ownership { get; set; }
        public string? Transport { get; set; }
        public string? TransportFingerprint { get; set; }
        public StoryDraft? Draft { get; set; }
        public string? BuiltIn { get; set; }             // built-in route ("overview" or "publisher"), else null
        public string? EditGate { get; set; }            // a reason this site only shows, never writes
        public NicklesPublisher? PublisherResult { get; set; }
        public string? Game { get; set; }
        /// <summary>
        /// The nine board cells; '\0' marks an empty cell.
        /// </summary>
        public char[]? TttBoard { get; set; }             // 9, '\0' (empty), 'X' or 'O'
        public int[]? MemoryDeck { get; set; }            // 16 cards, card number = colour index
        public bool[]? MemoryFaceUp { get; set; }         // 16
        public bool[]? MemoryMatched { get; set; }        // 16
        public int MemoryMoves { get; set; }
        /// <summary>
        /// While this is true, a non-matching pair is still face up and waiting to be turned back
        /// over.
        /// </summary>
        public bool MemoryResolving { get; set; }         // a non-matching pair waiting to turn back over
        public string? Error { get; set; }
    }
}
