/*
 * Builds the content views a browser tab can show: the page or RSS story editor for a tab's draft,
 * the error page, the home start page and its ad slot. Every editor input writes its text back
 * into the tab's draft on each change, so the draft always holds what is on screen. Image and
 * page-box edits also redraw the preview through ApplyPagePreview. That method reads the shared
 * _pagePreview field and the active tab's draft. Publishing passes the draft to the session,
 * clears it and navigates to the new address; cancelling clears it and returns to the tab's
 * address.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Svg.Skia;
using Avalonia.Threading;
using Prisara.Core.Session;
using SkiaSharp;
using Svg.Skia;
using Avalonia.Interactivity;
namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    /// <summary>
    /// Expects tab.Draft to be set. An RSS draft gets a single XML box; any other draft gets the
    /// headline, image, page-box, tag and text form. Both layouts share the action row at the end.
    /// </summary>
    private Control BuildEditor(BrowserTab tab)
    {
        var draft = tab.Draft!;
        // Loads the local registry and resolves the draft's host. A non-null record means the name
        // is already registered, which picks the "NEW PAGE" wording over "FREE PAGE · NAME NOT
        // FOUND".
        bool exists = Prisara.Core.Registry.LocalRegistry.Resolve(Prisara.Core.Registry.LocalRegistry.LoadOrEmpty(_session.Paths), draft.Host) is not null;
        var p = new StackPanel { Spacing = 12, MaxWidth = 900, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(42, 30, 42, 60) };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        top.Children.Add(Pill("jttp://" + draft.Host + "/", Accent, "#0b1b2c"));
        top.Children.Add(Pill(draft.IsRss ? "RSS STORY TEMPLATE" : (exists ? "NEW PAGE" : "FREE PAGE · NAME NOT FOUND"), Amber, "#241f0d"));
        p.Children.Add(top);
        p.Children.Add(T(draft.IsRss ? "Next story for " + draft.Host : (exists ? "New page for " : "Create ") + draft.Host, 27, Text, false, true));
        p.Children.Add(T(draft.IsRss ? "Fill in the RSS XML template. Publishing seals the story, notifies Pinwheel, and puts it in the screen-two feed. Readers who find the tags can fetch this article from your device over the RSA + AES-GCM tunnel." : exists ? "This page already exists. Edit the inline HTML/SVG, headline, or tags and publish a new version." : "A complete example page has already been made for this name. Change the drawing, words, headline, and tags to learn how a sealed site works; publish when it feels like yours.", 11.5, Muted).WithWrap());
        if (draft.IsRss)
        {
            // The ??= stores the example template in the draft the first time, so later rebuilds
            // show the same text instead of a fresh template.
            var xml = Input(draft.RssXml ??= Prisara.Core.Documents.RssTemplate.Example(draft.Host, draft.Date), "");
            xml.AcceptsReturn = true; xml.TextWrapping = TextWrapping.Wrap; xml.FontFamily = Mono; xml.FontSize = 11; xml.Height = 460; xml.TextChanged += (_, _) => tab.Draft!.RssXml = xml.Text ?? "";
            _editorFocus = xml;
            p.Children.Add(Field("RSS XML · fill in the one <item>", xml));
            p.Children.Add(T("The XML is the source of truth for an RSS story. <title>, <description>, <category>, <pubDate>, <location>, and the optional <enclosure url=\"…\"> are read at publish time. Keep it as XML; RSS has no inline SVG/HTML.", 9, Muted).WithWrap());
        }
        else
        {
        var headline = Input(draft.Headline, "headline · one line, this is the page title"); headline.FontSize = 15; headline.Height = 34; headline.TextChanged += (_, _) => tab.Draft!.Headline = headline.Text ?? ""; _editorFocus = headline;
        p.Children.Add(Field("HEADLINE", headline));
        // Author takes the remaining width; date is fixed at 150 and location at 180.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,150,180"), ColumnSpacing = 8 };
        var author = Input(draft.Author, "author"); author.TextChanged += (_, _) => tab.Draft!.Author = author.Text ?? "";
        var date = Input(draft.Date, "yyyy-MM-dd"); date.TextChanged += (_, _) => tab.Draft!.Date = date.Text ?? "";
        var location = Input(draft.Location, "location"); location.TextChanged += (_, _) => tab.Draft!.Location = location.Text ?? "";
        // Column assignment is by child index, so it depends on the add order: author at 0 stays
        // in column 0, date at 1 goes to column 1, location at 2 goes to column 2.
        row.Children.Add(Field("AUTHOR", author)); row.Children.Add(Field("DATE", date)); Grid.SetColumn(row.Children[1], 1);
        row.Children.Add(Field("LOCATION", location)); Grid.SetColumn(row.Children[2], 2);
        p.Children.Add(row);
        // Blank or whitespace-only text is stored as null, and anything else is trimmed before
        // storing. The preview is redrawn on every change.
        var image = Input(draft.ImagePath ?? "", "image path · PNG/JPEG/GIF/WebP/SVG"); image.TextChanged += (_, _) => { tab.Draft!.ImagePath = string.IsNullOrWhiteSpace(image.Text) ? null : image.Text!.Trim(); ApplyPagePreview(); };
        // The task from BrowseImage is discarded, not awaited, so the click handler returns before
        // the picker closes.
        var browse = Btn("BROWSE", () => _ = BrowseImage(draft, image), false); browse.Height = 32;
        var imageRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        imageRow.Children.Add(image); imageRow.Children.Add(browse); Grid.SetColumn(browse, 1);
        p.Children.Add(Field("IMAGE · sealed attachment", imageRow));
        // A preview is attempted only when the path names an existing file. A file the Bitmap
        // constructor cannot decode ends in the catch, which shows a note instead of the image.
        if (!string.IsNullOrWhiteSpace(draft.ImagePath) && File.Exists(draft.ImagePath))
        {
            try
            {
                var pic = new Image { Source = new Bitmap(draft.ImagePath), MaxHeight = 190, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform };
                p.Children.Add(new Border { Background = C("#0b1219"), BorderBrush = C(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Child = pic });
            }
            catch (Exception)
            {
                p.Children.Add(T("The selected image could not be previewed (unsupported format).", 9.5, Amber));
            }
        }
        var visual = Input(draft.Html ?? "", "<div>…</div> or <svg xmlns=\"http://www.w3.org/2000/svg\">…</svg>");
        visual.AcceptsReturn = true; visual.TextWrapping = TextWrapping.Wrap; visual.FontFamily = Mono; visual.FontSize = 11; visual.Height = 320;
        // A fresh preview control is made on each rebuild and must be assigned before the handler
        // and the first ApplyPagePreview call. Otherwise those would draw into a stale control or
        // return early on null.
        _pagePreview = new ContentControl();
        visual.TextChanged += (_, _) => { tab.Draft!.Html = visual.Text; ApplyPagePreview(); };
        // Draws the draft's current page box once, so the preview is filled before the first
        // keystroke.
        ApplyPagePreview();
        var startFrom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        startFrom.Children.Add(T("START FROM", 9.5, Muted, true));
        // Each starter button replaces draft.Html and rebuilds the view, so the page-box text and
        // preview show the new template.
        startFrom.Children.Add(Btn("PAGE EXAMPLE", () => LoadDraftTemplate(tab, "pagebox"), false));
        startFrom.Children.Add(Btn("SHOP · SELL FOR BITCOIN", () => LoadDraftTemplate(tab, "shop"), true));
        p.Children.Add(startFrom);
        p.Children.Add(Field("PAGE · INLINE HTML / SVG, or a <shop> to sell for Bitcoin · no CSS, no scripts, no external requests", visual));
        p.Children.Add(Field("PREVIEW · change the code and this updates", new Border { Background = C("#0b1219"), BorderBrush = C(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Child = _pagePreview }));
        p.Children.Add(T("A <shop> lists products with a price in satoshis and the Bitcoin address that gets paid; the address checksum is checked before you can publish. A working example is already here: change the drawing and text to learn the format. Pasted data-URL images are extracted and sealed; a sealed image shows an unlock button until clicked. Scripts, forms, event handlers, stylesheets, and remote URLs are removed before rendering.", 9, Muted).WithWrap());
        // Tags are re-parsed through SplitTags on every change, so the draft holds the normalized
        // list, not the raw text.
        var tags = Input(string.Join(", ", draft.Tags), "tags · comma separated, at least one"); tags.TextChanged += (_, _) => tab.Draft!.Tags = SplitTags(tags.Text ?? "");
        p.Children.Add(Field("TAGS", tags));
        var body = Input(draft.Body, "optional text below the page"); body.AcceptsReturn = true; body.TextWrapping = TextWrapping.Wrap; body.FontFamily = Mono; body.FontSize = 12; body.Height = 150; body.TextChanged += (_, _) => tab.Draft!.Body = body.Text ?? "";
        p.Children.Add(Field("TEXT · optional", body));
        }
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var create = Btn(draft.IsRss ? "PUBLISH STORY" : "CREATE NAME", () => PublishDraft(tab), true); create.Height = 34;
        // Drops the draft before navigating, so the tab leaves editing for its address.
        var cancel = Btn("CANCEL", () => { tab.Draft = null; NavigateToActive(tab.Address); }, false); cancel.Height = 34;
        actions.Children.Add(create); actions.Children.Add(cancel); p.Children.Add(actions);
        p.Children.Add(T(draft.IsRss ? "rss xml: item title · author · pubDate · location · description · category · enclosure" : "example page: headline · tags · inline HTML/SVG · optional text and image", 9, Muted, true));
        return new Border { Child = p };
    }

    /// <summary>
    /// Preview control of the most recently built page editor. It is null until one is built, and
    /// building the RSS layout leaves it unchanged.
    /// </summary>
    private ContentControl? _pagePreview;

    /// <summary>Draws the active draft's page box into the editor's preview: a shop as its cards, anything else as the sealed surface renders it.</summary>
    private void ApplyPagePreview()
    {
        // Does nothing when no page editor has been built or the active tab has no draft.
        if (_pagePreview is null || Active?.Draft is not { } draft) return;
        var html = draft.Html?.Trim() ?? "";
        // The check runs after trimming and ignores case. "  <SHOP …>" becomes shop cards, while
        // "<div><shop>…" goes to the inline fragment renderer.
        _pagePreview.Content = html.StartsWith("<shop", StringComparison.OrdinalIgnoreCase)
            ? ShopPreview(html, draft.Host)
            : _sealedSurface.RenderInlineFragment(html, C(Text), C(Muted), C(Accent), Sans, Mono, 12);
    }

    /// <summary>Replaces the page box with a starter: "pagebox" for the example page, "shop" for the shop.</summary>
    private void LoadDraftTemplate(BrowserTab tab, string kind)
    {
        if (tab.Draft is not { } draft) return;
        // Any kind other than "shop", including "pagebox", loads the example page.
        draft.Html = kind == "shop" ? Prisara.Core.Documents.SiteStarter.ShopExample(draft.Host) : Prisara.Core.Documents.SiteStarter.Example(draft.Host);
        RenderAll();
    }

    /// <summary>
    /// Publishes the tab's draft, then navigates to the new address and reports the registry
    /// version and transport in the status bar.
    /// </summary>
    private void PublishDraft(BrowserTab tab)
    {
        var draft = tab.Draft; if (draft is null) return;
        // While the profile is locked, the lock overlay is shown and nothing is published; the
        // draft stays in the tab.
        if (!_session.IsUnlocked) { _lockOverlay.IsVisible = true; SetStatus("unlock the profile before publishing"); return; }
        try
        {
            // Any exception from CreateSite skips the rest of the block and leaves the draft in
            // place for another try.
            _session.CreateSite(draft);
            // The address and the registry lookup use the trimmed, lower-cased host, so " Foo " is
            // looked up as "foo".
            var host = draft.Host.Trim().ToLowerInvariant();
            tab.Draft = null;
            NavigateToActive($"jttp://{host}/", true);
            RefreshRegistryNews();
            var record = Prisara.Core.Registry.LocalRegistry.Resolve(Prisara.Core.Registry.LocalRegistry.LoadOrEmpty(_session.Paths), host);
            // If the lookup finds no record, the status shows version 0.
            SetStatus($"published jttp://{host}/ · Pinwheel registry v{record?.Version ?? 0} · {_session.LastTransport}");
        }
        catch (Exception ex) { SetStatus("publish failed · " + ex.Message); tab.Error = null; RenderAll(false); }
    }
    /// <summary>
    /// Returns without changes if the picker is cancelled or the chosen file has no local path.
    /// Setting box.Text fires its TextChanged handler, which stores the trimmed path and redraws
    /// the preview. RenderAll then rebuilds the editor so the image preview appears.
    /// </summary>
    private async Task BrowseImage(Prisara.Core.Documents.StoryDraft draft, TextBox box)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Choose the story image", AllowMultiple = false });
        if (files.Count == 0) return;
        var path = files[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path)) return;
        draft.ImagePath = path; box.Text = path; RenderAll(false);
    }
    /// <summary>
    /// Splits on commas, semicolons and spaces, trims each part, strips leading '#' and lower-cases
    /// it. Empty results such as a lone "#" are dropped, and exact duplicates are removed. For
    /// example, "#News, news;  Local" gives "news" and "local".
    /// </summary>
    private static string[] SplitTags(string raw) => (raw ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim().TrimStart('#').ToLowerInvariant()).Where(t => t.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
    /// <summary>
    /// A null text becomes an empty box.
    /// </summary>
    private static TextBox Input(string text, string watermark) { var b = new TextBox(); StyleInput(b, watermark); b.Text = text ?? ""; b.FontSize = 12; return b; }
    /// <summary>
    /// Stacks a small bold label above the given control.
    /// </summary>
    private static Control Field(string label, Control control) { var p = new StackPanel { Spacing = 4 }; p.Children.Add(T(label, 8.5, Muted, false, true)); p.Children.Add(control); return p; }
    private Control BuildError(BrowserTab tab)
    {
        var p = new StackPanel { Spacing = 13, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(42, 54, 42, 42) };
        // An error is treated as an integrity failure when its text contains "hash mismatch" or
        // "attack counter", ignoring case. A null error is never one.
        bool integrityFailure = tab.Error?.Contains("hash mismatch", StringComparison.OrdinalIgnoreCase) == true || tab.Error?.Contains("attack counter", StringComparison.OrdinalIgnoreCase) == true;
        p.Children.Add(T(integrityFailure ? "CONTENT INTEGRITY FAILURE" : "PAGE COULD NOT OPEN", 21, integrityFailure ? Red : Amber, false, true));
        p.Children.Add(T(tab.Error ?? "unknown error", 13, Text).WithWrap());
        p.Children.Add(T(integrityFailure ? "The package failed the registry SHA-256 check. Nothing was parsed or rendered. The local attack counter was incremented." : "The name may not exist in the phonebook yet, or its sealed package is not in this profile.", 11, Muted).WithWrap());
        // Retry navigates to the tab's same address again with the flag set to true.
        var retry = Btn("RETRY", () => NavigateToActive(tab.Address, true), true); retry.HorizontalAlignment = HorizontalAlignment.Left;
        p.Children.Add(retry);
        return new Border { Child = p };
    }
    private Control BuildHome(BrowserTab tab)
    {
        // The start page is a fixed pill row, a heading, and two equal columns: the arcade pane on
        // the left and the tag search pane on the right.
        var wrap = new StackPanel { Spacing = 14, MaxWidth = 1180, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(34, 28, 34, 60) };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        top.Children.Add(Pill("NO ADDRESS OPEN", Accent, "#0b1b2c"));
        top.Children.Add(Pill("LOCAL START PAGE", Muted, "#141d27"));
        top.Children.Add(Pill("PFS SEARCH", Green, "#102118"));
        wrap.Children.Add(top);
        var welcome = T("Games on one side. The phonebook on the other.", 27, Text, false, true);
        welcome.TextWrapping = TextWrapping.Wrap;
        wrap.Children.Add(welcome);
        wrap.Children.Add(T("The first half is the games array. The second half searches the live index by the tags you send, over a fresh PFS lookup; hits stay inert until you confirm one.", 11.5, Muted).WithWrap());
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 16 };
        columns.Children.Add(HomePane(BuildArcadePane()));
        var search = HomePane(BuildHomeSearchPane(tab));
        // The search pane is moved to the second column after it is added; the arcade pane stays
        // in column 0 by default.
        columns.Children.Add(search); Grid.SetColumn(search, 1);
        wrap.Children.Add(columns);
        return new Border { Child = wrap };
    }
    private Control BuildHomeAd()
    {
        // Seeds the bucket with the current ten-minute slot, so it has a value even when locked or
        // when the slot call throws. For example, 1200 Unix seconds gives bucket 2.
        _homeAdBucket = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 600;
        try
        {
            if (!_session.IsUnlocked)
                return T("AD  ·  unavailable while locked", 8.5, Muted, true);
            var ad = _session.NicklesHomeSlot();
            // Once a slot is fetched, the session's own bucket replaces the locally computed one.
            _homeAdBucket = ad.Bucket;
            // A collapsed slot shows only a small button that expands it again.
            if (_homeAdCollapsed)
            {
                var show = Btn("AD  ·  SHOW SLOT", () => SetHomeAdCollapsed(false), false);
                show.Height = 22; show.FontSize = 8.5; show.Foreground = C(Amber);
                show.HorizontalAlignment = HorizontalAlignment.Left;
                return show;
            }
            return BuildHomeAdBar(ad);
        }
        catch (Exception ex)
        {
            // Any failure while building the ad becomes an amber bar with the exception message,
            // so the home page still renders.
            return new Border { Background = C("#0b1219"), BorderBrush = C(Line), BorderThickness = new Thickness(1), Padding = new Thickness(10, 6), HorizontalAlignment = HorizontalAlignment.Stretch, Child = T("AD  ·  unavailable · " + ex.Message, 8.5, Amber, true).WithWrap() };
        }
    }
}
