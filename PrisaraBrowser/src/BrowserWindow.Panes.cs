/*
 * Builds the Avalonia control trees for the browser window: the main browser pane (tab strip,
 * toolbar with address box and suggestion popup, page area with stacked overlays, and a bottom ad
 * strip), the news pane, the status bar and the search overlay. The builders mostly configure and
 * place controls already held in fields, such as _address, _tabStrip and the overlays, so each of
 * those must be constructed before its builder runs. Other members fill and update these fields
 * later. The address box key handler and the suggestion methods share _omniboxSuggestions and
 * _omniboxActiveIndex to track which suggestion is highlighted.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Prisara.Browser;

public sealed partial class BrowserWindow : Window
{
    private Control BuildBrowserPane()
    {
        // The tab strip gets 34px and the toolbar 46px, the page area takes the rest, and row 3
        // (the ad strip) is sized to its content.
        Grid root = new() { RowDefinitions = new RowDefinitions("34,46,*,Auto") };

        // TABS
        Grid tabs = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        tabs.Background = C(Panel);
        _tabStrip.Orientation = Orientation.Horizontal;
        _tabStrip.Spacing = 2;
        _tabStrip.Margin = new Thickness(8, 3, 8, 0);
        // A hidden horizontal bar keeps the tab strip scrollable without showing a scrollbar, and
        // a disabled vertical bar keeps it within the 34px row.
        ScrollViewer tabScroll = new() { Content = _tabStrip, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        tabs.Children.Add(tabScroll);
        Button newTab = FlatButton("+", NewTab);
        newTab.Width = 30;
        newTab.Height = 26;
        newTab.Margin = new Thickness(4, 3, 8, 0);
        ToolTip.SetTip(newTab, "New tab (Ctrl+T)");
        AutomationProperties.SetName(newTab, "New tab");
        tabs.Children.Add(newTab);
        // The tab strip sits in the star column, so the new-tab button in the Auto column stays
        // visible at the right edge however many tabs exist.
        Grid.SetColumn(newTab, 1);
        root.Children.Add(tabs);

        // TOOLBAR
        Grid bar = new() { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*,Auto,Auto,Auto"), ColumnSpacing = 5, Margin = new Thickness(10, 7) };
        // The four navigation buttons fill Auto columns 0–3, the address box takes star column 4,
        // and GO, SEARCH and NEWS take columns 5–7.
        Button back = FlatButton("‹", Back); back.Width = 30;
        Button fwd = FlatButton("›", Forward); fwd.Width = 30;
        Button reload = FlatButton("⟳", Reload); reload.Width = 30;
        Button home = FlatButton("⌂", NavigateHome); home.Width = 30;
        // back gets no Grid.SetColumn call, so it stays in the default column 0.
        bar.Children.Add(back); bar.Children.Add(fwd); Grid.SetColumn(fwd, 1);
        bar.Children.Add(reload); Grid.SetColumn(reload, 2);
        bar.Children.Add(home); Grid.SetColumn(home, 3);
        StyleInput(_address, "jttp://name.tld/path or search");
        AutomationProperties.SetName(_address, "Address or search");
        AutomationProperties.SetHelpText(_address, "Suggestions come only from this device's local registry. Press Enter to accept the selected suggestion.");
        _address.FontFamily = Mono; _address.FontSize = 12; _address.Height = 32;
        _address.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Enter accepts the highlighted suggestion only when the list is visible and has
                // entries. Otherwise it navigates to whatever was typed. Marking the event handled
                // stops Enter from being processed further.
                if (_omniboxSuggestions.IsVisible && _omniboxSuggestions.Children.Count > 0) AcceptOmniboxSuggestion(_omniboxActiveIndex);
                else NavigateOmnibox();
                e.Handled = true;
                return;
            }
            if ((e.Key is Key.Down or Key.Up) && _omniboxSuggestions.IsVisible && _omniboxSuggestions.Children.Count > 0)
            {
                int delta = e.Key == Key.Down ? 1 : -1;
                // Adding the count before the modulo keeps the index non-negative, because C# %
                // keeps the sign of the dividend. With 3 suggestions, Up from 0 gives (0 - 1 + 3)
                // % 3 = 2, wrapping to the last entry, and Down from 2 gives (2 + 1 + 3) % 3 = 0.
                _omniboxActiveIndex = ((_omniboxActiveIndex + delta) + _omniboxSuggestions.Children.Count) % _omniboxSuggestions.Children.Count;
                for (int i = 0; i < _omniboxSuggestions.Children.Count; i++)
                    if (_omniboxSuggestions.Children[i] is Button b) b.Background = C(i == _omniboxActiveIndex ? "#203044" : "#101a24");
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape only hides the list. It leaves _omniboxActiveIndex unchanged and does not
                // mark the key handled.
                _omniboxSuggestions.IsVisible = false;
            }
        };
        // Every edit to the address text, including text set from code, re-runs the suggestion
        // refresh.
        _address.TextChanged += (_, _) => RefreshOmniboxSuggestions();
        bar.Children.Add(_address); Grid.SetColumn(_address, 4);
        Button go = Btn("GO", NavigateOmnibox); go.Height = 32;
        bar.Children.Add(go); Grid.SetColumn(go, 5);
        Button search = Btn("SEARCH", ToggleSearch); search.Height = 32;
        bar.Children.Add(search); Grid.SetColumn(search, 6);
        // NEWS does not navigate; it moves keyboard focus to the RSS URL box in the news pane.
        Button news = Btn("NEWS", () => _rssUrl.Focus()); news.Height = 32;
        bar.Children.Add(news); Grid.SetColumn(news, 7);
        Grid toolbarHost = new();
        toolbarHost.Children.Add(bar);
        // While the list is hidden, Enter falls through to plain navigation and the arrow keys do
        // nothing.
        _omniboxSuggestions.IsVisible = false;
        // The fixed margin puts the popup 200px from the left and 42px down inside the toolbar
        // host, so it reaches past the 46px toolbar row and over the page area.
        Border suggestionsSurface = new()
        {
            Background = C(Panel2), BorderBrush = C(Line), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7), Padding = new Thickness(6), Width = 430,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(200, 42, 0, 0), Child = _omniboxSuggestions,
        };
        toolbarHost.Children.Add(suggestionsSurface);
        root.Children.Add(toolbarHost);
        Grid.SetRow(toolbarHost, 1);
        // The page area is added later, so without this it would draw over the suggestions.
        toolbarHost.ZIndex = 1;

        // PAGE AREA
        Grid pageArea = new();
        _pageHost.Background = C(Bg);
        _contentScroll.Content = _pageHost;
        pageArea.Children.Add(_contentScroll);
        // The overlays share the scroll viewer's cell. Later children draw above earlier ones, so
        // _lockOverlay, added last, is topmost in the page area.
        pageArea.Children.Add(_searchOverlay);
        pageArea.Children.Add(_confirmOverlay);
        pageArea.Children.Add(_shieldOverlay);
        pageArea.Children.Add(_claimOverlay);
        pageArea.Children.Add(_gameOverlay);
        pageArea.Children.Add(_chatOverlay);
        pageArea.Children.Add(_mailOverlay);
        pageArea.Children.Add(_lockOverlay);
        root.Children.Add(pageArea);
        Grid.SetRow(pageArea, 2);

        // HOME ADS
        _homeAdOverlay.HorizontalAlignment = HorizontalAlignment.Stretch;
        _homeAdOverlay.VerticalAlignment = VerticalAlignment.Stretch;
        _homeAdOverlay.Margin = new Thickness(12, 6, 12, 8);
        _homeAdOverlay.ClipToBounds = true;
        root.Children.Add(_homeAdOverlay);
        Grid.SetRow(_homeAdOverlay, 3);
        return root;
    }

    private Control BuildNewsPane()
    {
        Grid news = new() { RowDefinitions = new RowDefinitions("54,34,42,*,28") };
        news.Background = C(Panel);
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(14, 9, 14, 4) };
        Border dot = new() { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = C(Green), Margin = new Thickness(0, 4, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        StackPanel titles = new() { Spacing = 0 };
        titles.Children.Add(T("SCREEN 2 · PUBLICATIONS", 10, Accent, bold: true));
        titles.Children.Add(T("site additions + opt-in public RSS", 8.5, Muted));
        StackPanel logo = new() { Orientation = Orientation.Horizontal };
        logo.Children.Add(dot); logo.Children.Add(titles);
        header.Children.Add(logo);
        _newsHeaderDetail.Text = "newest first · no ranking"; _newsHeaderDetail.FontSize = 8.5; _newsHeaderDetail.Foreground = C(Muted);
        _newsHeaderDetail.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(_newsHeaderDetail); Grid.SetColumn(_newsHeaderDetail, 1); _newsHeaderDetail.Margin = new Thickness(10, 0);
        _newsCount.FontSize = 9; _newsCount.Foreground = C(Green); _newsCount.VerticalAlignment = VerticalAlignment.Center; _newsCount.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(_newsCount); Grid.SetColumn(_newsCount, 2);
        news.Children.Add(header);

        StackPanel modes = new() { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(14, 2, 14, 4) };
        // The stream button starts styled as the active mode and the saved button as inactive.
        StyleModeButton(_streamButton, true); StyleModeButton(_savedButton, false);
        modes.Children.Add(_streamButton); modes.Children.Add(_savedButton);
        news.Children.Add(modes);
        Grid.SetRow(modes, 1);

        Grid add = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 5, Margin = new Thickness(14, 2, 14, 4) };
        StyleInput(_rssUrl, "add RSS/Atom URL (https://…)"); _rssUrl.FontSize = 10; _rssUrl.Height = 28;
        // Enter here and the + button both call AddRssSource. The Enter key is not marked handled.
        _rssUrl.KeyDown += (_, e) => { if (e.Key == Key.Enter) AddRssSource(); };
        add.Children.Add(_rssUrl);
        Button addBtn = Btn("+", AddRssSource); addBtn.Height = 28; addBtn.Width = 32;
        add.Children.Add(addBtn); Grid.SetColumn(addBtn, 1);
        news.Children.Add(add);
        Grid.SetRow(add, 2);

        _newsFeed.Spacing = 0;
        // With horizontal scrolling disabled, feed items are measured against the pane's width
        // instead of growing sideways. The vertical bar appears only when the feed overflows.
        _newsScroll.Content = _newsFeed; _newsScroll.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto; _newsScroll.HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        news.Children.Add(_newsScroll);
        Grid.SetRow(_newsScroll, 3);

        _newsStatus.Text = "reading the registry · RSS is opt-in"; _newsStatus.FontSize = 8.5; _newsStatus.Foreground = C(Muted);
        _newsStatus.Margin = new Thickness(14, 0, 14, 6);
        _newsStatus.VerticalAlignment = VerticalAlignment.Center;
        news.Children.Add(_newsStatus);
        Grid.SetRow(_newsStatus, 4);
        return news;
    }

    private Control BuildStatusBar()
    {
        // "booting…" stays until other code writes a status message into _statusText.
        _statusText.Text = "booting…"; _statusText.FontSize = 9.5; _statusText.Foreground = C(Muted);
        _statusText.VerticalAlignment = VerticalAlignment.Center; _statusText.Margin = new Thickness(14, 0);
        TextBlock key = T("PFS lookup · AES-256-GCM · KML only · no scripts", 9, Muted);
        key.HorizontalAlignment = HorizontalAlignment.Right; key.Margin = new Thickness(0, 0, 14, 0); key.VerticalAlignment = VerticalAlignment.Center;
        Grid status = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        status.Children.Add(_statusText);
        status.Children.Add(key); Grid.SetColumn(key, 1);
        // Only the top edge gets a 1px border, which separates the status bar from the content
        // above it.
        return new Border { Background = C(Panel), BorderBrush = C(Line), BorderThickness = new Thickness(0, 1, 0, 0), Child = status };
    }

    private Grid BuildSearchOverlay()
    {
        StyleInput(_searchBox, "search the live index by tag or phrase"); _searchBox.FontSize = 13; _searchBox.Height = 36;
        // A null text is passed as an empty string, so RunSearch never receives null from the box
        // or the SEARCH button.
        _searchBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) RunSearch(_searchBox.Text ?? ""); };
        Button run = Btn("SEARCH", () => RunSearch(_searchBox.Text ?? ""), true); run.Height = 36;
        // CLOSE only hides the overlay. The query text and the current results stay in place for
        // the next time it opens.
        Button close = Btn("CLOSE", () => _searchOverlay.IsVisible = false); close.Height = 36;
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 6 };
        row.Children.Add(_searchBox); row.Children.Add(run); Grid.SetColumn(run, 1);
        row.Children.Add(close); Grid.SetColumn(close, 2);
        _searchHint.Text = "The query is sealed in a fresh PFS lookup. Hits do not open until you confirm."; _searchHint.FontSize = 9.5; _searchHint.Foreground = C(Muted);
        _searchHint.TextWrapping = TextWrapping.Wrap;
        _searchResults.Spacing = 7;
        StackPanel panelContent = new() { Spacing = 10, Children =
            { T("LIVE INDEX · REQUIRED TAGS", 10, Accent, bold: true),
              row, _searchHint, new Border { Height = 1, Background = C(Line) }, _searchResults } };
        Border panel = new()
        {
            Background = C(Panel2), BorderBrush = C(Line), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16),
            Margin = new Thickness(36, 24), VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch, Child = panelContent
        };
        // The overlay starts hidden. The translucent black backdrop is added before the panel, so
        // it dims the page while the panel draws on top of it.
        Grid overlay = new();
        overlay.IsVisible = false;
        overlay.Children.Add(new Border { Background = C("#99000000") });
        overlay.Children.Add(panel);
        return overlay;
    }
}
