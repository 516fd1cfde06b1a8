/*
 * Shows a game someone else published, downloads it, renders Bitcoin shop blocks and runs the
 * first steps of the add-a-game wizard, all drawn into the shared _gameBody panel of the games
 * overlay. The game sheet and the wizard each clear _gameBody and redraw it from scratch, so
 * whichever ran last owns the overlay. DownloadGameAsync does the transfer off the UI thread and
 * posts progress back as _gameLog entries, redrawing the sheet after each one; _downloadCts lets
 * the STOP button and a newer download cancel it. Shop products keep their payment details in a
 * hidden panel that the BUY button toggles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Prisara.Core.Identity;
using Prisara.Core.Markup;
using Prisara.Core.Session;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    /// <summary>
    /// Rewrites the Games panel for a game that is not on this computer: what it is, what it
    /// is missing, and the Download / Update button. Shown for a game someone else published.
    /// </summary>
    private void RebuildGameSheet(Prisara.Core.Games.RemoteGame remote, bool downloading)
    {
        Prisara.Core.Games.GameCard card = remote.Card;
        _gameBody.Children.Clear();
        // The heading depends only on whether the remote card replaces a game already in the
        // library.
        _gameBody.Children.Add(T((remote.IsUpdate ? "UPDATE A GAME" : "DOWNLOAD A GAME"), 12, "#58a6ff", false, true));
        _gameBody.Children.Add(T(card.Title, 22, Text, false, true));
        if (card.Tagline.Length > 0)
            _gameBody.Children.Add(T(card.Tagline, 11.5, Muted, false, false).WithWrap());

        var facts = new StackPanel { Spacing = 2 };
        facts.Children.Add(T($"by @{card.Author}   ·   publisher key {card.PublisherShort}", 10, Text, true, false));
        // The source count is pluralised by hand: 1 gives "1 computer", 0 or 3 give "0 computers"
        // or "3 computers".
        facts.Children.Add(T($"{card.Size:N0} bytes   ·   version {card.Version}   ·   {(card.Sources == 1 ? "1 computer" : $"{card.Sources} computers")} can send it right now", 10, Muted, true, false));
        // The range slice needs a hash string of at least 16 characters, or it throws.
        facts.Children.Add(T($"sha-256 {card.Sha256[..16]}…", 9, Muted, true, false));
        _gameBody.Children.Add(new Border
        {
            Background = C("#0a121a"),
            BorderBrush = C(Line),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(11, 8),
            Child = facts,
        });

        _gameBody.Children.Add(T("This game is not on this computer. It will be fetched from the computer that published it, or from another person who has already downloaded it, and checked against the publisher's signature before it is kept. It runs in the sandbox: no network, no files, no clock. Nothing is sent to the publisher.", 10, Muted, false, false)
            .WithWrap());
        // A warning only; the download button below is still offered when no source is listed.
        if (card.Sources == 0)
            _gameBody.Children.Add(T("No computer is listed as having it at the moment. You can still try; it works if one comes online.", 10, "#f2cc60", false, false).WithWrap());

        // What the transfer and checks reported, tone intact (red stays red).
        foreach ((string text, string tone) in _gameLog)
            _gameBody.Children.Add(new Border
            {
                BorderBrush = C(tone),
                BorderThickness = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(9, 2, 4, 2),
                Child = T(text, 10.5, tone == Text ? "#c9d6e4" : tone, false, false).WithWrap(),
            });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(0, 4, 0, 0) };
        if (!downloading)
        {
            // The label becomes TRY AGAIN whenever the log holds anything, which after a stop or a
            // failure it does. The task is discarded because DownloadGameAsync reports its own
            // outcome.
            row.Children.Add(Btn(_gameLog.Count > 0 ? "TRY AGAIN" : (remote.IsUpdate ? "UPDATE" : "DOWNLOAD"), () => _ = DownloadGameAsync(remote), primary: true));
            // Only hides the overlay; this branch is drawn only when no download is running.
            row.Children.Add(Btn("CANCEL", () => _gameOverlay.IsVisible = false, primary: false));
        }
        else
        {
            row.Children.Add(T("downloading …", 10.5, Accent, true, false));
            // Cancelling the token makes DownloadAsync end with OperationCanceledException, which
            // the handler turns into "Stopped.".
            row.Children.Add(Btn("STOP", () => _downloadCts?.Cancel(), primary: false));
        }
        _gameBody.Children.Add(row);
    }

    private async Task DownloadGameAsync(Prisara.Core.Games.RemoteGame remote)
    {
        // Without a sharing service there is nothing to download from, so the click does nothing.
        var sharing = EnsureSharing();
        if (sharing is null) return;
        // Only one download runs at a time: a newer click cancels the earlier one, whose progress
        // callbacks then stop drawing.
        _downloadCts?.Cancel();
        // A local copy of the source is captured so that callbacks and handlers test this
        // download's token, not one started later.
        var cts = _downloadCts = new System.Threading.CancellationTokenSource();
        _gameLog.Clear();
        RebuildGameSheet(remote, downloading: true);
        try
        {
            // DownloadAsync runs on a worker, and its progress callback may fire there, so each
            // message is posted to the UI thread before it touches _gameLog or the controls.
            var entry = await Task.Run(() => sharing.DownloadAsync(remote.Card, text => Dispatcher.UIThread.Post(() =>
            {
                // Progress that arrives after cancellation is dropped, so a finished or stopped
                // sheet is not redrawn as still downloading.
                if (cts.IsCancellationRequested) return;
                _gameLog.Add((text, Muted));
                RebuildGameSheet(remote, downloading: true);
            }), cts.Token));
            _gameLog.Add(("Downloaded and checked. Opening it …", Green));
            _gameOverlay.IsVisible = false;
            // The list of missing games is recomputed now that the library holds this one.
            _remoteGames = sharing.Missing(LibraryGames());
            SetStatus($"{entry.Title} downloaded · this computer can now share it too");
            // The new game opens only when there is an active tab to show it in.
            if (Active is not null) OpenLibraryGame(Active, entry);
        }
        catch (OperationCanceledException)
        {
            // Earlier progress is cleared, so the redrawn sheet shows only "Stopped." and a TRY
            // AGAIN button.
            _gameLog.Clear();
            _gameLog.Add(("Stopped.", Amber));
            RebuildGameSheet(remote, downloading: false);
        }
        catch (Exception ex) when (ex is Prisara.Core.Games.GameCardException or Prisara.Core.Games.GameRegistryException
            or Prisara.Core.Games.GameRejectedException or HttpRequestException or IOException)
        {
            // The download is over; a progress line still queued must not redraw it as running.
            cts.Cancel();
            // The error message stays in red in the log, and the sheet is redrawn with TRY AGAIN.
            _gameLog.Add((ex.Message, Red));
            RebuildGameSheet(remote, downloading: false);
        }
    }

    // ---- <shop>: sell something for Bitcoin ----------

    /// <summary>A seller's shop block: its products, the payment details and who holds the name.</summary>
    private Control BuildShop(BrowserTab tab, PageBlock block)
    {
        // A missing address becomes an empty string, which every product card then shows and
        // copies.
        var address = block.Address ?? "";
        var panel = new StackPanel { Spacing = 9 };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(T(block.Text ?? "Shop", 15, Text, false, true));
        header.Children.Add(Pill("BITCOIN SHOP", "#58a6ff", "#0b1b2c"));
        if (block.Testnet) header.Children.Add(Pill("TESTNET · NO REAL MONEY", "#f2cc60", "#241f0d"));
        panel.Children.Add(header);

        (string text, string tone) owner = tab?.Ownership?.Verified == true
            ? ("Seller holds this name: VERIFIED OWNER (sealed by the Prisara CA). That proves who runs the page, not that the goods are as described.", "#7ee787")
            : tab?.Ownership?.Owned == true
                ? ("Seller holds a paid title for this name, but it is not CA-sealed yet.", Muted)
                : ("Seller identity is unverified: anyone can publish a page with any address. Pay only people you trust.", "#f2cc60");
        // Verified takes priority over Owned. A null tab, as in the maker's preview, or a tab with
        // no ownership data falls through to the amber unverified warning.
        panel.Children.Add(T(owner.text, 9.5, owner.tone, false, false).WithWrap());

        // Each product gets its own card with its own hidden payment panel.
        foreach (var product in block.Products)
            panel.Children.Add(BuildProductCard(block, product, address));

        panel.Children.Add(T("Prisara shows the address and amount; it cannot send a payment or see one. When you have paid, the seller confirms it and hands over any goods or access key. Bitcoin payments cannot be reversed.", 9, Muted, false, false).WithWrap());

        return new Border
        {
            Background = C("#0f1a14"),
            BorderBrush = C("#245437"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(15),
            Child = panel,
        };
    }

    private Control BuildProductCard(PageBlock shop, ProductInfo product, string address)
    {
        // The payment panel starts hidden, and only the BUY button of this card shows it.
        var panel = new StackPanel { Spacing = 7, IsVisible = false };
        var card = new StackPanel { Spacing = 6 };

        // The name and description take the free width, while the price and the BUY button size to
        // their content.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 10 };
        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(T(product.Name, 13.5, Text, false, true));
        if (product.Description.Length > 0) left.Children.Add(T(product.Description, 11, "#a9bdd2", false, false).WithWrap());
        if (product.BlobId is not null)
            left.Children.Add(T("includes a sealed file · the seller sends you its access key after payment", 9, "#7ee787", false, false));
        row.Children.Add(left);

        var price = new StackPanel { Spacing = 1, HorizontalAlignment = HorizontalAlignment.Right };
        price.Children.Add(T(BtcAmount.Sats(product.PriceSats) + " sats", 13, "#7ee787", false, true));
        price.Children.Add(T(BtcAmount.Btc(product.PriceSats) + " BTC", 9.5, Muted, true, false));
        Grid.SetColumn(price, 1);
        row.Children.Add(price);

        // The lambda captures this card's panel, so each BUY toggles only its own product.
        var buy = Btn("BUY", () => panel.IsVisible = !panel.IsVisible, primary: true);
        buy.Height = 30;
        buy.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(buy, 2);
        row.Children.Add(buy);

        card.Children.Add(row);

        // The same formatted string is shown and copied, so the copied amount matches the
        // displayed one exactly.
        var amount = BtcAmount.Btc(product.PriceSats);
        // The payment link carries the address, the price in sats, the shop title (or "Shop") and
        // the product name.
        var uri = BtcAmount.PaymentUri(address, product.PriceSats,
            shop.Text ?? "Shop", product.Name);
        panel.Children.Add(T($"Send exactly {amount} BTC ({BtcAmount.Sats(product.PriceSats)} sats) to:", 10.5, Text, false, false));
        panel.Children.Add(Box(address, "#9ecbff", "#0a121a", true));
        var copies = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        copies.Children.Add(Btn("COPY ADDRESS", () => CopyText(address, "address"), primary: false));
        copies.Children.Add(Btn("COPY AMOUNT", () => CopyText(amount, "amount"), primary: false));
        copies.Children.Add(Btn("COPY PAYMENT LINK", () => CopyText(uri, "payment link"), primary: true));
        panel.Children.Add(copies);
        panel.Children.Add(T(
            shop.Testnet
                ? "This is a TESTNET address: coins sent here are worth nothing and cannot be spent on the real network."
                : "Check the first and last characters of the address in your wallet before you confirm. For a large amount, send a small test payment first.",
            9.5, shop.Testnet ? "#f2cc60" : Muted, false, false).WithWrap());
        // Shown only for products that carry a sealed file.
        if (product.BlobId is not null)
            panel.Children.Add(T("Your file is the sealed block right under this shop. Paste the access key the seller sends you into its unlock box.",
                9.5, Muted, false, false).WithWrap());

        card.Children.Add(panel);
        return new Border
        {
            Background = C("#101a24"),
            BorderBrush = C("#25415c"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = card,
        };
    }

    /// <summary>A shop as it would look, right now, from the text in the maker's box.</summary>
    private Control ShopPreview(string fragment, string host)
    {
        try
        {
            // The fragment is wrapped in a minimal one-page document so it goes through the same
            // parser as a published page, with the host used as the site.
            var document = Kml.Parse(
                $"<kml v=\"1\" site=\"{host}\"><head><title>preview</title></head><body><page>{fragment}</page></body></kml>", host);
            // Only the first shop in the fragment is previewed, and other blocks are ignored.
            var shop = document.Blocks.FirstOrDefault(block => block.Kind == BlockKind.Shop);
            return shop is null
                ? T("No <shop> found.", 11, "#f2cc60", false, false)
                : BuildShop(null, shop);
        }
        catch (KmlException ex)
        { return T("This shop will not publish yet: " + ex.Message, 11, "#ff7b72", false, false).WithWrap(); }
    }

    private void OpenWizard()
    {
        // Adding a game needs an unlocked profile, so the lock screen is shown instead and the
        // wizard is not created.
        if (!_session.IsUnlocked)
        {
            _lockOverlay.IsVisible = true;
            SetStatus("unlock the profile to add a game");
            return;
        }
        // Called for what it sets up; its result is not used here.
        EnsureSharing();
        // A new wizard reuses the last author name and the current sharing choice.
        _wizard = new Wizard { Author = _lastAuthor, Share = _shareGames };
        RebuildWizard();
        _gameOverlay.IsVisible = true;
    }

    private void CloseWizard() { _wizard = null; _gameOverlay.IsVisible = false; }

    private void RebuildWizard()
    {
        var wizard = _wizard;
        if (wizard is null) return;
        _gameBody.Children.Clear();

        // Progress.
        var steps = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        steps.Children.Add(T("ADD A GAME", 12, "#58a6ff", false, true));
        // Three pills are drawn, and the step is capped at 2 so the working and done screens still
        // light the third. For example, at Step 1 pill 1 is green, pill 2 is blue and pill 3 is
        // muted; at Step 4 pills 1 and 2 are green and pill 3 is blue.
        for (int i = 0; i < 3; i++)
            steps.Children.Add(Pill((i + 1).ToString(),
                i == Math.Min(wizard.Step, 2) ? "#58a6ff" : (wizard.Step > i ? "#7ee787" : Muted),
                i == Math.Min(wizard.Step, 2) ? "#0b1b2c" : "#141d27"));
        _gameBody.Children.Add(steps);

        // Steps 0 to 2 are the user's screens, 3 is the working screen, and any higher value shows
        // the finished screen.
        switch (wizard.Step)
        {
            case 0: BuildStepFile(wizard); break;
            case 1: BuildStepDetails(wizard); break;
            case 2: BuildStepShare(wizard); break;
            case 3: BuildStepWorking(wizard); break;
            default: BuildStepDone(wizard); break;
        }
    }

    private void BuildStepFile(Wizard w)
    {
        _gameBody.Children.Add(T("Choose your game", 20, Text, false, true));
        _gameBody.Children.Add(T("Pick the compiled game, a .wasm file. The browser runs it in the sandbox first, "
            + "to check that it works and to show you what it draws. Nothing is added or sent anywhere yet. "
            + "(New to this? docs/26-game-tutorial.md builds one from scratch.)", 10.5, Muted, false, false).WithWrap());
        // The button is primary only until a file has been chosen.
        var pick = Btn(w.Wasm is null ? "CHOOSE A .WASM FILE…" : "CHOOSE ANOTHER FILE…", () => _ = ChooseGameFileAsync(), primary: w.Wasm is null);
        pick.HorizontalAlignment = HorizontalAlignment.Left;
        pick.Height = 32;
        _gameBody.Children.Add(pick);

        // A problem from the last attempt, such as a failed file choice, is shown in red above the
        // result.
        if (w.Problem is not null) _gameBody.Children.Add(T(w.Problem, 10.5, "#ff7b72", false, false).WithWrap());

        var look = w.Look;
        if (look is not null)
        {
            var body = new StackPanel { Spacing = 5 };
            body.Children.Add(T(w.FileName ?? "game.wasm", 11, Text, true, true));
            if (look.Ok)
            {
                // Size is shown in whole KB, rounded down with a minimum of 1: 500 bytes shows 1
                // KB and 3000 bytes shows 2 KB.
                body.Children.Add(T($"✓ It runs in the sandbox · {Math.Max(1, look.Bytes / 1024)} KB", 10.5, Green, false, false));
                // At 70% or less the line is green; at 70.4% it reads "70.4% … (a lot)" in amber.
                // The format keeps at most one decimal.
                body.Children.Add(T($"✓ A frame uses {look.FramePercent:0.#}% of the instruction budget" + (look.FramePercent <= 70 ? "" : " (a lot)"), 10.5, look.FramePercent <= 70 ? Green : Amber, false, false));
                // When memory grows, no line is shown at all; a growth figure gets no warning of
                // its own here.
                if (look.MemoryGrowth == 0) body.Children.Add(T("✓ Its memory stays steady while it runs", 10.5, Green, false, false));
                foreach (var warn in look.Warnings)
                    body.Children.Add(T("⚠ " + warn, 10, Amber, false, false).WithWrap());

                // What it drew, after a short test run with some keys.
                if (look.Picture is { } rgba)
                    body.Children.Add(PicturePreview(rgba));
                body.Children.Add(T("This is what it drew after a short test run with some key presses.", 9, Muted, false, false));
            }
            else
            {
                body.Children.Add(T("✗ " + look.Error, 10.5, Red, false, false).WithWrap());
            }
            _gameBody.Children.Add(new Border
            {
                Background = C("#0a121a"),
                BorderBrush = C(look.Ok ? "#245437" : "#6b2f2f"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12),
                Child = body,
            });
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(0, 4, 0, 0) };
        // Moving on clears any problem left over from this step.
        var next = Btn("NEXT", () => { w.Step = 1; w.Problem = null; RebuildWizard(); }, primary: true);
        // NEXT stays disabled until a file has been checked and ran in the sandbox; with no check
        // yet, Look is null and the button is off.
        next.IsEnabled = w.Look?.Ok == true;
        buttons.Children.Add(next);
        buttons.Children.Add(Btn("CANCEL", CloseWizard, primary: false));
        _gameBody.Children.Add(buttons);
    }

    /// <summary>What a game drew, shown as it would be on screen.</summary>
    private static Control PicturePreview(byte[] rgba)
    {
        // The buffer must hold at least 240 × 160 × 4 = 153,600 bytes in RGBA order, or the copy
        // below throws.
        const int width = 240, height = 160;
    var bitmap = new Avalonia.Media.Imaging.WriteableBitmap(
            new PixelSize(width, height), new Vector(96, 96),
            Avalonia.Platform.PixelFormat.Rgba8888, Avalonia.Platform.AlphaFormat.Opaque);
        // Lock exposes the bitmap's pixel memory, and disposing the lock releases it.
        using (var locked = bitmap.Lock())
        {
            // Rows can be padded, so copy them one at a time.
            int rowBytes = width * 4;
            // The source rows are packed at 960 bytes each, while the bitmap's rows can be longer,
            // so each row goes to its own offset y × RowBytes.
            for (int y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(rgba, y * rowBytes, locked.Address + y * locked.RowBytes, rowBytes);
        }
        // The image is drawn at 1.5 times its size, 360 × 240.
        var image = new Image { Source = bitmap, Width = width * 1.5, Height = height * 1.5, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        // Nearest-neighbour scaling keeps each game pixel sharp instead of blurring it.
        RenderOptions.SetBitmapInterpolationMode(image, Avalonia.Media.Imaging.BitmapInterpolationMode.None);
        return new Border
        {
            BorderBrush = C(Line),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = image,
        };
    }
}
