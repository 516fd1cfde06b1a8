/*
 * Builds the Avalonia views for the NCKL ad-network pages of the browser window and for the native
 * arcade page. The views include a static overview, a publisher console that mints or reloads
 * signed placements through the session, a result panel with snippet and loader text, and the game
 * view. Button handlers write their outcome into fields on the BrowserTab and then rebuild the
 * page, through _pageHost.Child = BuildPage(tab) or RenderAll(false). Those tab fields are the
 * only state that carries over from one rebuild to the next.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Prisara.Core.Ads;

namespace Prisara.Browser;

public sealed partial class BrowserWindow
{
    /// <summary>
    /// Static two-column explainer in which the left column gets 1.25 shares of width to the
    /// right's 1. Its only action is the button that sends the active tab to AdPublisherUrl.
    /// </summary>
    private Control BuildAdNetworkOverview()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.25*,1*"),
            ColumnSpacing = 14
        };

        var left = new StackPanel { Spacing = 8 };
        left.Children.Add(T("PUBLISHER FLOW", 11, Accent, bold: true, mono: true));
        left.Children.Add(T("1 · open the publisher", 13, Text, bold: true));
        left.Children.Add(T("Enter the jttp host you control. The token is bound to that host and one ad space.", 10.5, Muted).WithWrap());
        left.Children.Add(T("2 · mint the loader", 13, Text, bold: true));
        left.Children.Add(T("You get a publisher id, a signed token, and nickles.js. The token cannot be moved to another site.", 10.5, Muted).WithWrap());
        left.Children.Add(T("3 · paste the snippet", 13, Text, bold: true));
        left.Children.Add(T("Put the ad-space div where the ad should appear and the loader immediately after it, inside your inline HTML.", 10.5, Muted).WithWrap());
        left.Children.Add(T("4 · publish", 13, Text, bold: true));
        left.Children.Add(T("Prisara validates the signature, stores one <ad> block, and mounts a native slot. A mismatch fails the publish.", 10.5, Muted).WithWrap());
        left.Children.Add(T("5 · rotate locally", 13, Text, bold: true));
        left.Children.Add(T("The creative changes on a 10-minute bucket, identical for every reader. No impression is measured.", 10.5, Muted).WithWrap());
        left.Children.Add(Btn("OPEN PUBLISHER", () => NavigateToActive(AdPublisherUrl, true, true), primary: true));
        grid.Children.Add(HomePane(left));

        var right = new StackPanel { Spacing = 7 };
        right.Children.Add(T("SLOT SPEC", 11, Accent, bold: true, mono: true));
        right.Children.Add(T("site.inline", 20, Text, bold: true));
        right.Children.Add(T("One slot per page. 240 × 140 creative inside a 260 × 150 card.", 10.5, Muted).WithWrap());
        right.Children.Add(T("label", 9, Green, bold: true, mono: true));
        right.Children.Add(T("AD is always visible and supplied by the client, never the creative.", 10.5, Muted).WithWrap());
        right.Children.Add(T("script policy", 9, Green, bold: true, mono: true));
        right.Children.Add(T("Sealed pages have no script engine. nickles.js is a signed placement manifest that the publisher recognises; it is never executed or fetched at render time.", 10.5, Muted).WithWrap());
        right.Children.Add(T("privacy", 9, Green, bold: true, mono: true));
        right.Children.Add(T("No impression, click, cookie, device id, geo, or behavioural data leaves the device.", 10.5, Muted).WithWrap());
        right.Children.Add(T("house copy", 9, Green, bold: true, mono: true));
        right.Children.Add(T("The slice rotates a small signed catalog so the flow is testable without a live ad server.", 10.5, Muted).WithWrap());
        var rightHome = HomePane(right);
        grid.Children.Add(rightHome);
        // Only the right pane is moved, because a grid child with no column set stays in column 0.
        Grid.SetColumn(rightHome, 1);
        return grid;
    }

    /// <summary>
    /// Rebuilt from scratch on every render, so all inputs, the note and the selected placement are
    /// read back from the tab each time.
    /// </summary>
    private Control BuildPublisherConsole(BrowserTab tab)
    {
        // Placements are sealed under the profile, so the console needs it unlocked.
        if (!_session.IsUnlocked) return T("Unlock the profile to mint and list NCKL placements.", 11, Amber).WithWrap();
        var stack = new StackPanel { Spacing = 10 };

        // Defaults are written only when the fields are blank, so a host the user typed survives
        // later rebuilds.
        if (string.IsNullOrWhiteSpace(tab.PublisherSite))
        {
            tab.PublisherSite = SuggestedPublisherSite();
        }
        if (string.IsNullOrWhiteSpace(tab.PublisherSpace))
        {
            tab.PublisherSpace = "site.inline";
        }

        // Show the existing minted publisher for the visible host when
        // the tab has just been opened.
        tab.PublisherResult ??= _session.NicklesPublishers()
            .FirstOrDefault(p => string.Equals(p.Site, tab.PublisherSite, StringComparison.OrdinalIgnoreCase));

        var site = Input(tab.PublisherSite, "your-name.custom or your-name.com");
        var space = Input(tab.PublisherSpace, "site.inline");
        var siteField = Field("SITE HOST", site);
        var spaceField = Field("AD SPACE", space);
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 10
        };
        row.Children.Add(siteField);
        row.Children.Add(spaceField);
        Grid.SetColumn(spaceField, 1);
        stack.Children.Add(row);

        // Copies the text boxes into the tab before minting, so the typed values are kept even if
        // CreateNicklesPublisher throws. The page is rebuilt after both success and failure so the
        // new note appears.
        var mint = Btn("MINT NCKL.JS", () =>
        {
            tab.PublisherSite = site.Text ?? "";
            tab.PublisherSpace = space.Text ?? "";
            try
            {
                var publisher = _session.CreateNicklesPublisher(tab.PublisherSite, tab.PublisherSpace);
                tab.PublisherResult = publisher;
                // Site and space are replaced with the values carried by the minted publisher, so
                // later rebuilds show what the token is actually bound to.
                tab.PublisherSite = publisher.Site;
                tab.PublisherSpace = publisher.Space;
                tab.PublisherNote = "minted · the token is bound to " + publisher.Site + " / " + publisher.Space;
                SetStatus("NCKL publisher minted · " + publisher.Id + " · " + publisher.Site);
            }
            catch (Exception ex)
            {
                tab.PublisherNote = "could not mint · " + ex.Message;
                SetStatus("NCKL publisher failed · " + ex.Message);
            }
            _pageHost.Child = BuildPage(tab);
        }, primary: true);
        mint.HorizontalAlignment = HorizontalAlignment.Left;
        mint.Height = 32;
        stack.Children.Add(mint);

        // The colour is chosen from the note's own text. A note starting with "could not" (the
        // failure text written above) shows red, and any other note shows green, so renaming that
        // prefix would turn failures green.
        if (tab.PublisherNote.Length > 0)
        {
            var note = T(tab.PublisherNote, 10, tab.PublisherNote.StartsWith("could not", StringComparison.OrdinalIgnoreCase)
                ? Red : Green, mono: true);
            note.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(note);
        }

        var current = tab.PublisherResult;
        if (current is not null)
        {
            stack.Children.Add(BuildPublisherResult(current));
        }

        // Keep recently created placements visible so restarting the
        // inline browser does not lose the operator's place or token.
        var all = _session.NicklesPublishers();
        // The list is read from the session on each build, not from the tab, so placements minted
        // in earlier sessions of the profile appear too.
        if (all.Count > 0)
        {
            var list = new StackPanel { Spacing = 5 };
            list.Children.Add(T("MINTED IN THIS PROFILE", 9, Muted, bold: true, mono: true));
            // Only the eight newest placements by CreatedUtc are listed. With twelve minted, the
            // four oldest are hidden here but still exist in the session.
            foreach (var p in all.OrderByDescending(x => x.CreatedUtc).Take(8))
            {
                // Copy the value each closure needs so selecting a row always
                // loads its own placement.
                var captured = p;
                var row2 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                var label = new StackPanel { Spacing = 1 };
                label.Children.Add(T(p.Site + " · " + p.Space, 10.5, Text, bold: true));
                label.Children.Add(T(p.Id + " · " + Stamp(p.CreatedUtc), 8.5, Muted, mono: true));
                row2.Children.Add(label);
                // LOAD makes no session call. It only points the tab at an already minted
                // placement and rebuilds, so the result panel and inputs switch to that
                // placement's site and space.
                var load = Btn("LOAD", () =>
                {
                    tab.PublisherResult = captured;
                    tab.PublisherSite = captured.Site;
                    tab.PublisherSpace = captured.Space;
                    tab.PublisherNote = "loaded existing placement · " + captured.Id;
                    _pageHost.Child = BuildPage(tab);
                });
                load.Height = 25;
                row2.Children.Add(load);
                Grid.SetColumn(load, 1);
                list.Children.Add(row2);
            }
            stack.Children.Add(list);
        }

        return HomePane(stack);
    }

    /// <summary>
    /// Renders one placement as a bordered card holding the token, the pasteable snippet and the
    /// loader text. The snippet string is computed once and shared by its text box and copy button,
    /// while the loader is produced by separate Nickles.LoaderJs calls for display, copy and save.
    /// </summary>
    private Control BuildPublisherResult(NicklesPublisher publisher)
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(T("SIGNED PLACEMENT", 10, Green, bold: true, mono: true));
        panel.Children.Add(T(publisher.Id + " · " + publisher.Site + " · " + publisher.Space, 12, Text, bold: true));
        panel.Children.Add(T("token " + publisher.Token, 8.5, Muted, mono: true).WithWrap());

        string snippet = Nickles.Snippet(publisher);
        panel.Children.Add(T("1 · PASTE THIS INTO THE AD-SPACE DIV IN YOUR INLINE HTML", 9, Accent, bold: true, mono: true));
        var snippetBox = new TextBox
        {
            Text = snippet,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = Mono,
            FontSize = 10,
            Height = 132,
            Background = C("#080d13"),
            Foreground = C("#c5d3e2"),
            BorderBrush = C(Line),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7)
        };
        panel.Children.Add(snippetBox);

        var copyButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var copyMarkup = Btn("COPY SNIPPET", () => CopyText(snippet, "NCKL snippet"));
        copyMarkup.Height = 28;
        copyButtons.Children.Add(copyMarkup);
        // LoaderJs is called again at click time instead of reusing the displayed loader string,
        // so the copied text comes from the publisher object the button was built with.
        var copyLoader = Btn("COPY NCKL.JS", () => CopyText(Nickles.LoaderJs(publisher), "NCKL loader"));
        copyLoader.Height = 28;
        copyButtons.Children.Add(copyLoader);
        var save = Btn("SAVE NCKL.JS TO DOWNLOADS", () => SaveNicklesJs(publisher), primary: true);
        save.Height = 28;
        copyButtons.Children.Add(save);
        panel.Children.Add(copyButtons);

        string loader = Nickles.LoaderJs(publisher);
        var loaderBox = new TextBox
        {
            Text = loader,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = Mono,
            FontSize = 9.5,
            Height = 104,
            Background = C("#080d13"),
            Foreground = C("#a9bdd2"),
            BorderBrush = C(Line),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7)
        };
        panel.Children.Add(T("2 · THE JS FILE IS A MANIFEST, NOT A SCRIPT", 9, Accent, bold: true, mono: true));
        panel.Children.Add(loaderBox);
        panel.Children.Add(T("The loader is never executed or fetched inside a sealed page. At publish the signature is checked against this host and space, then the loader is replaced with a native <ad> block.", 10, Muted).WithWrap());

        return new Border
        {
            Background = C("#0b1219"),
            BorderBrush = C("#245437"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(13),
            Child = panel
        };
    }

    /// <summary>
    /// Tabs are searched from the end of _tabs, so the last tab holding a page wins. For example,
    /// with tabs [home, a.custom page, b.custom page] this returns b.custom. With no page open it
    /// falls back to the newest minted site, then to "demo.custom".
    /// </summary>
    private string SuggestedPublisherSite()
    {
        // Keep the host value editable but make the common case zero-typing;
        // prefer the last open page's host, then the newest minted site.
        var active = _tabs.LastOrDefault(t => t.Page is not null);
        var page = active?.Page;
        if (page is not null)
        {
            return page.Site;
        }
        var recent = _session.NicklesPublishers().OrderByDescending(p => p.CreatedUtc).FirstOrDefault();
        return recent?.Site ?? "demo.custom";
    }

    /// <summary>
    /// Declared async void, so nothing can await it or see its exceptions. The try block therefore
    /// turns every clipboard failure into a status message.
    /// </summary>
    private async void CopyText(string text, string what)
    {
        try
        {
            // The clipboard is reached through the window's top level, which can be missing, for
            // instance before the window is attached.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                SetStatus("clipboard unavailable in this window");
                return;
            }
            await clipboard.SetTextAsync(text);
            SetStatus(what + " copied to clipboard");
        }
        catch (Exception ex)
        {
            SetStatus("copy failed · " + ex.Message);
        }
    }

    /// <summary>
    /// Writes the loader to the user profile's Downloads folder as nickles-&lt;id&gt;.js.
    /// CreateDirectory does nothing when the folder already exists, and WriteAllText replaces an
    /// earlier file for the same id. IO and permission errors end up only in the status bar.
    /// </summary>
    private void SaveNicklesJs(NicklesPublisher publisher)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "nickles-" + publisher.Id + ".js");
            File.WriteAllText(path, Nickles.LoaderJs(publisher));
            SetStatus("saved NCKL loader · " + path);
        }
        catch (Exception ex)
        {
            SetStatus("could not save NCKL loader · " + ex.Message);
        }
    }

    /// <summary>
    /// Library games are dispatched before any header is built, so they get none of the tags or
    /// back button. A "memory" game receives the stack with tags and back button already added. Any
    /// other name except tic-tac-toe gets a placeholder.
    /// </summary>
    private Control BuildGame(BrowserTab tab)
    {
        if (tab.Game.StartsWith(LibraryPrefix, StringComparison.Ordinal))
        {
            return BuildLibraryGame(tab);
        }

        var stack = new StackPanel
        {
            Spacing = 12,
            MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(42, 30, 42, 60)
        };

        var tags = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        tags.Children.Add(Pill("ARCADE · NATIVE DEMO", Accent, "#0b1b2c"));
        tags.Children.Add(Pill("NO NETWORK · NO SCRIPT", Green, "#102118"));
        stack.Children.Add(tags);

        var back = Btn("BACK TO HOME", () => OpenHome(tab, false), primary: false);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(back);

        // The game name is compared exactly and case-sensitively, so "Memory" falls through to the
        // placeholder.
        if (tab.Game == "memory")
        {
            return BuildMemoryGame(tab, stack);
        }

        if (tab.Game != "tic-tac-toe")
        {
            stack.Children.Add(T((tab.Game ?? "game").ToUpperInvariant(), 27, Text, bold: true));
            stack.Children.Add(T("This game is queued for the sandboxed wasm-1 arcade runtime.", 12, Muted).WithWrap());
            // The placeholder is returned without the board, so no tic-tac-toe state is created
            // for it.
            return new Border { Child = stack };
        }

        stack.Children.Add(T("TIC-TAC-TOE", 30, Text, bold: true));
        // Any message containing "win" in any case is shown green.
        stack.Children.Add(T(tab.TttMessage, 12, tab.TttMessage.Contains("win", StringComparison.OrdinalIgnoreCase) ? Green : Muted).WithWrap());
        // The board is created lazily. A char of 0 marks an empty cell, which is rendered as "·".
        tab.TttBoard ??= new char[9];

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("84,84,84"),
            RowDefinitions = new RowDefinitions("84,84,84"),
            ColumnSpacing = 6,
            RowSpacing = 6,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        for (int position = 0; position < 9; position++)
        {
            // The loop counter is shared by all lambdas created in a for loop, so without this
            // copy every click handler would see 9, the final value. Each cell gets its own index
            // here.
            int index = position;
            string value = tab.TttBoard[position] == 0 ? "·" : tab.TttBoard[position].ToString();
            var cell = new Button
            {
                Content = value,
                Width = 84,
                Height = 84,
                FontSize = 30,
                FontWeight = FontWeight.Bold,
                Background = C("#111b26"),
                Foreground = tab.TttBoard[position] == 'X' ? C(Accent) : tab.TttBoard[position] == 'O' ? C("#ff7a64") : C(Muted),
                BorderBrush = C(Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7)
            };
            cell.Click += (_, _) => TicTacToeMove(tab, index);
            grid.Children.Add(cell);
            // Row and column come from the flat index. For example, position 5 gives row 1 (5 / 3)
            // and column 2 (5 % 3), the right cell of the middle row.
            Grid.SetRow(cell, position / 3);
            Grid.SetColumn(cell, position % 3);
        }
        stack.Children.Add(grid);

        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        // Resets the board and message on the tab, then redraws the whole window through
        // RenderAll(false) instead of only swapping the page host.
        var again = Btn("PLAY AGAIN", () =>
        {
            tab.TttBoard = new char[9];
            tab.TttMessage = "Your turn.";
            RenderAll(false);
        }, primary: true);
        again.Height = 32;
        controls.Children.Add(again);
        stack.Children.Add(controls);

        return new Border { Child = stack };
    }
}
