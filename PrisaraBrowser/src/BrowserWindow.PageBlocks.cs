/*
 * Turns parsed page blocks into Avalonia controls for a browser tab, and handles the on-demand
 * decryption of sealed text, image and inline-HTML blobs. AddBlock dispatches each block by kind
 * to a builder. Some builders show a locked card whose button calls an Unlock method; that method
 * asks _session to decrypt, stores the result in the tab's Unlocked/Texts/Images/Visuals
 * collections, rebuilds the whole page through BuildPage and restores the scroll offset. The next
 * build then finds the stored plaintext and renders it. ClearImages releases that per-tab
 * decrypted state, and OpenStoryEditor uses it before replacing the page with a fresh story draft.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Prisara.Core.Ads;
using Prisara.Core.Documents;
using Prisara.Core.Markup;
using Prisara.Core.Registry;
using Prisara.Core.Session;

namespace Prisara.Browser;

public sealed partial class BrowserWindow
{
    private void AddBlock(StackPanel stack, BrowserTab tab, PageBlock block)
    {
        // Block kinds without a case here add nothing to the stack, so such a block is silently
        // skipped rather than raising an error.
        switch (block.Kind)
        {
            case BlockKind.Heading:
                // Font size falls by level: 1 gives 23, 2 gives 18, 3 gives 15, and any other
                // level, including 0 or 4 and above, gives 13.
                var heading = T(block.Text ?? "", block.Level == 1 ? 23 : block.Level == 2 ? 18 : block.Level == 3 ? 15 : 13, Text, false, true);
                heading.TextWrapping = TextWrapping.Wrap;
                // Levels 1 and 2, and any lower number, get a 14-unit top margin; all other levels
                // get 8.
                heading.Margin = new Thickness(0, block.Level <= 2 ? 14 : 8, 0, 0);
                stack.Children.Add(heading); break;
            case BlockKind.Paragraph:
                var para = T(block.Text ?? "", 13.5, "#c5d3e2", false, false);
                para.TextWrapping = TextWrapping.Wrap;
                para.LineHeight = 21;
                stack.Children.Add(para); break;
            case BlockKind.Code:
                stack.Children.Add(Box(block.Text ?? "", Green, "#0a121a", true)); break;
            case BlockKind.Quote:
                stack.Children.Add(new Border { BorderBrush = C(Accent), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 2, 0, 2), Child = T(block.Text ?? "", 13, "#a9bdd2", false, false) }); break;
            case BlockKind.Divider:
                stack.Children.Add(new Border { Height = 1, Background = C(Line) }); break;
            case BlockKind.Button:
                // The label is lower-cased only for matching. Any label containing "lock" in any
                // case is wired to LockSession; every other button gets an empty action and does
                // nothing when clicked.
                var al = (block.Text ?? "").ToLowerInvariant();
                var ab = Btn(block.Text ?? "action", al.Contains("lock") ? new Action(LockSession) : () => { }, false);
                ab.HorizontalAlignment = HorizontalAlignment.Left;
                stack.Children.Add(ab); break;
            case BlockKind.Blob:
                stack.Children.Add(BuildBlob(tab, block)); break;
            case BlockKind.Image:
                stack.Children.Add(BuildImage(tab, block)); break;
            case BlockKind.Html:
                stack.Children.Add(BuildHtml(tab, block)); break;
            case BlockKind.Ad:
                stack.Children.Add(BuildAd(block)); break;
            case BlockKind.File:
                stack.Children.Add(BuildFile(block)); break;
            case BlockKind.Game:
                stack.Children.Add(BuildGame(tab, block)); break;
            case BlockKind.Shop:
                stack.Children.Add(BuildShop(tab, block)); break;
        }
    }

    private Control BuildBlob(BrowserTab tab, PageBlock block)
    {
        // A block with no Id falls back to "blob", and that same key is used for the unlocked
        // lookup and for the UNLOCK call.
        var id = block.Id ?? "blob";
        // Both conditions must hold to show plaintext: the id must be in Unlocked and its text
        // must be in Texts. UnlockBlob fills both together.
        if (tab.Unlocked.Contains(id) && tab.Texts.TryGetValue(id, out var t))
        {
            var txt = T(t, 12.5, "#d8e5f2", true, false);
            txt.TextWrapping = TextWrapping.Wrap;
            return new Border { Background = C("#0e1a15"), BorderBrush = C("#245437"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Child = new StackPanel { Spacing = 7, Children = { T(id + " · UNLOCKED · " + (block.Mime ?? "text/plain"), 9.5, Green, false, true), txt } } };
        }
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var inner = new StackPanel { Spacing = 2 };
        inner.Children.Add(T(id + " · " + (block.Protected ? "PROTECTED BLOB" : "SEALED BLOB"), 10.5, Amber, false, true));
        inner.Children.Add(T($"{block.Mime ?? "application/octet-stream"} · {block.Bytes} bytes · AES-256-GCM" + (block.Protected ? " · needs this site's access key" : ""), 9.5, Muted, false, false));
        TextBox? key = null;
        // The password box exists only for protected blobs. For sealed blobs key stays null, so
        // the UNLOCK lambda passes a null access key.
        if (block.Protected) { key = Input("", "access key"); key.PasswordChar = '•'; key.Margin = new Thickness(0, 6, 0, 0); inner.Children.Add(key); }
        row.Children.Add(inner);
        var b = Btn("UNLOCK", () => UnlockBlob(tab, id, key?.Text), true); b.Height = 28; row.Children.Add(b); Grid.SetColumn(b, 1);
        return new Border { Background = C("#12181f"), BorderBrush = C("#3a3320"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(13), Child = row };
    }

    // IMG blocks carry the image as a sealed blob: decrypted in memory and
    // displayed entirely inside the engine.
    private Control BuildImage(BrowserTab tab, PageBlock block)
    {
        var id = block.Id;
        // A decoded bitmap is present only after UnlockImage succeeded for this id; otherwise the
        // locked card below is built.
        if (id != null && tab.Images.TryGetValue(id, out var bmp))
        {
            var frame = new StackPanel { Spacing = 6 };
            frame.Children.Add(new Image { Source = bmp, Stretch = Stretch.Uniform, MaxHeight = 430, HorizontalAlignment = HorizontalAlignment.Left });
            frame.Children.Add(T(block.Text ?? "", 9, Muted, false, false));
            return new Border { Background = C("#0b1219"), BorderBrush = C(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(8), Child = frame };
        }
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var inner = new StackPanel { Spacing = 2 };
        // A null Id means there is no blob to decrypt, so the card only explains that remote
        // images are not fetched.
        inner.Children.Add(T(id == null ? "REMOTE IMAGE" : id + " · SEALED IMAGE", 10.5, Amber, false, true));
        inner.Children.Add(T(id == null ? "External images are not fetched; a sealed package carries its own image blob." : $"sealed image · {block.Bytes} bytes · AES-256-GCM", 9.5, Muted, false, false));
        row.Children.Add(inner);
        // No unlock button is offered for an id-less image, because UnlockImage needs a blob id.
        if (id != null)
        {
            var b = Btn("UNLOCK IMAGE", () => UnlockImage(tab, id), true);
            b.Height = 28;
            row.Children.Add(b);
            Grid.SetColumn(b, 1);
        }
        return new Border { Background = C("#12181f"), BorderBrush = C("#3a3320"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(13), Child = row };
    }

    private Control BuildAd(PageBlock block)
    {
        try
        {
            // All four placement fields must be non-blank. The exception is caught below like any
            // failure from NicklesSlot, so the page always gets a card instead of an error.
            if (string.IsNullOrWhiteSpace(block.Publisher) || string.IsNullOrWhiteSpace(block.Site) ||
                string.IsNullOrWhiteSpace(block.Space) || string.IsNullOrWhiteSpace(block.Token))
            {
                throw new KmlException("The ad block is incomplete.");
            }
            var placement = new NicklesPlacement(block.Publisher, block.Site, block.Space, block.Token);
            var slot = _session.NicklesSlot(placement);
            return BuildAdCard(slot);
        }
        catch (Exception ex)
        {
            // The fallback card shows the exception message inline in amber, so a bad ad block or
            // a failing slot lookup is visible on the page.
            return new Border
            {
                Background = C("#12181f"),
                BorderBrush = C("#3a3320"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10),
                Child = T("AD · unavailable · " + ex.Message, 9.5, Amber, true, false).WithWrap(),
            };
        }
    }

    private Control BuildAdCard(NicklesSlot slot)
    {
        var creative = slot.Creative;
        var stack = new StackPanel { Spacing = 5 };
        // The four columns are badge, network label, bucket label and an empty trailing column.
        // Child controls not given a column stay in column 0.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        var badge = Pill("AD", "#0b0b0b", Amber);
        header.Children.Add(badge);
        var net = T("NCKL", 8.5, Muted, true, false);
        net.VerticalAlignment = VerticalAlignment.Center;
        net.Margin = new Thickness(7, 0, 0, 0);
        header.Children.Add(net);
        Grid.SetColumn(net, 1);
        var bucket = T("bucket " + slot.Bucket, 7.5, Muted, true, false);
        bucket.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(bucket);
        Grid.SetColumn(bucket, 2);
        stack.Children.Add(header);
        var head = T(creative.Headline, 15, Text, false, true);
        head.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(head);
        var support = T(creative.Support, 9.5, Muted, false, false);
        support.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(support);
        // Shows at most the first 8 characters of the signature. A 5-character signature is shown
        // whole, because Math.Min keeps the slice within bounds.
        stack.Children.Add(T("AD · publisher " + slot.Signature[..Math.Min(8, slot.Signature.Length)], 7.5, Muted, true, false));
        var card = new Border
        {
            Width = 260,
            MinHeight = 140,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = C("#0b1219"),
            BorderBrush = C(creative.Accent),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = true,
            Child = stack,
        };
        // The tooltip reveals the destination before any click, and the confirmation text repeats
        // it.
        ToolTip.SetTip(card, creative.Dest);
        card.PointerPressed += (_, e) =>
        {
            // Presses that start on a Button inside the card are ignored, so nested buttons do not
            // also trigger the ad prompt.
            if (e.Source is Button) return;
            PromptAd(creative);
        };
        // Keyboard access to the advertiser link, same confirmation gate.
        card.KeyDown += (_, e) =>
        {
            // Only Enter opens the prompt, and it is marked handled so the key does not travel
            // further.
            if (e.Key != Key.Enter || e.Source is Button) return;
            e.Handled = true;
            PromptAd(creative);
        };
        return card;
    }

    private void PromptAd(NicklesCreative creative)
    {
        // _pendingSite is cleared so the overlay holds only this external destination as the
        // pending target.
        _pendingSite = null;
        _pendingExternal = creative.Dest;
        _confirmTitle.Text = "AD · LEAVE THE SEALED LANE?";
        _confirmOpen.Content = "OPEN IN SYSTEM BROWSER";
        _confirmText.Text = $"{creative.Headline}\n{creative.Support}\n\n{creative.Dest}\n\n" +
            "This NCKL slot measured no impression and stored no click. The link goes straight to the " +
            "advertiser; your IP and normal browser identity are visible to them, not to the sealed session.";
        // Nothing is opened here; showing the overlay hands the decision to its buttons.
        _confirmOverlay.IsVisible = true;
    }

    private Control BuildHtml(BrowserTab tab, PageBlock block) => new Border
    {
        Background = C("#0b1219"), BorderBrush = C(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(14),
        Child = _sealedSurface.RenderInlineFragment(
            block.Html ?? "", C(Text), C(Muted), C(Accent), Sans, Mono, 12,
            tab.Visuals, ids => UnlockHtmlVisual(tab, ids)),
    };

    private void UnlockImage(BrowserTab tab, string id)
    {
        try
        {
            // The offset is captured before the rebuild so the reader's position can be put back
            // afterwards.
            var scroll = _contentScroll.Offset;
            var bytes = _session.UnlockBlobBytes(id);
            try
            {
                using var stream = new MemoryStream(bytes);
                // Any earlier bitmap stored under the same id is overwritten, not disposed.
                tab.Images[id] = new Bitmap(stream);
            }
            finally
            {
                // The decrypted bytes are zeroed whether or not decoding succeeded. From here on
                // the image exists only as the decoded Bitmap.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
            _pageHost.Child = BuildPage(tab);
            // The restore is posted to the UI dispatcher, so it runs after this handler returns
            // and the rebuilt page is in place.
            Dispatcher.UIThread.Post(() => _contentScroll.Offset = scroll);
            SetStatus("image " + id + " opened · sealed blob decrypted in memory");
        }
        catch (Exception ex)
        {
            SetStatus("image failed · " + ex.Message);
        }
    }

    private void UnlockHtmlVisual(BrowserTab tab, IReadOnlyList<string> ids)
    {
        try
        {
            var scroll = _contentScroll.Offset;
            var doc = _session.Document;
            foreach (var id in ids)
            {
                // Ids already unlocked are skipped, so asking again does not decrypt twice.
                if (tab.Visuals.ContainsKey(id)) continue;
                // The loop stops at the first missing or non-image id. Ids stored before it stay
                // in tab.Visuals, but the page is not rebuilt and only the failure status is
                // shown.
                if (doc is null || !doc.Blobs.TryGetValue(id, out var blob))
                    throw new KeyNotFoundException($"Blob '{id}' is not part of this document.");
                if (!blob.Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException($"Blob '{id}' is not an image.");
                var bytes = _session.UnlockBlobBytes(id);
                // Unlike UnlockImage, the raw decrypted bytes are kept here with their MIME type;
                // ClearImages zeroes them later.
                tab.Visuals[id] = new HtmlBlockView.UnlockedVisual(blob.Mime, bytes);
            }
            _pageHost.Child = BuildPage(tab);
            Dispatcher.UIThread.Post(() => _contentScroll.Offset = scroll);
            // The status names the id when a single image was opened, and gives a count otherwise,
            // for example "3 sealed inline images opened".
            SetStatus(ids.Count == 1
                ? "sealed inline image " + ids[0] + " opened · decrypted in memory"
                : $"{ids.Count} sealed inline images opened · decrypted in memory");
        }
        catch (Exception ex)
        {
            SetStatus("sealed inline image failed · " + ex.Message);
        }
    }

    private static void ClearImages(BrowserTab tab)
    {
        // Bitmaps are disposed and decrypted inline-image bytes are zeroed before both collections
        // are emptied, so nothing remains referenced from the tab.
        foreach (var b in tab.Images.Values) b.Dispose();
        tab.Images.Clear();
        foreach (var v in tab.Visuals.Values) System.Security.Cryptography.CryptographicOperations.ZeroMemory(v.Bytes);
        tab.Visuals.Clear();
    }

    /// <summary>
    /// Attachments are shown as information only: id, MIME type and size, with no action attached.
    /// </summary>
    private Control BuildFile(PageBlock block) => new Border
    {
        Background = C("#111b26"), BorderBrush = C(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(13),
        Child = new StackPanel { Spacing = 2, Children = { T(block.Id + " · SEALED ATTACHMENT", 10.5, Accent, false, true), T($"{block.Mime ?? "application/octet-stream"} · {block.Bytes} bytes · no download in this slice", 9.5, Muted, false, false) } }
    };

    private void UnlockBlob(BrowserTab tab, string id, string? accessKey = null)
    {
        try
        {
            var scroll = _contentScroll.Offset;
            // A thrown error leaves Unlocked and Texts unchanged, so the locked card with its key
            // box remains for another try.
            var text = _session.UnlockBlob(id, null, accessKey);
            // Adding the id and storing the text together meet both conditions BuildBlob checks
            // before it shows plaintext.
            tab.Unlocked.Add(id);
            tab.Texts[id] = text;
            _pageHost.Child = BuildPage(tab);
            Dispatcher.UIThread.Post(() => _contentScroll.Offset = scroll);
            SetStatus("blob " + id + " opened · plaintext held in RAM only");
        }
        catch (Exception ex)
        {
            SetStatus("blob failed · " + ex.Message);
        }
    }

    // ---------- story editor -------------------------------------------------

    private StoryDraft NewDraft(string host)
    {
        // The host is trimmed and lower-cased first, so " News.RSS " becomes "news.rss" and gets
        // an RSS draft built from RssTemplate. Any other host gets an HTML starter page with a
        // default headline and tags. The date is the local date in yyyy-MM-dd form.
        host = host.Trim().ToLowerInvariant();
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        if (host.EndsWith(".rss", StringComparison.OrdinalIgnoreCase))
            return new StoryDraft { Host = host, Date = date, RssXml = RssTemplate.Example(host, date) };
        return new StoryDraft
        {
            Host = host, Date = date, Author = "you",
            Headline = "Welcome to " + host,
            Html = SiteStarter.Example(host),
            Tags = new[] { "new", "site" },
        };
    }

    private void OpenStoryEditor(BrowserTab tab, string host)
    {
        // With no page loaded, closing the editor returns to HomeUrl; otherwise it returns to the
        // address that was showing.
        tab.ReturnAddress = tab.Page is null ? HomeUrl : tab.Address;
        tab.EditGate = null;
        tab.Draft = NewDraft(host);
        tab.Page = null;
        tab.Error = null;
        tab.Address = "jttp://" + tab.Draft.Host + "/";
        tab.Title = tab.Draft.IsRss ? "next story · " + tab.Draft.Host : "create · " + tab.Draft.Host;
        // The previous page's decrypted texts, bitmaps and inline image bytes are released before
        // the editor renders.
        tab.Unlocked.Clear(); tab.Texts.Clear(); ClearImages(tab);
        RenderAll(true);
        // Focus is posted so it runs after RenderAll has created the editor; _editorFocus may be
        // null, in which case nothing is focused.
        Dispatcher.UIThread.Post(() => _editorFocus?.Focus());
    }
}
